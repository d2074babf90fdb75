/*
 * Turns an order sent from the online portal into a priced customer order. It checks the lock
 * status, resolves the database folder, decodes the incoming header and line tables, and checks
 * the portal user against polusers. It then prices every line from the Access database and builds
 * a new header from the Customer record. Each line's price passes through a fixed chain:
 * CalcPrice, the last invoiced price, CustPrce specials through SpecPriceArray, the product
 * promotion, the Price6 retail rule, markup, and future prices. The pricing helpers share class
 * fields (CustomerDisc, CustomerPLvl, QtyPriceLevels, basePrice, CRefPrice and others), so these
 * are reset for each line before any helper runs. The result is re-encoded and passed to
 * UpdateCustomerOrderDX, and any failure becomes a "!" message.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Linq;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {

        /// <summary>
        /// DBLocation may be empty, "./"-relative, a dotted name or a full folder. POLCreditenials
        /// holds the user and password separated by "~|". dx holds a header table and a lines
        /// table. Returns what UpdateCustomerOrderDX returns, or a string starting with "!" on
        /// failure.
        /// </summary>
        internal string POLXCreateCOfromSODX(string DBLocation, string POLCreditenials, string dx)
        {
            string result = "";

            // A lock response starting with "!" is passed straight back to the caller before any
            // path is resolved or any database is opened.
            string response = getLockStatus(DBLocation, "READ", "");
            if (Strings.Mid(response, 1, 1) == "!")
                return response;

            var totalTimer = new Stopwatch();
            var polinfo = new Stopwatch();
            var prodpolcsgn = new Stopwatch();
            var prodcgn = new Stopwatch();

            totalTimer.Start();
            polinfo.Start();
            prodpolcsgn.Start();
            prodcgn.Start();



            float bOrd = 1;
            string MatTable = "";
            bool Promos = false;
            string Customer = "";
            string WhsCode = "";
            bool availableIncludesBO = false;
            bool priceListOnly = false;
            bool flaggedNotes = false;
            double specialPrice = 0;
            bool promoApplied = false;

            // "^" and "`" arrive in place of "&" and "<" in both inputs and are restored before
            // any splitting, so the separator tokens below are not disturbed.
            dx = dx.Replace("^", "&").Replace("`", "<");
            POLCreditenials = POLCreditenials.Replace("^", "&").Replace("`", "<");
            Microsoft.Office.Interop.Access.Dao.Database polDB = null;

            try
            {
                // A "./" prefix is resolved against the application base directory and forward
                // slashes become backslashes. For example, "./data/pbs" becomes BaseDirectory +
                // "data\pbs".
                if (Strings.Mid(DBLocation, 1, 2) == "./")
                {
                    DBLocation = System.AppDomain.CurrentDomain.BaseDirectory + Strings.Mid(DBLocation, 3, Strings.Len(DBLocation) - 2);
                    DBLocation = DBLocation.Replace("/", "\\");
                }
                // A location without any backslash is read as a dotted path: every "." becomes
                // "\", so "c.pbsvb" becomes "c\pbsvb". A name with no dot just gets a leading "\".
                // MidStmtStr swaps one character for one, so the loop bound taken at the start
                // stays valid.
                if (DBLocation != "" & Strings.InStr(DBLocation, "\\") == 0)
                {
                    if (Strings.InStr(DBLocation, ".") == 0)
                        DBLocation = "\\" + DBLocation;
                    for (int j = 1, loopTo = Strings.Len(DBLocation); j <= loopTo; j++)
                    {
                        if (Strings.Mid(DBLocation, j, 1) == ".")
                            StringType.MidStmtStr(ref DBLocation, j, 1, "\\");
                    }
                }
                if (DBLocation == "")
                    DBLocation = "c:\\pbsvb";


                // On the wire, tables are marked "~~", fields "~_" and rows "~|". These are
                // swapped for the PBS separators so that Split can use them. Conversions.ToChar
                // keeps only the first character, so each separator must be a single character.
                var tableSep = PBS.splitTables;
                var fieldSep = PBS.splitFields;
                var rowSep = PBS.splitRows;

                dx = dx.Replace("^", "&");

                dx = dx.Replace("~~", tableSep);
                dx = dx.Replace("~_", fieldSep);
                dx = dx.Replace("~|", rowSep);

                string[] ds;
                // arr[0] is the header table and arr[1] the lines table. Row 0 of each holds
                // column names, and data starts at row 1. If the lines table is missing, the
                // indexing throws, and the catch turns that into a "!" result.
                var arr = dx.Split(Conversions.ToChar(tableSep));
                ds = arr[0].Split(Conversions.ToChar(rowSep));
                var lineRows = arr[1].Split(Conversions.ToChar(rowSep));


                string localUser = "";
                string localPassword = "";
                string[] pc;

                // Credentials with fewer than two parts, or with an empty user or password, stop
                // the method here with "!+Invalid User/Pwd".
                POLCreditenials = POLCreditenials.Replace("~|", rowSep);
                pc = POLCreditenials.Split(Conversions.ToChar(rowSep));
                if (pc.Length > 1)
                {
                    localUser = pc[0];
                    localPassword = pc[1];
                }

                if (localUser == "" | localPassword == "")
                {
                    result = "!+Invalid User/Pwd";
                    return result;
                }

                // The database is opened shared and read-only. All reads for the order come from
                // this one handle.
                polDB = DBEngine.OpenDatabase(DBLocation + "\\" + "PBS.Mdb", false, true, ";pwd=" + dbPwd);


                // Info, PBSInfo and BusInfo are single-row settings tables that are passed to
                // every pricing helper. Product is opened as a table with its Part index so that
                // Seek can find each line's product.
                Microsoft.Office.Interop.Access.Dao.Recordset pbsinfo = polDB.OpenRecordset("Select Name, PbsDate, PriceLvl, PrntRetail, BaseCost, QtyPrice, PriceLvl2 from Info");
                Microsoft.Office.Interop.Access.Dao.Recordset pbsfo = polDB.OpenRecordset("Select TaxRateG, Pos, RefPriceB, GSTIncPrice, CurrentCostAsBase, PriceBySupplier, PriceDecimal,CustomerPart from PBSInfo");
                Microsoft.Office.Interop.Access.Dao.Recordset busInfo = polDB.OpenRecordset("Select UseLowestPriceAS,FixedPriceUsePriceLvl from BusInfo");
                Microsoft.Office.Interop.Access.Dao.Recordset prodInfo = polDB.OpenRecordset("Product");
                prodInfo.Index = "Part";
                Microsoft.Office.Interop.Access.Dao.Recordset prodsInfo = polDB.OpenRecordset("ProdCsgn");
                prodsInfo.Index = "Part";
                Microsoft.Office.Interop.Access.Dao.Recordset altInfo = polDB.OpenRecordset("ProdAlt");
                altInfo.Index = "ProdSupp";

                Microsoft.Office.Interop.Access.Dao.Recordset csgninfo = polDB.OpenRecordset("CsgnArea");
                csgninfo.Index = "Area";

                // Only the first matching polusers row is used. Either disable flag raises an
                // exception, and its "+"-prefixed message is returned as "!+...". If no row
                // matches, Customer stays empty and the check below rejects the order.
                var userSql = "Select c.CustCode,p.OrderAccess,p.CheckAvailable,p.Warehouse,p.MaxOrderStock,p.LocalStock,p.AvailableIncludesBO";
                userSql += ",p.PriceListOnly,p.FlaggedNotes,p.ViewSales,p.DisableAccess,p.DisablePeachService,p.Rebate,p.SuppressRefPrice ";
                userSql += "from customer as c inner join polusers as p ";
                userSql += "on c.custcode = p.custcode where p.username = '" + localUser.Replace("'", "''") + "' and p.password = '" + localPassword.Replace("'", "''") + "'";
                Microsoft.Office.Interop.Access.Dao.Recordset polUser = polDB.OpenRecordset(userSql);
                if (polUser.RecordCount > 0)
                {
                    polUser.MoveFirst();
                    if (Operators.ConditionalCompareObjectEqual(polUser.Fields["DisableAccess"].Value, true, false))
                        throw new Exception("+Online Portal currently disabled for this user...");
                    if (Operators.ConditionalCompareObjectEqual(polUser.Fields["DisablePeachService"].Value, true, false))
                        throw new Exception("+Peach Service currently disabled for this user...");
                    Customer = this.xTrim(polUser.Fields["CustCode"].Value);
                    WhsCode = this.xTrim(polUser.Fields["Warehouse"].Value);
                    priceListOnly = this.xTrue(polUser.Fields["PriceListOnly"].Value);
                    flaggedNotes = this.xTrue(polUser.Fields["FlaggedNotes"].Value);
                    availableIncludesBO = this.xTrue(polUser.Fields["AvailableIncludesBO"].Value);
                }

                if (Customer == "")
                    throw new Exception("+Customer not valid");

                var priceDate = "";
                // PbsDate is the system's business date. It decides whether a promotion window is
                // open and is the earliest due date the order can have.
                var pbsdte = Convert.ToDateTime(pbsinfo.Fields["PbsDate"].Value + "");

                // df is a shared field buffer that is refilled for each output row. outLines
                // starts as a copy of the incoming line rows, so a row with an empty part keeps
                // its original text. Only the header row is swapped for the output column names.
                var df = new object[]
                {"RecordCount", "Part", "RefPart", "Description", "Status", "Ord", "Supp", "RefPrice", "Disc", "Price", "Total", "UID"};
                var outLines = arr[1].Split(Conversions.ToChar(rowSep));
                outLines[0] = string.Join("~_", df);

                string tPart;

                double Ord;

                for (var i = 1; i <= lineRows.Length - 1; i++)
                {
                    for (var j = 0; j <= df.Length - 1; j++)
                        df[j] = "";
                    tPart = PBS.getO(lineRows, i, "part");
                    Ord = Convert.ToDouble(PBS.getO(lineRows, i, "ord"));
                    bOrd = Convert.ToSingle(Ord);

                    if (tPart.Length > 0)
                    {
                        // Any line whose part is not in Product aborts the entire order with a
                        // "+Product ... not found" message.
                        prodInfo.Seek("=", tPart);
                        if (prodInfo.NoMatch == true)
                            throw new Exception("+Product: " + tPart + " not found...");

                        // These class fields carry state between the pricing helpers. They are
                        // reset for every line so that a discount, price level or base price from
                        // the previous line cannot leak into CalcPrice or SpecPriceArray.
                        CustomerDisc = "";
                        CustomerPLvl = "";
                        QtyPriceLevels = "";
                        prodpolcsgn.Stop();

                        basePrice = 0;
                        specialPrice = 0;
                        promoApplied = false;
                        var linePrice = 0.00d;

                        // The customer's pricing row is reopened for each line and closed once the
                        // line is priced.
                        var custPricing = polDB.OpenRecordset("Select CustCode, PriceLvl, PriceAs, PriceAs2,PromoAS, Rebate, GSTExempt, NoPromo, PriceLastInvoiced,OverRideF8,Cycle,PrimarySupplierPriceF,EnforcePriceF from Customer where Custcode = '" + Customer.Replace("'", "''") + "'");
                        // The reference price and the line price both start at Price1. CalcPrice
                        // then adjusts the line price using the customer's price level, the
                        // quantity, an empty price date and Promos false.
                        CRefPrice = Conversion.Val(prodInfo.Fields["Price1"].Value + "");
                        linePrice = Conversion.Val(prodInfo.Fields["Price1"].Value + "");
                        CustomerDisc = "";
                        CustomerPLvl = "";
                        QtyPriceLevels = "";
                        ClearCustomerPLvl = false;
                        linePrice = CalcPrice(custPricing.Fields["PriceLvl"].Value + "", linePrice, pbsinfo, prodInfo, custPricing, pbsfo, busInfo, bOrd, priceDate, Promos);

                        // When PriceLastInvoiced is set, the most recent "IE" transaction for this
                        // customer and part dated within three months of PbsDate replaces both the
                        // reference price and the CalcPrice result. The date is written as an
                        // Access #dd/MMM/yyyy# literal.
                        if (Operators.ConditionalCompareObjectEqual(custPricing.Fields["PriceLastInvoiced"].Value, true, false))
                        {
                            Microsoft.Office.Interop.Access.Dao.Recordset pli = polDB.OpenRecordset("Select top 1 Part,RefPrice,Price from Stktrans where Reference ='" 
                                + Strings.Trim(custPricing.Fields["CustCode"].Value + "").Replace("'", "''") + "' and Part ='" + (prodInfo.Fields["Part"].Value + "").Replace("'", "''") + "'" 
                                + "  and Trntype = 'IE' and DueDate>#" + Strings.Format(DateAndTime.DateAdd("m", -3, Convert.ToDateTime(pbsinfo.Fields["PbsDate"].Value + "")), "dd/MMM/yyyy") + "# Order By DueDate Desc ");
                            if (pli.RecordCount > 0)
                            {
                                CRefPrice = Conversion.Val(pli.Fields["RefPrice"].Value + "");
                                linePrice = Conversion.Val(pli.Fields["Price"].Value + "");
                            }
                            pli.Close();
                        } // if custPricing.Fields("PriceLastInvoiced").Value = True Then

                        // The flag defaults to false when userlist has no row for this option. It
                        // is read again for every line.
                        CustSpecialPriceOverPQty = false;
                        var optionRs = polDB.OpenRecordset("Select top 1 [value] from userlist where field = 'option_CustSpecialPriceOverPQty'");
                        if (optionRs.RecordCount > 0)
                            CustSpecialPriceOverPQty = PBS.fnTrue(optionRs.Fields["Value"].Value + "");
                        optionRs.Close();


                        // lvl picks the group key that CustPrce rows are matched on: the product's
                        // PriceLvl when Info.PriceLvl is set, otherwise its preferred supplier
                        // when PriceBySupplier is set, otherwise its GrpCode.
                        string lvl;
                        if (Operators.ConditionalCompareObjectEqual(pbsinfo.Fields["PriceLvl"].Value, true, false))
                            lvl = Strings.Trim(prodInfo.Fields["PriceLvl"].Value + "");
                        else if (Operators.ConditionalCompareObjectEqual(pbsfo.Fields["PriceBySupplier"].Value, true, false))
                            lvl = Strings.Trim(prodInfo.Fields["PrefSupp"].Value + "");
                        else
                            lvl = Strings.Trim(prodInfo.Fields["GrpCode"].Value + "");


                        // Matches special prices held by the customer, by its PriceAs and PriceAs2
                        // customers, or under its PromoAS promo code. Each row must match the
                        // part, the group key, the brand, or the wildcard group "*" with the
                        // product's subgroup. The subgroup test is only added when the subgroup
                        // holds no "|". For example, customer C1 with PriceAs C2 and a part P in
                        // group G gives (CustCode C1 or C2) and (Part P or Group G). The sort
                        // order is the row order SpecPriceArray receives.
                        var str = "SELECT CustCode,Group,SubGroup,Disc,GrpPrice,Part,Price,QtyPrice,RefPrice,StartDate,EndDate,PromoCode,Brand FROM CustPrce ";
                        str += "WHERE ((CustCode = '" + Strings.Trim(custPricing.Fields["Custcode"].Value + "").Replace("'", "''") + "'";
                        if (Strings.Trim(custPricing.Fields["PriceAs"].Value + "") != "")
                            str = str + " or CustCode = '" + (custPricing.Fields["PriceAs"].Value + "").Replace("'", "''") + "'";
                        if (Strings.Trim(custPricing.Fields["PriceAs2"].Value + "") != "")
                            str = str + " or CustCode = '" + (custPricing.Fields["PriceAs2"].Value + "").Replace("'", "''") + "'";
                        if (Strings.Trim(custPricing.Fields["PromoAS"].Value + "") != "")
                            str = str + " or PromoCode = '" + (custPricing.Fields["PromoAS"].Value + "").Replace("'", "''") + "'";
                        str += ")";
                        str = str + " and (Part = '" + Strings.Trim(prodInfo.Fields["Part"].Value + "").Replace("'", "''") + "'";
                        if (lvl != "")
                            str = str + " or Group = '" + lvl.Replace("'", "''") + "'";
                        if (Strings.Trim(prodInfo.Fields["Brand"].Value + "") != "")
                            str = str + " or Brand = '" + Strings.Trim(prodInfo.Fields["Brand"].Value + "").Replace("'", "''") + "'";
                        if (Strings.Trim(prodInfo.Fields["SubGroup"].Value + "") != "" & Strings.InStr(Strings.Trim(prodInfo.Fields["SubGroup"].Value + ""), "|") == 0)
                            str = str + " or (Group = '*' and subgroup='" + Strings.Trim(prodInfo.Fields["SubGroup"].Value + "").Replace("'", "''") + "')";
                        str += "))";
                        str += " ORDER BY  Part, [Group] ASC, SubGroup,Brand, val(QtyPrice & '') ASC";

                        var cp = polDB.OpenRecordset(str);
                        prodcgn.Stop();

                        var specialCount = 0;
                        // A DAO RecordCount only counts the records visited so far, so the
                        // recordset moves to the end and back before the full count is taken for
                        // GetRows. A special price of zero means no special applies, and the line
                        // price is left as it is.
                        if (cp.RecordCount > 0)
                        {
                            cp.MoveLast(0);
                            cp.MoveFirst();
                            specialCount = cp.RecordCount;
                            object rows;

                            if (specialCount > 0)
                            {
                                rows = cp.GetRows(specialCount);
                                specialPrice = SpecPriceArray(custPricing.Fields["PriceLvl"].Value + "", Conversions.ToString(linePrice), pbsinfo, prodInfo, custPricing, pbsfo, busInfo, rows, (int)Math.Round(bOrd), specialCount, priceDate, Promos);
                                if (specialPrice != 0)
                                    linePrice = specialPrice;
                            }
                        }

                        cp.Close();
                        // Only the first letter of the customer's price level, in upper case,
                        // chooses which Promo column applies.
                        var tPriLvl = Strings.UCase(Strings.Mid(Strings.Trim(custPricing.Fields["PriceLvl"].Value + ""), 1, 1));
                        double promo = 0;
                        // A product promotion is considered only when the customer allows promos
                        // and both promo dates parse as dates. The window is inclusive at both
                        // ends. priceDate stays empty here, so the comparison uses PbsDate.
                        if (Operators.ConditionalCompareObjectEqual(custPricing.Fields["NoPromo"].Value, false, false) & Information.IsDate(prodInfo.Fields["ProstDate"].Value + "") & Information.IsDate(prodInfo.Fields["ProFinDate"].Value + ""))
                        {
                            DateTime promoStart = Convert.ToDateTime(prodInfo.Fields["ProstDate"].Value);
                            DateTime promoEnd = Convert.ToDateTime(prodInfo.Fields["ProFinDate"].Value);
                            if (Information.IsDate(priceDate))
                                pbsdte = Convert.ToDateTime(priceDate);
                            if (DateTime.Compare(pbsdte, promoStart) >= 0 && DateTime.Compare(pbsdte, promoEnd) <= 0)
                            {
                                // The comparison is binary, so only single letters G to K fall
                                // between F and L. For example, level "H" reads Promo1.
                                if (Operators.CompareString(tPriLvl, "F", false) > 0 & Operators.CompareString(tPriLvl, "L", false) < 0)
                                    tPriLvl = "A"; // levels after F and before L use A
                                promo = Conversion.Val(prodInfo.Fields["Promo1"].Value + ""); // default to "A"
                                if (Strings.UCase(tPriLvl) == "A")
                                    promo = Conversion.Val(prodInfo.Fields["Promo1"].Value + "");
                                if (Strings.UCase(tPriLvl) == "B")
                                    promo = Conversion.Val(prodInfo.Fields["Promo2"].Value + "");
                                if (Strings.UCase(tPriLvl) == "C")
                                    promo = Conversion.Val(prodInfo.Fields["Promo3"].Value + "");
                                if (Strings.UCase(tPriLvl) == "D")
                                    promo = Conversion.Val(prodInfo.Fields["Promo4"].Value + "");
                                if (Strings.UCase(tPriLvl) == "E")
                                    promo = Conversion.Val(prodInfo.Fields["Promo5"].Value + "");
                                if (Strings.UCase(tPriLvl) == "F")
                                    promo = Conversion.Val(prodInfo.Fields["Promo6"].Value + "");
                                // For a customer priced on the primary supplier's F price, with
                                // the product flagged PriceFRetail, Promo6 is used whatever the
                                // level. Price6 becomes the reference price when it is positive.
                                if (Operators.ConditionalCompareObjectEqual(custPricing.Fields["PrimarySupplierPriceF"].Value, true, false) & Conversion.Val(prodInfo.Fields["Promo6"].Value + "") > 0 & Operators.ConditionalCompareObjectEqual(prodInfo.Fields["PriceFRetail"].Value, true, false))
                                {
                                    promo = Conversion.Val(prodInfo.Fields["Promo6"].Value + "");
                                    if (Conversion.Val(prodInfo.Fields["Price6"].Value + "") > 0)
                                        CRefPrice = Conversion.Val(prodInfo.Fields["Price6"].Value + "");
                                }
                            }
                            // A promotion applies only when it is positive and lower than the
                            // price reached so far. It also becomes the base price and clears any
                            // customer discount.
                            if (promo > 0 && promo < linePrice)
                            {
                                promoApplied = true;
                                linePrice = promo;
                                basePrice = promo;
                                CustomerDisc = "";
                            }
                        } // if NoPromo
                        // For retail F-priced products, Price6 is the reference price when
                        // PrntRetail is set. Price6 replaces the line price either when no
                        // promotion or special applied and the customer level is blank or "A", or
                        // when EnforcePriceF is set and no promotion applied or Price6 is lower.
                        // For example, with EnforcePriceF, a promotion at 10 and Price6 at 11, the
                        // price stays 10.
                        if (Operators.ConditionalCompareObjectEqual(custPricing.Fields["PrimarySupplierPriceF"].Value, true, false) & Conversion.Val(prodInfo.Fields["Price6"].Value + "") > 0 & Operators.ConditionalCompareObjectEqual(prodInfo.Fields["PriceFRetail"].Value, true, false))
                        {
                            if (Operators.ConditionalCompareObjectEqual(pbsinfo.Fields["PrntRetail"].Value, true, false))
                                CRefPrice = Conversion.Val(prodInfo.Fields["Price6"].Value + "");
                            if ((promoApplied == false & specialPrice == 0 & (Strings.Trim(custPricing.Fields["PriceLvl"].Value + "") == "" | Strings.Trim(custPricing.Fields["PriceLvl"].Value + "") == "A")) | (Operators.ConditionalCompareObjectEqual(custPricing.Fields["EnforcePriceF"].Value, true, false) & (promoApplied == false | Conversion.Val(prodInfo.Fields["Price6"].Value + "") < linePrice)))
                            {
                                CRefPrice = Conversion.Val(prodInfo.Fields["Price6"].Value + "");
                                linePrice = Conversion.Val(prodInfo.Fields["Price6"].Value + "");
                                basePrice = linePrice;
                                CustomerDisc = "";
                                CustomerPLvl = "";
                            }
                        }

                        // Markup applies only to products whose PriceLvl is "N" or "Y", and only
                        // when a POLData folder exists under the database folder. Both prices are
                        // rounded to 0.01. For example, 10.00 with Markup 15 gives 11.50.
                        if (Conversion.Val(prodInfo.Fields["Markup"].Value + "") != 0 && (Strings.Trim(prodInfo.Fields["PriceLvl"].Value + "") == "N" | Strings.Trim(prodInfo.Fields["PriceLvl"].Value + "") == "Y"))
                        {
                            var dFilePath = new System.IO.DirectoryInfo(DBLocation + "\\POLData");
                            if (dFilePath.Exists)
                            {
                                linePrice = (linePrice * (100 + Conversion.Val(prodInfo.Fields["Markup"].Value + ""))) / 100;
                                linePrice = Rounding(linePrice, 0.01);
                                basePrice = (basePrice * (100 + Conversion.Val(prodInfo.Fields["Markup"].Value + ""))) / 100;
                                basePrice = Rounding(basePrice, 0.01);
                            }
                        }

                        // A future price for the customer's Cycle (1 uses Future1, 2 uses Future2)
                        // replaces the price outright when it is positive and POLData exists. It
                        // comes after markup, so no markup is added to it.
                        if (Conversion.Val(prodInfo.Fields["Future1"].Value + "") > 0 | Conversion.Val(prodInfo.Fields["Future2"].Value + "") > 0)
                        {
                            var dFilePath = new System.IO.DirectoryInfo(DBLocation + "\\POLData");
                            if (dFilePath.Exists)
                            {
                                if (Conversion.Val(custPricing.Fields["Cycle"].Value + "") == 1 & Conversion.Val(prodInfo.Fields["Future1"].Value + "") > 0)
                                    linePrice = Conversion.Val(prodInfo.Fields["Future1"].Value + "");
                                if (Conversion.Val(custPricing.Fields["Cycle"].Value + "") == 2 & Conversion.Val(prodInfo.Fields["Future2"].Value + "") > 0)
                                    linePrice = Conversion.Val(prodInfo.Fields["Future2"].Value + "");
                            }
                        }

                        // The reference price is never left below the final line price.
                        if (CRefPrice < linePrice)
                            CRefPrice = linePrice;

                        custPricing.Close();
                        // For example, 4 units at 11.50 give a line total of 46.
                        var lineTotal = linePrice * Ord; // sub total for line
                        // RecordCount holds i + 1 and Supp repeats the ordered quantity. RefPart,
                        // Status and Disc are left empty and UID is 0. The field order must match
                        // the column names written to row 0.
                        df[0] = i + 1;
                        df[1] = Strings.Trim(prodInfo.Fields["Part"].Value + "");
                        df[2] = "";
                        df[3] = Strings.Trim(prodInfo.Fields["Descr"].Value + "");
                        df[4] = "";
                        df[5] = Ord;
                        df[6] = Ord;
                        df[7] = CRefPrice;
                        df[8] = "";
                        df[9] = linePrice;
                        df[10] = lineTotal;
                        df[11] = 0;
                        outLines[i] = string.Join("~_", df);
                    } // if tPart
                } // For i = 1 
                // The customer is found again through the CustCode index to fill the order header.
                // BillTo falls back to the customer's own code when it is blank.
                var custInfo = polDB.OpenRecordset("Customer");
                custInfo.Index = "CustCode";
                custInfo.Seek("=", Customer);
                if (custInfo.NoMatch == true)
                    throw new Exception("+Customer not found");

                // The header table has one row of 44 column names and one row of values. Both rows
                // use the same 44 slots, so the two lists must stay aligned.
                var head = new string[44];
                var headerRows = new string[2];
                head[0] = "UID";
                head[1] = "CustCode";
                head[2] = "BillTo";
                head[3] = "Name";
                head[4] = "Address1";
                head[5] = "Address2";
                head[6] = "Address3";
                head[7] = "DelName";
                head[8] = "DelAd1";
                head[9] = "DelAd2";
                head[10] = "DelAd3";
                head[11] = "PackSlip";
                head[12] = "OrderNo";
                head[13] = "DueDate";
                head[14] = "Reference";
                head[15] = "SalesMan";
                head[16] = "Courier";
                head[17] = "ConNote";
                head[18] = "Cartons";
                head[19] = "Weight";
                head[20] = "Message";
                head[21] = "SubTotal";
                head[22] = "Freight";
                head[23] = "GST";
                head[24] = "Total";
                head[25] = "Area";
                head[26] = "Status";
                head[27] = "UserID";
                head[28] = "Paid";
                head[29] = "PmtMethod";
                head[30] = "Tendered";
                head[31] = "Change";
                head[32] = "InvoicedBy";
                head[33] = "PackedBy";
                head[34] = "CheckedBy";
                head[35] = "CashDiscRate";
                head[36] = "CashDiscAmount";
                head[37] = "CommRate";
                head[38] = "CommAmount";
                head[39] = "PayDays";
                head[40] = "PayDate";
                head[41] = "DeptCode";
                head[42] = "GLCode";
                head[43] = "Email";
                headerRows[0] = string.Join("~_", head);

                var sBillTo = Customer;
                if (this.xTrim(custInfo.Fields["BillTo"].Value) != "")
                    sBillTo = this.xTrim(custInfo.Fields["BillTo"].Value);
                var courier = this.xTrim(custInfo.Fields["Courier"].Value);
                // The due date comes from the first data row of the incoming header. A date
                // earlier than PbsDate is raised to PbsDate, and an unparseable date throws.
                var dueDate = Convert.ToDateTime(PBS.getO(ds, 1, "DueDate"));
                if (DateTime.Compare(dueDate, pbsdte) < 0)
                    dueDate = pbsdte;

                // All totals, the paid amount and the pack slip start at zero. Area is the user's
                // warehouse from polusers, and UserID is the portal user name.
                head[0] = 0 + "";
                head[1] = Customer;
                head[2] = sBillTo;
                head[3] = this.xTrim(custInfo.Fields["Name"].Value);
                head[4] = this.xTrim(custInfo.Fields["Address1"].Value);
                head[5] = this.xTrim(custInfo.Fields["Address2"].Value);
                head[6] = this.xTrim(custInfo.Fields["Address3"].Value);
                head[7] = PBS.getO(ds, 1, "DelNme");
                head[8] = PBS.getO(ds, 1, "DelAd1");
                head[9] = PBS.getO(ds, 1, "DelAd2");
                head[10] = PBS.getO(ds, 1, "DelAd3");
                head[11] = "0";
                head[12] = PBS.getO(ds, 1, "OrderNo");
                head[13] = Conversions.ToString(dueDate);
                head[14] = PBS.getO(ds, 1, "Reference");
                head[15] = this.xTrim(custInfo.Fields["Salesman"].Value);
                head[16] = courier;
                head[17] = "";
                head[18] = "";
                head[19] = "";
                head[20] = PBS.getO(ds, 1, "Note");
                head[21] = 0 + "";
                head[22] = 0 + "";
                head[23] = 0 + "";
                head[24] = 0 + "";
                head[25] = WhsCode;
                head[26] = PBS.getO(ds, 1, "Status");
                head[27] = localUser;
                head[28] = 0 + "";
                head[29] = "";
                head[30] = 0 + "";
                head[31] = 0 + "";
                head[32] = "";
                head[33] = "";
                head[34] = "";
                head[35] = "";
                head[36] = "";
                head[37] = "";
                head[38] = "";
                head[39] = "";
                head[40] = "";
                head[41] = "";
                head[42] = "";
                head[43] = "";
                headerRows[1] = string.Join("~_", head);

                // The new order is re-encoded with the wire tokens "~|" and "~~" rather than the
                // PBS separators, in the same form the input arrived in.
                var headerTable = string.Join("~|", headerRows);
                var linesTable = string.Join("~|", outLines);

                var orderDx = headerTable + "~~" + linesTable;

                // Every recordset and the database are closed before UpdateCustomerOrderDX is
                // called. That call receives only the folder path, not the open handle.
                pbsinfo.Close();
                pbsfo.Close();
                busInfo.Close();
                prodsInfo.Close();
                prodInfo.Close();
                altInfo.Close();
                polUser.Close();
                csgninfo.Close();
                custInfo.Close();
                polDB.Close();

                totalTimer.Stop();
                return UpdateCustomerOrderDX(orderDx, DBLocation);


            }
            catch (Exception exc)
            {
                // The log entry records the class and method name, the message and the decoded
                // order text. The database is closed only if it was opened. Messages raised in
                // this method start with "+", so callers receive "!+...".
                PBS.LogError(this.GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message + " " + dx);
                if (polDB != null)
                    polDB.Close();

                result = "!" + exc.Message;
            } // Try catch
            // Only the catch, or an earlier failure that set result, reaches this return. A
            // successful order returns the update result from inside the try.
            return result;
        }
    }

}
