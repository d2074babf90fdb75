/*
 * Reprices products in an Access database through DAO, in up to three passes chosen by non-empty
 * codes: group discounts, then price-level discounts, then markups over cost. The markup pass
 * works on the Product table, or on the RefPart table of a second database when repriceRefFileYN
 * is set. Each pass selects the matching rows through openUIDRangeRecordset, finds each row's code
 * in a lookup table by Seek, and rewrites the price columns between EditRec and UpdateRec. When a
 * single part is named, no row is written; the pass stops at the first match and returns the
 * computed prices as a delimited string.
 */
using System;
using Microsoft.Office.Interop.Access.Dao;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        /// <summary>
        /// The result is "Success" after bulk repricing, a delimited preview when part is set, or
        /// "!" plus the error message on failure. A non-zero price replaces the stored Price1 (or
        /// PriceA) as the base for the derived tiers. A positive cost replaces the computed base
        /// cost in the Product markup pass. The passes run in the fixed order group, price level,
        /// markup. Each pass opens its own recordset only after the previous one is closed. After
        /// the passes the BusInfo posting counter is advanced, and the call is logged unless
        /// processingPBSPostLog is set.
        /// </summary>
        internal string repriceProducts(string dbLocation, string GrpCode, string PLvlCode, string markupCode, string part = "", double price = 0, double cost = 0, string UIDRange = "", bool repriceRefFileYN = false)
        {
            string result;
            // Besides holding a product's average cost inside the passes, this variable later
            // carries the new LastPostingUID into the log line.
            double AveCost;
            Recordset busInfoRs;
            double CurrCost;
            double LastCost;
            Database db = null;
            Database refDB = null;
            double price1;
            double price2;
            double price3;
            double price4;
            double price5;
            double price6;
            Recordset InRs;
            Recordset markupInfoRs;
            // Holds the single-part preview. It stays "" in bulk mode, and that emptiness is what
            // makes the method return "Success".
            string s;
            string sqlstr;
            Recordset infoRs;
            DateTime pbsDate;
            Recordset markupRs;
            bool markupHigherYN;
            bool markupcost;
            double baseCost;
            float taxRate;
            float itemTaxRate;
            bool bincPrice;
            string lookupCode;
            Recordset PlvlRs;
            Recordset GrpRs;
            bool multiplvlYN;
            bool RoundPrice2YN;
            // Fixed filter text that names the two query parameters. The UID bounds never enter
            // the SQL string; openUIDRangeRecordset binds them, so any SQL carrying this filter
            // must be opened through that helper.
            string uidFilter = "UID >= pUIDFrom and UID <= pUIDTo";
            try
            {
                // Cleared up front so the return value is "Success" unless a single-part pass
                // fills s.
                sqlstr = "";
                s = "";
                // A lone "." means the application's base directory.
                if (dbLocation == ".")
                    dbLocation = AppDomain.CurrentDomain.BaseDirectory;
                // A leading "./" is taken relative to the base directory, with forward slashes
                // turned to backslashes. For example, "./data/shop" becomes the base directory
                // plus "data\shop".
                if (Strings.Left(dbLocation, 2) == "./")
                {
                    dbLocation = AppDomain.CurrentDomain.BaseDirectory + Strings.Mid(dbLocation, 3, Strings.Len(dbLocation) - 2);
                    dbLocation = dbLocation.Replace("/", @"\");
                }
                // A non-empty value with no backslash is read as dot-separated. Without a dot it
                // only gains a leading backslash ("shop" becomes "\shop"). Otherwise each dot
                // becomes a backslash ("data.shop" becomes "data\shop"). Paths from the two
                // branches above already contain backslashes and skip this step.
                if (Strings.Len(dbLocation) > 0 & Strings.InStr(dbLocation, @"\") == 0)
                {
                    if (Strings.InStr(dbLocation, ".") == 0)
                        dbLocation = @"\" + dbLocation;
                    dbLocation = dbLocation.Replace(".", @"\");
                }
                // An empty location falls back to a fixed folder.
                if (Strings.Len(dbLocation) == 0)
                    dbLocation = @"c:\pbsvb";
                // Guarantees the folder ends with a backslash before pbs.mdb or pbsref.mdb is
                // appended. The logged dbLocation also carries it.
                if (Strings.Right(dbLocation, 1) != @"\")
                    dbLocation = dbLocation + @"\";
                // The main database, opened with the class's dbPwd. It stays open through all
                // three passes and the counter update, and is closed at the end or in the catch
                // block.
                db = DBEngine.OpenDatabase(dbLocation + @"\pbs.mdb", false, false, ";pwd=" + dbPwd);
                // Every ^ becomes & and every backtick becomes < in the codes, part and UIDRange.
                // This happens before any SQL is built or anything is logged, so the log records
                // the converted values.
                GrpCode = GrpCode.Replace("^", "&").Replace("`", "<");
                PLvlCode = PLvlCode.Replace("^", "&").Replace("`", "<");
                markupCode = markupCode.Replace("^", "&").Replace("`", "<");
                part = part.Replace("^", "&").Replace("`", "<");
                UIDRange = UIDRange.Replace("^", "&").Replace("`", "<");
                // Group pass: runs only when a group code is given. "(ALL)" selects every product.
                if (GrpCode != "")
                {
                    // The Group table is opened on its Code index, so each product's group row can
                    // be found with Seek inside the loop.
                    GrpRs = db.OpenRecordset("Group");
                    GrpRs.Index = "Code";
                    // Rows are chosen by GrpCode, or all products for "(ALL)", optionally narrowed
                    // by the UID filter, and ordered by Part. A named part replaces both
                    // conditions and adds no UID filter.
                    sqlstr = "Select Part,GrpCode,PriceLvl, Markup, Price1,Price2,Price3,Price4,Price5,Price6,AveCost, LastCost,CurrCost from Product";
                    if (part == "")
                    {
                        if (GrpCode != "(ALL)")
                        {
                            // Single quotes are doubled so the code stays one SQL string literal.
                            // For example, A'B becomes 'A''B'.
                            sqlstr = sqlstr + " where GrpCode ='" + GrpCode.Replace("'", "''") + "'";
                            if (UIDRange != "")
                                sqlstr = sqlstr + " and  " + uidFilter;
                        }
                        else
                        {
                            if (UIDRange != "")
                                sqlstr = sqlstr + " where  " + uidFilter;
                        }
                        sqlstr = sqlstr + " Order by Part";
                    }
                    else
                    {
                        sqlstr = sqlstr + " where part = '" + part.Replace("'", "''") + "'";
                    }

                    InRs = openUIDRangeRecordset(db, sqlstr, UIDRange);
                    // With no matching rows the loop is skipped, nothing is written and s keeps
                    // its value.
                    if (InRs.RecordCount > 0)
                    {
                        InRs.MoveFirst();
                        while (!InRs.EOF)
                        {
                            // With a named part, the code passed in is the lookup key, not the
                            // row's own GrpCode. A part can therefore be previewed under a group
                            // it does not belong to.
                            if (part != "")
                                lookupCode = Strings.Trim(GrpCode);
                            else
                                lookupCode = Strings.Trim(InRs.Fields["GrpCode"].Value + "");
                            // Rows with a blank code, or whose code has no Group row, are skipped
                            // and left unchanged.
                            if (Strings.Trim(lookupCode) != "")
                            {
                                GrpRs.Seek("=", lookupCode);
                                if (!GrpRs.NoMatch)
                                {
                                    // A non-zero price argument replaces the stored Price1 as the
                                    // base. With 0, the row's own Price1 is used, and a null reads
                                    // as 0 through Val.
                                    if (price == 0)
                                        price1 = Conversion.Val(InRs.Fields["Price1"].Value + "");
                                    else
                                        price1 = price;

                                    // Tiers 2 to 6 start from their stored values. Each is
                                    // replaced below only when the group's matching discount is
                                    // positive.
                                    price2 = Conversion.Val(InRs.Fields["Price2"].Value + "");
                                    price3 = Conversion.Val(InRs.Fields["Price3"].Value + "");
                                    price4 = Conversion.Val(InRs.Fields["Price4"].Value + "");
                                    price5 = Conversion.Val(InRs.Fields["Price5"].Value + "");
                                    price6 = Conversion.Val(InRs.Fields["Price6"].Value + "");
                                    CurrCost = Conversion.Val(InRs.Fields["CurrCost"].Value + "");
                                    LastCost = Conversion.Val(InRs.Fields["LastCost"].Value + "");
                                    AveCost = Conversion.Val(InRs.Fields["AveCost"].Value + "");
                                    // Each positive PriceDisc n sets tier n+1 to price1 less that
                                    // percentage. For example, price1 50 with PriceDisc1 10 gives
                                    // price2 = 50 × 90 / 100 = 45. A zero or negative discount
                                    // keeps the stored tier.
                                    if (Conversion.Val(GrpRs.Fields["PriceDisc1"].Value + "") > 0)
                                        price2 = price1 * (100 - Conversion.Val(GrpRs.Fields["PriceDisc1"].Value + "")) / 100;
                                    if (Conversion.Val(GrpRs.Fields["PriceDisc2"].Value + "") > 0)
                                        price3 = price1 * (100 - Conversion.Val(GrpRs.Fields["PriceDisc2"].Value + "")) / 100;
                                    if (Conversion.Val(GrpRs.Fields["PriceDisc3"].Value + "") > 0)
                                        price4 = price1 * (100 - Conversion.Val(GrpRs.Fields["PriceDisc3"].Value + "")) / 100;
                                    if (Conversion.Val(GrpRs.Fields["PriceDisc4"].Value + "") > 0)
                                        price5 = price1 * (100 - Conversion.Val(GrpRs.Fields["PriceDisc4"].Value + "")) / 100;
                                    if (Conversion.Val(GrpRs.Fields["PriceDisc5"].Value + "") > 0)
                                        price6 = price1 * (100 - Conversion.Val(GrpRs.Fields["PriceDisc5"].Value + "")) / 100;
                                    // Preview format: fields are joined by "~_" and rows by "~|",
                                    // a header row followed by one data row. Conversion.Str puts a
                                    // leading space before non-negative numbers, which Trim
                                    // removes.
                                    if (part != "")
                                    {
                                        s = "1~_Part~_GrpCode~_Price1~_Price2~_Price3~_Price4~_Price5~_Price6";
                                        s = s + "~|";
                                        s = s + "1";
                                        s = s + "~_" + InRs.Fields["Part"].Value + "~_" + GrpCode;
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price1) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price2) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price3) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price4) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price5) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price6) + "");
                                        // Leaves the loop after the first matched row. InRs and
                                        // GrpRs are still closed below, and nothing is written in
                                        // preview mode.
                                        break;

                                    }
                                    else
                                    {
                                        // In bulk mode the group-derived prices are written
                                        // unrounded. Price1 is rewritten as well, so a non-zero
                                        // price argument sets Price1 on every matched row.
                                        EditRec(ref InRs);
                                        InRs.Fields["Price1"].Value = price1;
                                        InRs.Fields["Price2"].Value = price2;
                                        InRs.Fields["Price3"].Value = price3;
                                        InRs.Fields["Price4"].Value = price4;
                                        InRs.Fields["Price5"].Value = price5;
                                        InRs.Fields["Price6"].Value = price6;
                                        UpdateRec(ref InRs);
                                    }
                                }
                            }

                            InRs.MoveNext();
                        }
                    }

                    InRs.Close();
                    GrpRs.Close();
                }

                // Price-level pass: runs only when a price-level code is given. "(ALL)" selects
                // every product.
                if (PLvlCode != "")
                {
                    // Settings come from the first row of Info, PbsInfo and BusInfo joined without
                    // a condition. An empty result makes MoveFirst raise, which ends in the catch
                    // block.
                    infoRs = db.OpenRecordset("Select PbsDate,MultiPlvl,TaxRateG,GSTIncPrice,RoundPrice2 from Info,PbsInfo,BusInfo");
                    infoRs.MoveFirst();
                    bincPrice = Conversions.ToBoolean(infoRs.Fields["GSTIncPrice"].Value);
                    // TaxRateG is read as a percentage and used only for items whose TaxCode is
                    // "G".
                    taxRate = Conversions.ToSingle(Conversion.Val(infoRs.Fields["TaxRateG"].Value + ""));
                    multiplvlYN = Conversions.ToBoolean(infoRs.Fields["MultiPlvl"].Value);
                    pbsDate = Conversions.ToDate(infoRs.Fields["PbsDate"].Value);
                    RoundPrice2YN = Conversions.ToBoolean(infoRs.Fields["RoundPrice2"].Value);
                    infoRs.Close();

                    PlvlRs = db.OpenRecordset("PriceLvl");
                    // With MultiPlvl the PriceLvl table is searched on its SuppCode index with two
                    // keys, the row's PrefSupp and the level code. Otherwise it is searched on
                    // Code alone. The Seek below must match whichever index is set here.
                    if (multiplvlYN)
                        PlvlRs.Index = "SuppCode";
                    else
                        PlvlRs.Index = "Code";


                    // This selection also reads TaxCode and PrefSupp, which the tax choice and the
                    // two-key Seek below need.
                    sqlstr = "Select Part,GrpCode,PriceLvl, Markup, Price1,Price2,Price3,Price4,Price5,Price6,AveCost, LastCost,CurrCost";
                    sqlstr = sqlstr + ",TaxCode,FixPrice,OldPrice1,OldPrice2,OldPrice3,OldPrice4,OldPrice5,OldPrice6,PriceUpdated,PrefSupp from Product";
                    if (part == "")
                    {
                        if (PLvlCode != "(ALL)")
                        {
                            sqlstr = sqlstr + " where PriceLvl ='" + PLvlCode.Replace("'", "''") + "'";
                            if (UIDRange != "")
                                sqlstr = sqlstr + " and  " + uidFilter;
                        }
                        else
                        {
                            if (UIDRange != "")
                                sqlstr = sqlstr + " where  " + uidFilter;
                        }
                        sqlstr = sqlstr + " Order by Part";
                    }
                    else
                    {
                        sqlstr = sqlstr + " where part = '" + part.Replace("'", "''") + "'";
                    }

                    InRs = openUIDRangeRecordset(db, sqlstr, UIDRange);
                    if (InRs.RecordCount > 0)
                    {
                        InRs.MoveFirst();
                        while (!InRs.EOF)
                        {
                            // As in the group pass, a named part is looked up under the PLvlCode
                            // argument rather than the row's own PriceLvl.
                            if (part != "")
                                lookupCode = Strings.Trim(PLvlCode);
                            else
                                lookupCode = Strings.Trim(InRs.Fields["PriceLvl"].Value + "");
                            if (Strings.Trim(lookupCode) != "")
                            {
                                if (multiplvlYN)
                                    PlvlRs.Seek("=", Strings.Trim(InRs.Fields["PrefSupp"].Value + ""), lookupCode);
                                else
                                    PlvlRs.Seek("=", lookupCode);
                                if (!PlvlRs.NoMatch)
                                {
                                    // Same base rule as the group pass: a non-zero price argument
                                    // overrides the stored Price1.
                                    if (price == 0)
                                        price1 = Conversion.Val(InRs.Fields["Price1"].Value + "");
                                    else
                                        price1 = price;

                                    price2 = Conversion.Val(InRs.Fields["Price2"].Value + "");
                                    price3 = Conversion.Val(InRs.Fields["Price3"].Value + "");
                                    price4 = Conversion.Val(InRs.Fields["Price4"].Value + "");
                                    price5 = Conversion.Val(InRs.Fields["Price5"].Value + "");
                                    price6 = Conversion.Val(InRs.Fields["Price6"].Value + "");
                                    CurrCost = Conversion.Val(InRs.Fields["CurrCost"].Value + "");
                                    LastCost = Conversion.Val(InRs.Fields["LastCost"].Value + "");
                                    AveCost = Conversion.Val(InRs.Fields["AveCost"].Value + "");
                                    // Reset on every row. Only TaxCode "G" takes the business tax
                                    // rate, and any other code gets 0.
                                    itemTaxRate = 0;
                                    if (Strings.Trim(InRs.Fields["TaxCode"].Value + "") == "G")
                                        itemTaxRate = taxRate;
                                    // Each non-blank PriceDisc text is passed with price1 and the
                                    // item's tax rate to CalcTaxPrice, and the result replaces
                                    // that tier. A blank PriceDisc keeps the stored tier.
                                    if (Strings.Trim(PlvlRs.Fields["PriceDisc1"].Value + "") != "")
                                        price2 = CalcTaxPrice(price1, Strings.Trim(PlvlRs.Fields["PriceDisc1"].Value + ""), itemTaxRate);
                                    if (Strings.Trim(PlvlRs.Fields["PriceDisc2"].Value + "") != "")
                                        price3 = CalcTaxPrice(price1, Strings.Trim(PlvlRs.Fields["PriceDisc2"].Value + ""), itemTaxRate);
                                    if (Strings.Trim(PlvlRs.Fields["PriceDisc3"].Value + "") != "")
                                        price4 = CalcTaxPrice(price1, Strings.Trim(PlvlRs.Fields["PriceDisc3"].Value + ""), itemTaxRate);
                                    if (Strings.Trim(PlvlRs.Fields["PriceDisc4"].Value + "") != "")
                                        price5 = CalcTaxPrice(price1, Strings.Trim(PlvlRs.Fields["PriceDisc4"].Value + ""), itemTaxRate);
                                    if (Strings.Trim(PlvlRs.Fields["PriceDisc5"].Value + "") != "")
                                        price6 = CalcTaxPrice(price1, Strings.Trim(PlvlRs.Fields["PriceDisc5"].Value + ""), itemTaxRate);
                                    // CostDisc derives CurrCost from price1 through the same
                                    // CalcTaxPrice call, not from any stored cost field.
                                    if (Strings.Trim(PlvlRs.Fields["CostDisc"].Value + "") != "")
                                        CurrCost = CalcTaxPrice(price1, Strings.Trim(PlvlRs.Fields["CostDisc"].Value + ""), itemTaxRate);
                                    // The preview adds a CurrCost column after the six prices, and
                                    // the row carries the PLvlCode argument as its level.
                                    if (part != "")
                                    {
                                        s = "1~_Part~_PriceLvl~_Price1~_Price2~_Price3~_Price4~_Price5~_Price6~_CurrCost";
                                        s = s + "~|";
                                        s = s + "1";
                                        s = s + "~_" + InRs.Fields["Part"].Value + "~_" + PLvlCode;
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price1) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price2) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price3) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price4) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price5) + "");
                                        s = s + "~_" + Strings.Trim(Conversion.Str(price6) + "");
                                        s = s + "~_" + Conversion.Str(CurrCost);
                                        break;
                                    }
                                    else
                                    {
                                        // Bulk writes pass each price through Rounding with step
                                        // 0.01. CurrCost is stored exactly as computed.
                                        EditRec(ref InRs);
                                        InRs.Fields["Price1"].Value = Rounding(price1, 0.01);
                                        InRs.Fields["Price2"].Value = Rounding(price2, 0.01);
                                        InRs.Fields["Price3"].Value = Rounding(price3, 0.01);
                                        InRs.Fields["Price4"].Value = Rounding(price4, 0.01);
                                        InRs.Fields["Price5"].Value = Rounding(price5, 0.01);
                                        InRs.Fields["Price6"].Value = Rounding(price6, 0.01);
                                        InRs.Fields["CurrCost"].Value = CurrCost;
                                        UpdateRec(ref InRs);
                                    }

                                }
                            }

                            InRs.MoveNext();
                        }
                    }

                    InRs.Close();
                    PlvlRs.Close();
                }

                // Markup pass: runs only when a markup code is given. "(ALL)" selects every
                // product or reference part.
                if (markupCode != "")
                {
                    // The Markup table is opened on its Code index. Both branches below Seek it
                    // for the row's markup code.
                    markupRs = db.OpenRecordset("Markup");
                    markupRs.Index = "Code";
                    // Starts at 1, meaning no tax uplift. Each row sets it again before use.
                    float taxFactor = 1;
                    // A second settings read for this pass. It also fetches MarkupCurrentCost,
                    // which decides the cost base. An empty result ends in the catch block.
                    markupInfoRs = db.OpenRecordset("Select PbsDate,MarkupCurrentCost,MarkupHigherOnly,TaxRateG,GSTIncPrice,RoundPrice2 from Info,PbsInfo,BusInfo");
                    markupInfoRs.MoveFirst();
                    bincPrice = Conversions.ToBoolean(markupInfoRs.Fields["GSTIncPrice"].Value);
                    taxRate = Conversions.ToSingle(Conversion.Val(markupInfoRs.Fields["TaxRateG"].Value + ""));
                    pbsDate = Conversions.ToDate(markupInfoRs.Fields["PbsDate"].Value);
                    markupHigherYN = Conversions.ToBoolean(markupInfoRs.Fields["MarkupHigherOnly"].Value);
                    markupcost = Conversions.ToBoolean(markupInfoRs.Fields["MarkupCurrentCost"].Value);
                    // RoundPrice2 decides whether tiers 2 to 6 use the markup's own RoundTo code
                    // or are forced to "N".
                    RoundPrice2YN = Conversions.ToBoolean(markupInfoRs.Fields["RoundPrice2"].Value);
                    markupInfoRs.Close();
                    // The Product table in pbs.mdb is repriced unless repriceRefFileYN is set.
                    // When it is set, the RefPart table in pbsref.mdb is repriced instead.
                    if (!repriceRefFileYN)
                    {
                        // This selection also reads FixPrice, the six OldPrice columns and
                        // PriceUpdated, which the write step needs.
                        sqlstr = "Select Part,GrpCode,PriceLvl, Markup, Price1,Price2,Price3,Price4,Price5,Price6,AveCost, LastCost,CurrCost";
                        sqlstr = sqlstr + ",TaxCode,FixPrice,OldPrice1,OldPrice2,OldPrice3,OldPrice4,OldPrice5,OldPrice6,PriceUpdated from Product";
                        if (part == "")
                        {
                            if (markupCode != "(ALL)")
                            {
                                sqlstr = sqlstr + " where Markup ='" + markupCode.Replace("'", "''") + "'";
                                if (UIDRange != "")
                                    sqlstr = sqlstr + " and  " + uidFilter;
                            }
                            else
                            {
                                if (UIDRange != "")
                                    sqlstr = sqlstr + " where  " + uidFilter;
                            }
                            sqlstr = sqlstr + " Order by Part";
                        }
                        else
                        {
                            sqlstr = sqlstr + " where part = '" + part.Replace("'", "''") + "'";
                        }
                        InRs = openUIDRangeRecordset(db, sqlstr, UIDRange);
                        if (InRs.RecordCount > 0)
                        {
                            InRs.MoveFirst();
                            while (!InRs.EOF)
                            {
                                // A named part is looked up under the markupCode argument.
                                // Otherwise the row's own Markup code is used.
                                if (part != "")
                                    lookupCode = Strings.Trim(markupCode);
                                else
                                    lookupCode = Strings.Trim(InRs.Fields["Markup"].Value + "");
                                if (Strings.Trim(lookupCode) != "")
                                {
                                    markupRs.Seek("=", lookupCode);
                                    if (!markupRs.NoMatch)
                                    {

                                        if (price == 0)
                                            price1 = Conversion.Val(InRs.Fields["Price1"].Value + "");
                                        else
                                            price1 = price;

                                        price2 = Conversion.Val(InRs.Fields["Price2"].Value + "");
                                        price3 = Conversion.Val(InRs.Fields["Price3"].Value + "");
                                        price4 = Conversion.Val(InRs.Fields["Price4"].Value + "");
                                        price5 = Conversion.Val(InRs.Fields["Price5"].Value + "");
                                        price6 = Conversion.Val(InRs.Fields["Price6"].Value + "");
                                        CurrCost = Conversion.Val(InRs.Fields["CurrCost"].Value + "");
                                        LastCost = Conversion.Val(InRs.Fields["LastCost"].Value + "");
                                        AveCost = Conversion.Val(InRs.Fields["AveCost"].Value + "");
                                        // The base cost is the highest of LastCost, AveCost and
                                        // CurrCost. For example, Last 10, Ave 12 and Curr 11 give
                                        // 12. With MarkupCurrentCost set, CurrCost is used
                                        // instead, whichever is highest.
                                        baseCost = Conversion.Val(InRs.Fields["LastCost"].Value + "");
                                        if (Conversion.Val(InRs.Fields["AveCost"].Value + "") > baseCost)
                                            baseCost = Conversion.Val(InRs.Fields["AveCost"].Value + "");
                                        if (Conversion.Val(InRs.Fields["CurrCost"].Value + "") > baseCost)
                                            baseCost = Conversion.Val(InRs.Fields["CurrCost"].Value + "");
                                        if (markupcost)
                                            baseCost = Conversion.Val(InRs.Fields["CurrCost"].Value + "");

                                        // A positive cost argument overrides both rules above.
                                        if (cost > 0)
                                            baseCost = cost;
                                        // Prices are grossed up for tax only when prices include
                                        // GST and the item's TaxCode is "G". For example, TaxRateG
                                        // 15 gives a factor of (100 + 15) / 100 = 1.15.
                                        if (bincPrice)
                                        {
                                            if (Strings.Trim(InRs.Fields["TaxCode"].Value + "") == "G")
                                                taxFactor = (100 + taxRate) / 100;
                                            else
                                                taxFactor = 1;

                                        }
                                        else
                                            taxFactor = 1;
                                        // Only rows whose FixPrice compares equal to false are
                                        // repriced. Rows with a fixed price are neither written
                                        // nor previewed.
                                        if (Operators.ConditionalCompareObjectEqual(InRs.Fields["FixPrice"].Value, false, false))
                                        {
                                            string roundto;
                                            roundto = Strings.Trim(markupRs.Fields["RoundTo"].Value + "");
                                            // Price1 = baseCost × (100 + Pc1) / 100 × taxFactor,
                                            // then MURound with the markup's RoundTo code. For
                                            // example, base 12, Pc1 30 and factor 1.15 give 12 ×
                                            // 130 / 100 × 1.15 = 17.94 before MURound. A zero Pc1
                                            // or a zero base keeps the stored Price1.
                                            if ((Conversion.Val(markupRs.Fields["Pc1"].Value + "") != 0) & baseCost > 0)
                                                price1 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc1"].Value + "")) / 100 * taxFactor, roundto);

                                            // Without RoundPrice2, every tier after the first uses
                                            // "N" as its rounding code, unless RoundTo is "D".
                                            // Price1 has already been computed with the unaltered
                                            // code.
                                            if (!RoundPrice2YN)
                                            {
                                                if (Strings.Trim(roundto) != "D")
                                                    roundto = "N";
                                            }

                                            // Tiers 2 to 6 use the same formula with Pc2 to Pc6.
                                            // Only a non-zero percentage replaces a tier, and a
                                            // zero percentage keeps the stored value.
                                            if (Conversion.Val(markupRs.Fields["Pc2"].Value + "") != 0)
                                                price2 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc2"].Value + "")) / 100 * taxFactor, roundto);
                                            if (Conversion.Val(markupRs.Fields["Pc3"].Value + "") != 0)
                                                price3 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc3"].Value + "")) / 100 * taxFactor, roundto);
                                            if (Conversion.Val(markupRs.Fields["Pc4"].Value + "") != 0)
                                                price4 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc4"].Value + "")) / 100 * taxFactor, roundto);
                                            if (Conversion.Val(markupRs.Fields["Pc5"].Value + "") != 0)
                                                price5 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc5"].Value + "")) / 100 * taxFactor, roundto);
                                            if (Conversion.Val(markupRs.Fields["Pc6"].Value + "") != 0)
                                                price6 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc6"].Value + "")) / 100 * taxFactor, roundto);
                                            // The preview's CurrCost column is the stored value,
                                            // since this pass never changes CurrCost.
                                            if (part != "")
                                            {
                                                s = "1~_Part~_Markup~_Price1~_Price2~_Price3~_Price4~_Price5~_Price6~_CurrCost";
                                                s = s + "~|";
                                                s = s + "1";
                                                s = s + "~_" + InRs.Fields["Part"].Value + "~_" + markupCode;
                                                s = s + "~_" + Strings.Trim(Conversion.Str(price1) + "");
                                                s = s + "~_" + Strings.Trim(Conversion.Str(price2) + "");
                                                s = s + "~_" + Strings.Trim(Conversion.Str(price3) + "");
                                                s = s + "~_" + Strings.Trim(Conversion.Str(price4) + "");
                                                s = s + "~_" + Strings.Trim(Conversion.Str(price5) + "");
                                                s = s + "~_" + Strings.Trim(Conversion.Str(price6) + "");
                                                s = s + "~_" + Strings.Trim(Conversion.Str(CurrCost) + "");
                                                break;
                                            }
                                            else
                                            {
                                                // The current prices are copied into the oldPrice
                                                // fields before the new ones are assigned. Reversing
                                                // this order would make the oldPrice fields hold the
                                                // new prices.
                                                EditRec(ref InRs);
                                                InRs.Fields["oldPrice1"].Value = Conversion.Val(InRs.Fields["price1"].Value + "");
                                                InRs.Fields["oldPrice2"].Value = Conversion.Val(InRs.Fields["price2"].Value + "");
                                                InRs.Fields["oldPrice3"].Value = Conversion.Val(InRs.Fields["price3"].Value + "");
                                                InRs.Fields["oldPrice4"].Value = Conversion.Val(InRs.Fields["price4"].Value + "");
                                                InRs.Fields["oldPrice5"].Value = Conversion.Val(InRs.Fields["price5"].Value + "");
                                                InRs.Fields["oldPrice6"].Value = Conversion.Val(InRs.Fields["price6"].Value + "");
                                                InRs.Fields["Price1"].Value = price1;
                                                InRs.Fields["Price2"].Value = price2;
                                                InRs.Fields["Price3"].Value = price3;
                                                InRs.Fields["Price4"].Value = price4;
                                                InRs.Fields["Price5"].Value = price5;
                                                InRs.Fields["Price6"].Value = price6;
                                                InRs.Fields["CurrCost"].Value = CurrCost;
                                                double priceup;
                                                // The new Price1 is rounded up to the next 0.05
                                                // step. For example, 17.94 gives Int((17.94 + 0.049)
                                                // × 20) / 20 = Int(359.78) / 20 = 17.95.
                                                priceup = Conversion.Int((Conversion.Val(InRs.Fields["price1"].Value + "") + 0.049) * 20) / 20;
                                                // PriceUpdated is stamped with the business date
                                                // only when that rounded price differs from the old
                                                // Price1 by at least 0.05. For example, an old price
                                                // of 17.50 is stamped, while 17.93 (a difference of
                                                // 0.02) is not.
                                                if (Math.Abs(Conversion.Val(priceup) - Conversion.Val(InRs.Fields["oldPrice1"].Value + "")) >= 0.05)
                                                    InRs.Fields["PriceUpdated"].Value = pbsDate;
                                                UpdateRec(ref InRs);
                                            }
                                        }
                                    }
                                }

                                InRs.MoveNext();
                            }
                        }

                        InRs.Close();
                    }
                    else
                    {
                        // RefPart uses PriceA to PriceF, a single Cost column and DateUpdated in
                        // place of the Product columns.
                        sqlstr = "Select Part,Markup,PriceA,PriceB,PriceC,PriceD,PriceE,PriceF,Cost,";
                        sqlstr = sqlstr + "OldPriceA,OldPriceB,OldPriceC,OldPriceD,OldPriceE,OldPriceF,";
                        sqlstr = sqlstr + "DateUpdated from RefPart";

                        if (part == "")
                        {
                            if (markupCode != "(ALL)")
                            {
                                sqlstr = sqlstr + " where Markup ='" + markupCode.Replace("'", "''") + "'";
                                if (UIDRange != "")
                                    sqlstr = sqlstr + " and  " + uidFilter;
                            }
                            else
                            {
                                if (UIDRange != "")
                                    sqlstr = sqlstr + " where  " + uidFilter;
                            }
                            sqlstr = sqlstr + " Order by Part";
                        }
                        else
                        {
                            sqlstr = sqlstr + " where part = '" + part.Replace("'", "''") + "'";
                        }
                        // The reference database lives in the same folder and uses the same
                        // password. It is closed after the loop, or in the catch block if the pass
                        // fails.
                        refDB = DBEngine.OpenDatabase(dbLocation + @"\pbsref.mdb", false, false, ";pwd=" + dbPwd);
                        InRs = openUIDRangeRecordset(refDB, sqlstr, UIDRange);
                        if (InRs.RecordCount > 0)
                        {
                            InRs.MoveFirst();
                            while (!InRs.EOF)
                            {
                                if (part != "")
                                    lookupCode = Strings.Trim(markupCode);
                                else
                                    lookupCode = Strings.Trim(InRs.Fields["Markup"].Value + "");
                                // The base here is the row's Cost alone, and the cost argument is
                                // not applied. Rows with a blank code or a zero Cost are skipped,
                                // and there is no FixPrice check.
                                baseCost = Conversion.Val(InRs.Fields["Cost"].Value + "");
                                if (Strings.Trim(lookupCode) != "" & baseCost > 0)
                                {
                                    markupRs.Seek("=", lookupCode);
                                    if (!markupRs.NoMatch)
                                    {

                                        // A non-zero price argument replaces the stored PriceA.
                                        // Tiers B to F start from their stored values.
                                        if (price == 0)
                                            price1 = Conversion.Val(InRs.Fields["PriceA"].Value + "");
                                        else
                                            price1 = price;
                                        price2 = Conversion.Val(InRs.Fields["PriceB"].Value + "");
                                        price3 = Conversion.Val(InRs.Fields["PriceC"].Value + "");
                                        price4 = Conversion.Val(InRs.Fields["PriceD"].Value + "");
                                        price5 = Conversion.Val(InRs.Fields["PriceE"].Value + "");
                                        price6 = Conversion.Val(InRs.Fields["PriceF"].Value + "");
                                        // No tax code is read here, so every reference part gets
                                        // the uplift when prices include GST. For example,
                                        // TaxRateG 15 gives a factor of 1.15.
                                        if (bincPrice)
                                            taxFactor = (100 + taxRate) / 100;
                                        else
                                            taxFactor = 1;
                                        string roundto;
                                        roundto = Strings.Trim(markupRs.Fields["RoundTo"].Value + "");
                                        // Same formula and rounding rules as the Product branch.
                                        // For example, Cost 20, Pc1 50 and factor 1 give 20 × 150
                                        // / 100 = 30 before MURound.
                                        if ((Conversion.Val(markupRs.Fields["Pc1"].Value + "") != 0) & baseCost > 0)
                                            price1 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc1"].Value + "")) / 100 * taxFactor, roundto);
                                        if (!RoundPrice2YN)
                                        {
                                            if (Strings.Trim(roundto) != "D")
                                                roundto = "N";
                                        }
                                        if (Conversion.Val(markupRs.Fields["Pc2"].Value + "") != 0)
                                            price2 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc2"].Value + "")) / 100 * taxFactor, roundto);
                                        if (Conversion.Val(markupRs.Fields["Pc3"].Value + "") != 0)
                                            price3 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc3"].Value + "")) / 100 * taxFactor, roundto);
                                        if (Conversion.Val(markupRs.Fields["Pc4"].Value + "") != 0)
                                            price4 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc4"].Value + "")) / 100 * taxFactor, roundto);
                                        if (Conversion.Val(markupRs.Fields["Pc5"].Value + "") != 0)
                                            price5 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc5"].Value + "")) / 100 * taxFactor, roundto);
                                        if (Conversion.Val(markupRs.Fields["Pc6"].Value + "") != 0)
                                            price6 = MURound(baseCost * (100 + Conversion.Val(markupRs.Fields["Pc6"].Value + "")) / 100 * taxFactor, roundto);
                                        // The preview reports the base cost used in the final
                                        // column.
                                        if (part != "")
                                        {
                                            s = "1~_Part~_Markup~_PriceA~_PriceB~_PriceC~_PriceD~_PriceE~_PriceF~_Cost";
                                            s = s + "~|";
                                            s = s + "1";
                                            s = s + "~_" + InRs.Fields["Part"].Value + "~_" + markupCode;
                                            s = s + "~_" + Strings.Trim(Conversion.Str(price1) + "");
                                            s = s + "~_" + Strings.Trim(Conversion.Str(price2) + "");
                                            s = s + "~_" + Strings.Trim(Conversion.Str(price3) + "");
                                            s = s + "~_" + Strings.Trim(Conversion.Str(price4) + "");
                                            s = s + "~_" + Strings.Trim(Conversion.Str(price5) + "");
                                            s = s + "~_" + Strings.Trim(Conversion.Str(price6) + "");
                                            s = s + "~_" + Strings.Trim(Conversion.Str(baseCost) + "");
                                            break;
                                        }
                                        else
                                        {
                                            // As with Product, the old prices are saved before the
                                            // new ones overwrite them.
                                            EditRec(ref InRs);
                                            InRs.Fields["oldPriceA"].Value = Conversion.Val(InRs.Fields["priceA"].Value + "");
                                            InRs.Fields["oldPriceB"].Value = Conversion.Val(InRs.Fields["priceB"].Value + "");
                                            InRs.Fields["oldPriceC"].Value = Conversion.Val(InRs.Fields["priceC"].Value + "");
                                            InRs.Fields["oldPriceD"].Value = Conversion.Val(InRs.Fields["priceD"].Value + "");
                                            InRs.Fields["oldPriceE"].Value = Conversion.Val(InRs.Fields["priceE"].Value + "");
                                            InRs.Fields["oldPriceF"].Value = Conversion.Val(InRs.Fields["priceF"].Value + "");
                                            InRs.Fields["PriceA"].Value = price1;
                                            InRs.Fields["PriceB"].Value = price2;
                                            InRs.Fields["PriceC"].Value = price3;
                                            InRs.Fields["PriceD"].Value = price4;
                                            InRs.Fields["PriceE"].Value = price5;
                                            InRs.Fields["PriceF"].Value = price6;
                                            double priceup;
                                            // DateUpdated follows the same test as PriceUpdated:
                                            // PriceA rounded up to the next 0.05 compared with the
                                            // old PriceA.
                                            priceup = Conversion.Int((Conversion.Val(InRs.Fields["priceA"].Value + "") + 0.049) * 20) / 20;
                                            if (Math.Abs(Conversion.Val(priceup) - Conversion.Val(InRs.Fields["oldPriceA"].Value + "")) >= 0.05)
                                                InRs.Fields["DateUpdated"].Value = pbsDate;
                                            UpdateRec(ref InRs);

                                        }
                                    }
                                }

                                InRs.MoveNext();
                            }
                        }

                        InRs.Close();
                        refDB.Close();
                        // refDB is cleared so the catch block does not close it a second time if a
                        // later step fails.
                        refDB = null;

                    }

                    // Closed after either branch, once the Markup table is no longer needed.
                    markupRs.Close();
                }


                AveCost = 0;
                busInfoRs = db.OpenRecordset("Select LastPostingUID from BusInfo");
                EditRec(ref busInfoRs);
                // LastPostingUID goes up by one, with a blank value counting as 0, and the new
                // value is kept in AveCost for the log line. This runs on every call that reaches
                // this point, including previews and calls that changed no rows.
                busInfoRs.Fields["LastPostingUID"].Value = Conversion.Val(busInfoRs.Fields["LastPostingUID"].Value + "") + 1;
                AveCost = Conversions.ToDouble(busInfoRs.Fields["LastPostingUID"].Value);
                UpdateRec(ref busInfoRs);
                busInfoRs.Close();
                db.Close();
                // db is cleared so the catch block skips it if the logging below fails.
                db = null;
                // No log line is written while processingPBSPostLog is set.
                if (!processingPBSPostLog)
                {
                    string adjUID;
                    string ltype;
                    string logString;
                    string log;
                    // The posting UID is right-aligned in ten characters. For example, 42 becomes
                    // eight spaces followed by "42", because Str's leading space is absorbed by
                    // the padding.
                    adjUID = Strings.RSet(Conversion.Str(AveCost) + "", 10);
                    // The entry type "FX" is left-aligned and space-padded to ten characters.
                    ltype = Strings.LSet("FX", 10);
                    // Records the call as a query string of every argument: dbLocation after
                    // normalisation, codes and part after the ^ and backtick replacement, and
                    // price and cost as text.
                    logString = "f=repriceproducts&dblocation=" + dbLocation + "&grpcode=" + GrpCode + "&plvlcode=" + PLvlCode;
                    logString = logString + "&markupcode=" + markupCode + "&part=" + part + "&price=" + Conversions.ToString(price);
                    logString = logString + "&cost=" + Conversions.ToString(cost);
                    logString = logString + "&uidRange=" + UIDRange + "&repriceRefFileYN=" + Conversions.ToString(repriceRefFileYN);
                    // The line layout is date and time, "FNX", the padded UID, the padded type,
                    // then the arguments. Carriage returns and line feeds are removed so the entry
                    // stays on one line.
                    log = DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " FNX " + adjUID + " " + ltype + " " + logString.Replace("\r", "").Replace("\n", "");

                    updatePBSPostLog(dbLocation, log);
                }

                // A non-empty preview from any pass is returned in place of "Success". If several
                // passes run with a part, the last matching pass's preview wins.
                if (s != "")
                    result = s;
                else
                    result = "Success";
            }
            catch (Exception ex)
            {
                // The class and method name are logged with the message. Whichever databases are
                // still open are closed, and the "!" prefix lets callers tell failure apart from
                // success or a preview.
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                if (refDB != null)
                    refDB.Close();
                if (db != null)
                    db.Close();
                result = "!" + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Opens sql, whose UID filter names pUIDFrom and pUIDTo, with the first and last UID of UIDRange
        /// ("100-200", or one UID) bound as parameters; UIDRange "" opens sql as it is.
        /// </summary>
        private static Recordset openUIDRangeRecordset(Database db, string sql, string UIDRange)
        {
            // Without a range, the SQL carries no parameter names and is opened directly.
            if (UIDRange == "")
                return db.OpenRecordset(sql);
            // The first and last pieces are the bounds. For example, "100-200" gives 100 and 200,
            // and "150" gives 150 for both.
            string[] uids = UIDRange.Split('-');
            // The PARAMETERS clause declares both bounds as Long ahead of the SQL. The empty name
            // makes a temporary QueryDef that is not saved in the database.
            QueryDef qd = db.CreateQueryDef("", "PARAMETERS pUIDFrom Long, pUIDTo Long; " + sql);
            // Val turns text that is not a number into 0. A bound that cannot be read therefore
            // becomes 0.
            qd.Parameters["pUIDFrom"].Value = Conversion.Val(uids[0]);
            qd.Parameters["pUIDTo"].Value = Conversion.Val(uids[uids.Length - 1]);
            return qd.OpenRecordset();
        }
    }
}
