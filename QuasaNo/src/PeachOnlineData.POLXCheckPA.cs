/*
 * Answers an online-portal stock and price check for a list of parts. It first checks the database
 * lock and decodes the transport text, then resolves the database folder and authenticates the
 * portal user against PolUsers joined to Customer. For each requested row it finds the product by
 * part, AAPI alternate, barcode or supplier part, and fills a fixed column array with stock,
 * picture and customer price. Pricing calls CalcPrice and SpecPriceArray, which share instance
 * fields such as CustomerDisc, CustomerPLvl, QtyPriceLevels, basePrice and CRefPrice with this
 * method, so those fields are reset for each part. The reply is the row list, then "~~", then the
 * user's record as JSON, or "!" plus a message.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Timers;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        /// <summary>
        /// partListDX is a DX table whose row 0 is replaced by the output header. Every later row
        /// yields exactly one output row in the same position, whether the part is found or not.
        /// </summary>
        internal string POLXCheckPADX(string DBLocation, string POLCreditenials, string partListDX, string picURL)
        {
            Recordset rs, rs2, rs21;

            //Define variables
            string lockStatus = getLockStatus(DBLocation, "READ", "");

            Stopwatch mySW = new Stopwatch();
            Stopwatch mySW2 = new Stopwatch();
            Stopwatch mySW3 = new Stopwatch();
            Stopwatch mySW4 = new Stopwatch();

            mySW.Start();
            mySW2.Start();
            mySW3.Start();
            mySW4.Start();

            // Quantity is fixed at 1 and no future pricing date is given, so every price is for
            // one unit at the database's own date.
            float qty = 1;
            string CFutureDate = "";
            bool CFutureDateF = false;
            bool promoPriceUsed = false;
            bool retainAdjustPrice = false;

            string retMessage;
            string passWord;
            string custCode = "";
            string userName = "";
            string stockList = "";
            string jsonData;
            string wh = "";
            string aapiPart, suppPart;
            string barcode = "";
            int recordCount;
            bool priceListOnly = false;
            bool flaggedNotes = false;
            bool showProductNotes=false;
            bool availableIncludesBO=false;
            string priceGroup;
            double baseSpecialPrice = 0;
            string SQLStmt = "";
            // A lock status starting with "!" is returned as it is, before any input is decoded or
            // the database is opened.
            if (Strings.Mid(lockStatus, 1, 1) == "!")
            {
                retMessage = lockStatus;
                return retMessage;
            }

            string picsPath = AppDomain.CurrentDomain.BaseDirectory + "pics\\";
            // '^' and '`' are turned back into '&' and '<', reversing the transport encoding the
            // sender applies.
            partListDX = partListDX.Replace("^", "&").Replace("`", "<");
            POLCreditenials = POLCreditenials.Replace("^", "&").Replace("`", "<");
            Database db = null;

            try
            {
                //Check if path is relative, and convert to absolute path
                if (Strings.Left(DBLocation, 2) == "./")
                {
                    // A "./name" location is taken relative to the application base directory,
                    // with '/' turned into '\'. Example: "./data/co1" becomes base + "data\co1".
                    DBLocation = AppDomain.CurrentDomain.BaseDirectory + Strings.Mid(DBLocation, 3, Strings.Len(DBLocation)-2);
                    DBLocation = DBLocation.Replace("/", "\\");
                }
                // A bare name with no '\' becomes a path by turning every '.' into '\'; if it has
                // no dot at all, a leading '\' is added instead. Example: "data.co1" gives
                // "data\co1", and "co1" gives "\co1".
                if (!string.IsNullOrEmpty(DBLocation) & Strings.InStr(DBLocation, "\\", CompareMethod.Binary) == 0)
                {
                    if (Strings.InStr(DBLocation, ".", CompareMethod.Binary) == 0)
                        DBLocation = "\\" + DBLocation;
                    for (int i = 1, loopTo0 = Strings.Len(DBLocation); i <= loopTo0; i++)
                    {
                        if (Strings.Mid(DBLocation, i, 1) == ".")
                            StringType.MidStmtStr(ref DBLocation, i, 1, @"\");
                    }
                }
                // An empty location falls back to c:\pbsvb.
                if (string.IsNullOrEmpty(DBLocation))
                    DBLocation = @"c:\pbsvb";

                // The DX tokens are swapped for single characters so the text can be split with
                // Split(char); the output is rebuilt with the tokens themselves.
                string tableSep = Conversions.ToString(Strings.Chr(149));
                string fieldSep = Conversions.ToString(Strings.Chr(151));
                string rowSep = Conversions.ToString(Strings.Chr(155));

                partListDX = partListDX.Replace("~~", tableSep);
                partListDX = partListDX.Replace("~_", fieldSep);
                partListDX = partListDX.Replace("~|", rowSep);

                var partRows = partListDX.Split(Conversions.ToChar(rowSep));

                userName = "";
                passWord = "";
                // Credentials come as "user~|password". Fewer than two parts, or either value
                // empty, returns "!+Invalid User/Pwd" before the database is opened.
                var x = POLCreditenials.Replace("~|", rowSep);
                var credentials = x.Split(Conversions.ToChar(rowSep));

                if(credentials.Length>1)
                {
                    userName = credentials[0];
                    passWord = credentials[1];
                }
                if (userName == "" | passWord == "")
                {
                    retMessage = "!+Invalid User/Pwd";
                    return retMessage;
                }

                // Opened read-only (third argument true), since this path only reads.
                db = DBEngine.OpenDatabase(DBLocation + @"\PBS.Mdb", false, true, ";pwd="+dbPwd);
                // rs1, rs22 and rsquik hold the first rows of Info, PBSInfo and BusInfo and are
                // passed to the pricing helpers for every part.
                var rs1 = db.OpenRecordset("Select Name, PbsDate, PriceLvl, PrntRetail, BaseCost, QtyPrice, PriceLvl2 from Info");
                var rs22 = db.OpenRecordset("Select TaxRateG, Pos, RefPriceB, GSTIncPrice, CurrentCostAsBase, PriceBySupplier, PriceDecimal,CustomerPart from PBSInfo");
                var rsquik = db.OpenRecordset("Select UseLowestPriceAS,FixedPriceUsePriceLvl from BusInfo");

                // Table recordsets get indexes so Seek can be used. Product is sought on Part and
                // switched to Barcode when needed. ProdCsgn is sought on part plus warehouse,
                // ProdAlt on PartSupp with the code and "#AAPI", and CsgnArea on Area.
                rs = db.OpenRecordset("Product");
                rs2 = db.OpenRecordset("ProdCsgn");
                Recordset rs3 = db.OpenRecordset("ProdAlt");
                rs21 = db.OpenRecordset("CsgnArea");
                rs21.Index = "Area";
                rs.Index = "Part";
                rs2.Index = "Part";
                rs3.Index = "PartSupp";

                // Matches username and password exactly. The matched row also supplies the portal
                // options read below and is returned as JSON at the end.
                string mySQLStmt = "Select c.CustCode,p.OrderAccess,p.CheckAvailable,p.Warehouse,p.MaxOrderStock,p.LocalStock,p.AvailableIncludesBO";
                mySQLStmt += ",p.PriceListOnly,p.FlaggedNotes,p.ShowProductNotes,p.ViewSales,p.DisableAccess,p.DisablePeachService,p.Rebate,p.SuppressRefPrice ";
                mySQLStmt += "from customer as c inner join polusers as p ";
                mySQLStmt += "on c.custcode = p.custcode where p.username = '" + userName.Replace("'", "''") + "' and p.password = '" + passWord.Replace("'", "''") + "'";

                var rc = db.OpenRecordset(mySQLStmt);
                // With no matching row, custCode stays empty, which raises "+Customer not valid"
                // below.
                if (rc.RecordCount > 0)
                {
                    rc.MoveFirst();

                    // Disabled users raise exceptions whose text starts with '+', so the reply
                    // begins "!+" like the invalid-login reply.
                    if (Operators.ConditionalCompareObjectEqual(rc.Fields["DisableAccess"].Value, true, false))
                        throw new Exception("+Online Portal currently disabled for this user...");
                    if (Operators.ConditionalCompareObjectEqual(rc.Fields["DisablePeachService"].Value, true, false))
                        throw new Exception("+Peach Service currently disabled for this user...");
                    // The warehouse picks the consignment row used for local stock. The flags
                    // control price-list filtering and whether back orders reduce local
                    // availability.
                    custCode = xTrim(rc.Fields["CustCode"].Value);
                    wh = xTrim(rc.Fields["Warehouse"].Value);
                    priceListOnly = xTrue(rc.Fields["PriceListOnly"].Value);
                    flaggedNotes = xTrue(rc.Fields["FlaggedNotes"].Value);
                    showProductNotes = xTrue(rc.Fields["ShowProductNotes"].Value);
                    availableIncludesBO = xTrue(rc.Fields["AvailableIncludesBO"].Value);
                }

                if (custCode == "")
                    throw new Exception("+Customer not valid");

                object[] item;
                string part;
                // Header row: element 0 is the number of requested parts (the rows after row 0),
                // followed by the column names in the order items are filled. Example: a header
                // plus three part rows gives 3.
                item = new object[] { Conversions.ToDouble(partRows.Length - 1), "part", "supppart", "descr", "barcode", "instkqty", "available", "localinstkqty", "localavailable", "picturefile", "refprice", "price", "qtypricelevels", "areaqtyjson" };
                // outList starts as a copy of the input rows, so every row index has a slot; each
                // slot is overwritten in the loop.
                var outList = partListDX.Split(Conversions.ToChar(rowSep));
                outList[0] = string.Join("~_", item);
                part = "";
                aapiPart = "";
                barcode = "";
                suppPart = "";
                string useWhat = "None";

                var loopTo = partRows.Length - 1;
                for (int j = 1; j <= loopTo; j++)
                {
                    // The array is reused across rows, so it is cleared each time to keep values
                    // from the previous part out of this row.
                    for (int ctr = 0, loopTo1 = item.Length - 1; ctr <= loopTo1; ctr++)
                        item[ctr] = "";

                    // Values are taken from row j by column name.
                    part = PBS.getO(partRows, j, "part");
                    aapiPart = PBS.getO(partRows, j, "aapi");
                    barcode = PBS.getO(partRows, j, "barcode");
                    suppPart = PBS.getO(partRows, j, "supppart");

                    // The output row number is j + 1, so the first part row is numbered 2.
                    item[0] = (j + 1);
                    item[1] = part;
                    // Defaults for a part that is not found or is filtered out: description "Not
                    // found" and stock "X", with every other column empty.
                    item[3] = "Not found";
                    item[5] = "X";
                    // The index is reset to Part every time because an earlier row's barcode
                    // lookup may have left it on Barcode.
                    rs.Index = "Part";
                    rs.Seek("=", part);
                    if (!rs.NoMatch)
                        useWhat = "Part";
                    // Each fallback runs only while NoMatch is still set. The order is part, then
                    // the AAPI code through ProdAlt's SuppProd, then barcode (only if isBarcode
                    // accepts it), then supplier part when it differs from part. useWhat records
                    // which lookup succeeded.
                    if (rs.NoMatch)
                    {
                        if (Operators.CompareString(aapiPart, "", false) > 0)
                        {
                            rs3.Seek("=", aapiPart, "#AAPI");
                            if (!rs3.NoMatch)
                            {
                                rs.Index = "Part";
                                rs.Seek("=", xTrim(rs3.Fields["SuppProd"].Value));
                                if (!rs.NoMatch)
                                    useWhat = "AAPI";
                            }
                        }
                    }
                    if (rs.NoMatch)
                    {
                        if (isBarcode(barcode))
                        {
                            rs.Index = "Barcode";
                            rs.Seek("=", barcode);
                            if (!rs.NoMatch)
                                useWhat = "Barcode";
                        }
                    }
                    if (rs.NoMatch)
                    {
                        if (Operators.CompareString(suppPart, "", false) > 0 & Operators.CompareString(suppPart, part, false) != 0)
                        {
                            rs.Index = "Part";
                            rs.Seek("=", suppPart);
                            if (!rs.NoMatch)
                                useWhat = "SuppPart";
                        }
                    }
                    // With priceListOnly set, products not flagged on the price list are reported
                    // as not found.
                    if (!rs.NoMatch)
                    {
                        bool existsF = true;
                        if (priceListOnly & Operators.ConditionalCompareObjectEqual(rs.Fields["PriceList"].Value, false, false))
                            existsF = false;

                        if (existsF)
                        {
                            mySW2.Stop();
                            // Part, description and barcode come from the product found, so
                            // item[2] can differ from the requested part when a fallback matched.
                            item[2] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Part"].Value, "")));
                            item[3] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Descr"].Value, "")));
                            item[4] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Barcode"].Value, "")));

                            // Available = InStkQty − CustOrdQty − JCOrdQty. Example: 10 in stock,
                            // 3 on customer orders and 1 on job orders gives 6.
                            item[5] = formatN1(Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["InStkQty"].Value, ""))));
                            item[6] = formatN1(Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["InStkQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["CustOrdQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["JCOrdQty"].Value, ""))));

                            // With a warehouse, local figures come from that part's ProdCsgn row,
                            // and a missing row gives 0; without one, they repeat the product
                            // totals. Back orders are subtracted only from local availability:
                            // with 2 on back order, the example above gives 4 locally but stays 6
                            // overall.
                            if (Operators.CompareString(wh, "", false) > 0)
                            {
                                rs2.Seek("=", Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Part"].Value, "")), wh);

                                if (!rs2.NoMatch)
                                {
                                    item[7] = formatN1(Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs2.Fields["Instkqty"].Value, ""))));
                                    item[8] = formatN1(Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs2.Fields["Instkqty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs2.Fields["CustOrdQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs2.Fields["JCOrdQty"].Value, ""))));
                                    if (availableIncludesBO)
                                        item[8] = formatN1(Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs2.Fields["Instkqty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs2.Fields["CustOrdQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs2.Fields["JCOrdQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs2.Fields["BkOrdQty"].Value, ""))));
                                }
                                else
                                {
                                    item[7] = 0;
                                    item[8] = 0;
                                }
                            }
                            else
                            {
                                item[7] = formatN1(Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["InStkQty"].Value, ""))));
                                item[8] = formatN1(Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["InStkQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["CustOrdQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["JCOrdQty"].Value, ""))));
                                if (availableIncludesBO)
                                    item[8] = formatN1(Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["InStkQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["CustOrdQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["JCOrdQty"].Value, ""))) - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["BkOrdQty"].Value, ""))));
                            }

                            // A picture counts only if pics\<part>.jpg exists under the
                            // application folder. With picURL it becomes a full link; otherwise
                            // only the file name is returned.
                            if (File.Exists(picsPath + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Part"].Value, ""))) + ".jpg"))
                            {
                                if (Operators.CompareString(picURL, "", false) > 0)
                                    item[9] =picURL+ "/peachonline/pics/" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Part"].Value, ""))) + ".jpg";
                                else
                                {
                                    item[9] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Part"].Value, ""))) + ".jpg";
                                }

                            }
                            else
                            {
                                item[9] = "";
                            }

                            // Per-area quantities come back as JSON from createAreaQtyNonExclJSON,
                            // which receives the current product and consignment recordsets.
                            item[13] = createAreaQtyNonExclJSON(wh, ref rs, ref rs2, rs21);
                            // Shared pricing fields are cleared so nothing from the previous part
                            // carries into this one.
                            CustomerDisc = "";
                            CustomerPLvl = "";
                            QtyPriceLevels = "";

                            if (Operators.CompareString(custCode, "", false) > 0)
                            {
                                mySW3.Stop();
                                double rPrice;
                                Recordset rs4;

                                basePrice = 0d;
                                baseSpecialPrice = 0;
                                promoPriceUsed = false;
                                // The customer's pricing options are opened fresh for each part
                                // and closed at the end of this block.
                                Recordset rsCust = db.OpenRecordset("Select CustCode, PriceLvl, PriceAs, PriceAs2,PromoAS, Rebate, GSTExempt, NoPromo, PriceLastInvoiced,OverRideF8,Cycle,PrimarySupplierPriceF,EnforcePriceF from Customer where Custcode = '" + custCode.Replace("'", "''") + "'");
                                // Starting point: Price1 is both the reference and the selling
                                // price, and CalcPrice then applies the customer's price level.
                                CRefPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price1"].Value, "")));
                                rPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price1"].Value, "")));
                                CustomerDisc = "";
                                CustomerPLvl = "";
                                QtyPriceLevels = "";
                                ClearCustomerPLvl = false;
                                rPrice = CalcPrice(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceLvl"].Value, "")), rPrice, rs1, rs, rsCust, rs22, rsquik, qty, CFutureDate, CFutureDateF);
                                // With PriceLastInvoiced set, the latest IE stock transaction for
                                // this customer and part, due within three months before PbsDate,
                                // replaces both reference and selling price.
                                if (Operators.ConditionalCompareObjectEqual(rsCust.Fields["PriceLastInvoiced"].Value, true, false))
                                {
                                    rs4 = db.OpenRecordset("Select top 1 Part,RefPrice,Price from Stktrans where Reference ='" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["CustCode"].Value, ""))).Replace("'", "''") + "' and Part ='" + Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Part"].Value, "")).Replace("'", "''") + "'  and Trntype = 'IE' and DueDate>#" + Strings.Format(DateAndTime.DateAdd("m", -3d, Operators.ConcatenateObject(rs1.Fields["PbsDate"].Value, "")), "dd/MMM/yyyy") + "# Order By DueDate Desc ");
                                    if (rs4.RecordCount > 0)
                                    {
                                        CRefPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs4.Fields["RefPrice"].Value, "")));
                                        rPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs4.Fields["Price"].Value, "")));
                                    }
                                    rs4.Close();
                                }
                                CustSpecialPriceOverPQty = false;
                                // The option is read from UserList into the shared
                                // CustSpecialPriceOverPQty field before SpecPriceArray runs.
                                Recordset rsOption = db.OpenRecordset("Select top 1 [value] from userlist where field = 'option_CustSpecialPriceOverPQty'");
                                if (rsOption.RecordCount > 0)
                                    CustSpecialPriceOverPQty = PBS.fnTrue(Operators.ConcatenateObject(rsOption.Fields["Value"].Value, ""));
                                rsOption.Close();
                                // The group used to match special prices is the product's PriceLvl
                                // if Info.PriceLvl is set. Otherwise it is the preferred supplier
                                // if PBSInfo.PriceBySupplier is set, and GrpCode in all other
                                // cases.
                                if (Operators.ConditionalCompareObjectEqual(rs1.Fields["PriceLvl"].Value, true, false))
                                    priceGroup = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["PriceLvl"].Value, "")));
                                else if (Operators.ConditionalCompareObjectEqual(rs22.Fields["PriceBySupplier"].Value, true, false))
                                    priceGroup = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["PrefSupp"].Value, "")));
                                else
                                {
                                    priceGroup = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["GrpCode"].Value, "")));
                                }

                                // Special-price rows must match this customer, or the customers or
                                // promo code it prices as. They must also match this part, its
                                // price group, its brand, or a '*' group with its subgroup; the
                                // subgroup test is left out when the subgroup is empty or contains
                                // '|'. Rows are ordered by part, group, subgroup, brand and
                                // numeric QtyPrice.
                                SQLStmt = "SELECT CustCode,Group,SubGroup,Disc,GrpPrice,Part,Price,QtyPrice,RefPrice,StartDate,EndDate,PromoCode,Brand FROM CustPrce ";
                                SQLStmt = SQLStmt + "WHERE ((CustCode = '" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["Custcode"].Value, ""))).Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceAs"].Value, ""))), "", false) > 0)
                                    SQLStmt = SQLStmt + " or CustCode = '" + Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceAs"].Value, "")).Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceAs2"].Value, ""))), "", false) > 0)
                                    SQLStmt = SQLStmt + " or CustCode = '" + Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceAs2"].Value, "")).Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PromoAS"].Value, ""))), "", false) > 0)
                                    SQLStmt = SQLStmt + " or PromoCode = '" + Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PromoAS"].Value, "")).Replace("'", "''") + "'";
                                SQLStmt += ")";
                                SQLStmt = SQLStmt + " and (Part = '" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Part"].Value, ""))).Replace("'", "''") + "'";
                                if (Operators.CompareString(priceGroup, "", false) > 0)
                                    SQLStmt = SQLStmt + " or Group = '" + priceGroup.Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Brand"].Value, ""))), "", false) > 0)
                                    SQLStmt = SQLStmt + " or Brand = '" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Brand"].Value, ""))).Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["SubGroup"].Value, ""))), "", false) > 0 && Strings.InStr(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["SubGroup"].Value, ""))), "|", CompareMethod.Binary) == 0)
                                    SQLStmt = SQLStmt + " or (Group = '*' and subgroup='" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["SubGroup"].Value, ""))).Replace("'", "''") + "')";

                                SQLStmt += "))";
                                SQLStmt += " ORDER BY  Part, [Group] ASC, SubGroup,Brand, val(QtyPrice & '') ASC";
                                rs4 = db.OpenRecordset(SQLStmt);

                                mySW4.Stop();
                                recordCount = 0;
                                if (rs4.RecordCount > 0)
                                {
                                    // MoveLast then MoveFirst makes DAO count every row, so
                                    // RecordCount is the full total handed to GetRows.
                                    rs4.MoveLast(0);
                                    rs4.MoveFirst();
                                    recordCount = rs4.RecordCount;

                                    object vSpecialPrice = new object();

                                    if (recordCount > 0)
                                    {
                                        vSpecialPrice = rs4.GetRows(recordCount);

                                        // A special price of 0 means none applied; any other
                                        // result replaces the price.
                                        baseSpecialPrice = SpecPriceArray(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceLvl"].Value, "")), Conversions.ToString(rPrice), rs1, rs, rsCust, rs22, rsquik, vSpecialPrice, (int)Math.Round(qty), recordCount, CFutureDate, CFutureDateF);
                                        if (!(baseSpecialPrice == 0))
                                            rPrice = baseSpecialPrice;
                                    }
                                }
                                rs4.Close();
                                // Only the first letter of the customer's price level matters, in
                                // upper case.
                                string custPriceLvl = Strings.UCase(Strings.Mid(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceLvl"].Value, ""))), 1, 1));
                                double promoPrice = 0.0;

                                // Promos
                                if (Conversions.ToBoolean(Operators.AndObject(Operators.AndObject(Operators.CompareObjectEqual(rsCust.Fields["NoPromo"].Value, false, false), Information.IsDate(Operators.ConcatenateObject(rs.Fields["ProstDate"].Value, ""))), Information.IsDate(Operators.ConcatenateObject(rs.Fields["ProFinDate"].Value, "")))))
                                {
                                    // Promotions apply only when the customer allows them and both
                                    // product promo dates are valid dates. The price date is
                                    // PbsDate, and both ends of the range count.
                                    DateTime promoStartDate = Conversions.ToDate(rs.Fields["ProstDate"].Value);
                                    DateTime promoEndDate = Conversions.ToDate(rs.Fields["ProFinDate"].Value);
                                    DateTime pricingDate = Conversions.ToDate(Operators.ConcatenateObject(rs1.Fields["PbsDate"].Value, ""));

                                    if (Information.IsDate(CFutureDate))
                                        pricingDate = Conversions.ToDate(CFutureDate);
                                    if (DateTime.Compare(pricingDate, promoStartDate) >= 0 & DateTime.Compare(pricingDate, promoEndDate) <= 0)
                                    {
                                        // Levels G to K fall back to A. Levels A to F pick Promo1
                                        // to Promo6, and any other level, including none, keeps
                                        // Promo1. Example: level "H" becomes "A" and uses Promo1;
                                        // "C" uses Promo3.
                                        if (Operators.CompareString(custPriceLvl, "F", false) > 0 & Operators.CompareString(custPriceLvl, "L", false) < 0)
                                            custPriceLvl = "A";
                                        promoPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo1"].Value, "")));
                                        if (Operators.CompareString(custPriceLvl, "A", false) == 0)
                                            promoPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo1"].Value, "")));
                                        if (Operators.CompareString(custPriceLvl, "B", false) == 0)
                                            promoPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo2"].Value, "")));
                                        if (Operators.CompareString(custPriceLvl, "C", false) == 0)
                                            promoPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo3"].Value, "")));
                                        if (Operators.CompareString(custPriceLvl, "D", false) == 0)
                                            promoPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo4"].Value, "")));
                                        if (Operators.CompareString(custPriceLvl, "E", false) == 0)
                                            promoPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo5"].Value, "")));
                                        if (Operators.CompareString(custPriceLvl, "F", false) == 0)
                                            promoPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo6"].Value, "")));

                                        //Primary Supplier Price
                                        if (Conversions.ToBoolean(Operators.AndObject(Operators.AndObject(Operators.CompareObjectEqual(rsCust.Fields["PrimarySupplierPriceF"].Value, true, false), Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo6"].Value, ""))) > 0), Operators.CompareObjectEqual(rs.Fields["PriceFRetail"].Value, true, false))))
                                        {
                                            // For primary-supplier customers on retail-flagged
                                            // products with Promo6 set, Promo6 is used whatever
                                            // the level, and Price6 becomes the reference when it
                                            // is positive.
                                            promoPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Promo6"].Value, "")));
                                            if (Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price6"].Value, ""))) > 0)
                                                CRefPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price6"].Value, "")));
                                        }
                                    }

                                    // A promotion wins only if it is positive and below the price
                                    // so far. It also becomes basePrice and drops any customer
                                    // discount text. Example: price 12.00 with promo 10.50 gives
                                    // 10.50; a promo of 13.00 is ignored.
                                    if (promoPrice > 0 & promoPrice < rPrice)
                                    {
                                        promoPriceUsed = true;
                                        rPrice = promoPrice;
                                        basePrice = promoPrice;
                                        CustomerDisc = "";
                                    }
                                }
                                // This applies to primary-supplier customers when Price6 > 0 and
                                // the product is retail-flagged. Price6 becomes the reference when
                                // Info.PrntRetail is set. It becomes the selling price when no
                                // promo or special applied and the level is blank or A, or when
                                // EnforcePriceF is set and either no promo applied or Price6 is
                                // lower. Example: EnforcePriceF with promo 8.00 and Price6 9.00
                                // keeps 8.00; Price6 7.50 gives 7.50.
                                if (Conversions.ToBoolean(Operators.AndObject(Operators.AndObject(Operators.CompareObjectEqual(rsCust.Fields["PrimarySupplierPriceF"].Value, true, false), Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price6"].Value, ""))) > 0), Operators.CompareObjectEqual(rs.Fields["PriceFRetail"].Value, true, false))))
                                {
                                    if (Operators.ConditionalCompareObjectEqual(rs1.Fields["PrntRetail"].Value, true, false))
                                        CRefPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price6"].Value, "")));

                                    if (Conversions.ToBoolean(Operators.OrObject(!promoPriceUsed & baseSpecialPrice == 0 & (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceLvl"].Value, ""))), "", false) == 0 | Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["PriceLvl"].Value, ""))), "A", false) == 0), Operators.AndObject(Operators.CompareObjectEqual(rsCust.Fields["EnforcePriceF"].Value, true, false), !promoPriceUsed | Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price6"].Value, ""))) < rPrice))))
                                    {
                                        CRefPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price6"].Value, "")));
                                        rPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Price6"].Value, "")));
                                        basePrice = rPrice;
                                        CustomerDisc = "";
                                        CustomerPLvl = "";
                                    }
                                }

                                // Customer Rebate

                                if (retainAdjustPrice & (Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["Rebate"].Value, ""))) != 0 & Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["PriceLvl"].Value, ""))), "N", false) != 0))
                                {
                                    rPrice = rPrice * (100d - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["Rebate"].Value, "")))) / 100d;
                                    rPrice = Rounding(rPrice, 0.01);
                                    basePrice = basePrice * (100d - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["Rebate"].Value, "")))) / 100d;
                                    basePrice = Rounding(basePrice, 0.01);
                                    CRefPrice = CRefPrice * (100d - Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["Rebate"].Value, "")))) / 100d;
                                    CRefPrice = Rounding(CRefPrice, 0.01);
                                }

                                // Product Markup

                                if (Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Markup"].Value, ""))) != 0 & (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["PriceLvl"].Value, ""))), "N", false) == 0 | Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["PriceLvl"].Value, ""))), "Y", false) == 0))
                                {
                                    // Markup applies only to products whose PriceLvl is N or Y,
                                    // and only when a POLData folder exists under the database
                                    // folder. It multiplies by (100 + Markup) / 100 and rounds to
                                    // 0.01. Example: 20.00 with 15 gives 23.00.
                                    DirectoryInfo Dir = new DirectoryInfo(DBLocation + "\\POLData");
                                    if (Dir.Exists)
                                    {
                                        rPrice = rPrice * (100d + Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Markup"].Value, "")))) / 100d;
                                        rPrice = Rounding(rPrice, 0.01);
                                        basePrice = basePrice * (100d + Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Markup"].Value, "")))) / 100d;
                                        basePrice = Rounding(basePrice, 0.01);
                                    }
                                }

                                // Future dated pricing

                                if (Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Future1"].Value, ""))) > 0 | Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Future2"].Value, ""))) > 0)
                                {
                                    // Future prices replace the price, including any markup, for
                                    // customers on Cycle 1 or 2 when the matching Future field is
                                    // positive. Again this needs the POLData folder.
                                    DirectoryInfo Dir = new DirectoryInfo(DBLocation + "\\POLData");
                                    if (Dir.Exists)
                                    {
                                        if (Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["Cycle"].Value, ""))) == 1d & Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Future1"].Value, ""))) > 0)
                                            rPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Future1"].Value, "")));
                                        if (Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rsCust.Fields["Cycle"].Value, ""))) == 2d & Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Future2"].Value, ""))) > 0)
                                            rPrice = Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["Future2"].Value, "")));
                                    }
                                }

                                // If ref price is lower then set it to the current selling price
                                if (CRefPrice < rPrice)
                                    CRefPrice = rPrice;
                                // By this point the reference price has been raised to at least
                                // the selling price. item[12] carries whatever quantity-break text
                                // the pricing calls left in QtyPriceLevels after it was cleared
                                // for this part.
                                item[10] = CRefPrice;
                                item[11] = rPrice;
                                item[12] = QtyPriceLevels;

                                // GST INCLUSIVE
                                if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(rs22.Fields["GSTIncPrice"].Value, true, false)))
                                {
                                    // When stored prices include GST, both prices are converted to
                                    // ex-GST by dividing by (100 + rate) / 100 and rounding to
                                    // 0.01; tax code F uses a rate of 0. Example: 115.00 at 15
                                    // gives 100.00.
                                    float myGST = (float)Conversion.Val(Conversions.ToString(Operators.ConcatenateObject(rs22.Fields["TaxRateG"].Value, "")));
                                    if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["TaxCode"].Value, ""))), "F", false) == 0)
                                        myGST = 0f;
                                    CRefPrice = CRefPrice / (100f + myGST) * 100d;
                                    rPrice = rPrice / (100f + myGST) * 100d;
                                    item[10] = Rounding(CRefPrice, 0.01);
                                    item[11] = Rounding(rPrice, 0.01);
                                }

                                // rsCust is closed here on the normal path, once per part.
                                rsCust.Close();
                            }
                        }
                    }
                    // Found or not, the row is written back in its own position, with fields
                    // joined by "~_".
                    outList[j] = string.Join("~_", item);

                }
                // The reply is the rows joined by "~|", then "~~", then the portal user's record
                // from rc as JSON.
                jsonData = createJSONFromRecordSet(ref rc, true);
                stockList = string.Join("~|", outList);
                retMessage = stockList + "~~" + jsonData;

                rs1.Close();
                rs22.Close();
                rsquik.Close();

                rs2.Close();
                rs.Close();
                rs3.Close();
                rc.Close();
                rs21.Close();
                db.Close();
                mySW.Stop();

                return retMessage;
            }
            catch (Exception ex)
            {

                // The failing request text is logged with the message, and the database is closed
                // if it was opened. The caller receives "!" plus the message, which starts "!+"
                // for login and access failures.
                PBS.LogError(this.GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message + " " + partListDX);
                if (db != null)
                    db.Close();

                retMessage = "!" + ex.Message;
                return retMessage;
            }
        }

    }
}
