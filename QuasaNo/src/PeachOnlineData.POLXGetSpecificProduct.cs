/*
 * Looks up one product for a customer who logs in with a username and password, reading an Access
 * database through DAO, and returns it as delimited text with stock, picture, notes and a
 * customer-specific price. The method checks a lock status, decodes the escaped search and
 * credential strings, resolves the database folder, then matches the user against the customer and
 * polusers tables. It tries the part number, an #AAPI alternate, a barcode and a supplier part, in
 * that order, and the first match wins. It prices that product through CalcPrice, special price
 * rows, promotions, Price6, markup, future prices and tax removal, and each stage can override the
 * one before. The reply is a header row plus at most one data row, with fields joined by "~_" and
 * rows by "~|", and any failure returns a string starting with "!" instead. It clears and then
 * reads class-level pricing members such as CRefPrice, basePrice and QtyPriceLevels, so their
 * values stay on the instance between calls.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo {
    public partial class PeachOnlineData {

        // added DX for encoded credentials
        internal string POLXGetSpecificProductDX(string DBLocation, string POLCreditenials, string srchPartDX, string picURL) {

            // A lock status whose first character is "!" is returned unchanged, so the caller sees
            // the same "!"-prefixed error form that the catch block below produces, and the
            // database is never opened.
            string POLLockStatus = getLockStatus(DBLocation, "READ", "");
            if (Strings.Mid(POLLockStatus, 1, 1) == "!")
                return POLLockStatus;

            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            System.Diagnostics.Stopwatch stopWatch1 = new System.Diagnostics.Stopwatch();
            System.Diagnostics.Stopwatch stopWatch2 = new System.Diagnostics.Stopwatch();
            System.Diagnostics.Stopwatch stopWatch3 = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            stopWatch1.Start();
            stopWatch2.Start();
            stopWatch3.Start();

            // The quantity stays 1 and is passed to CalcPrice and SpecPriceArray, so the price
            // returned is the price for a single unit.
            float qty = 1;
            // priceDate stays empty, so the promotion check below fails its IsDate test and
            // compares the promotion window with the PbsDate from Info.
            string priceDate = "";

            string result = "";
            string priceGroup = "";
            bool customerEnforcePriceF = false;
            bool customerPriceLvlF = false;

            string customerCode = "";
            string whseCode = "";

            double specialPrice = 0;
            bool promoPriceUsed = false;

            bool availableBO = false;
            bool priceListOnlyF = false;
            bool flaggedNotesF = false;
            bool showProductNotesF = false;

            // Pictures are looked up on disk in a pics folder under the application base
            // directory, named after the trimmed part number with a ".jpg" extension.
            string picsPath = AppDomain.CurrentDomain.BaseDirectory + @"pics\";
            string CustDBaseF = "";
            string fields;

            // The caller sends "&" as "^" and "<" as "`". Both inputs are turned back to the real
            // characters before any splitting or lookup.
            srchPartDX = srchPartDX.Replace("^", "&").Replace("`", "<");
            POLCreditenials = POLCreditenials.Replace("^", "&").Replace("`", "<");
            // db starts as null so the catch block can tell whether the database was opened before
            // closing it.
            Microsoft.Office.Interop.Access.Dao.Database db = null;
            try {


                // service from peachdata UI
                if (Strings.Left(DBLocation, 2) == "./") {
                    // A leading "./" makes the path relative to the application base directory.
                    // For example, "./data/shop" becomes BaseDirectory + "data\shop" after the
                    // slash swap on the next line.
                    DBLocation = AppDomain.CurrentDomain.BaseDirectory + DBLocation.Substring(2, DBLocation.Length - 2);
                    DBLocation = DBLocation.Replace("/", @"\");
                }
                // A location with no backslash is treated as dotted. If it also has no dot, a
                // leading "\" is added, so "shop" becomes "\shop". Otherwise every "." becomes
                // "\", so "srv.share" becomes "srv\share". MidStmtStr swaps one character in place
                // at the 1-based position x, so the length never changes while the loop runs.
                if (DBLocation != "" && Strings.InStr(DBLocation, @"\", CompareMethod.Binary) == 0) {
                    if (Strings.InStr(DBLocation, ".", CompareMethod.Binary) == 0)
                        DBLocation = @"\" + DBLocation;
                    for (int x = 1; x <= Strings.Len(DBLocation); x++) {
                        if (Strings.Mid(DBLocation, x, 1) == ".")
                            StringType.MidStmtStr(ref DBLocation, x, 1, @"\");
                    }
                }
                // An empty location falls back to a fixed default folder. PBS.Mdb is then opened
                // inside whichever folder results.
                if (DBLocation == "")
                    DBLocation = @"c:\pbsvb";

                // These three single characters, built from Chr codes, become internal separators.
                // The search and credential strings are rewritten to use them so that each split
                // below works on a single character.
                string tableSep = Microsoft.VisualBasic.Strings.Chr(149).ToString();
                string fieldSep = Microsoft.VisualBasic.Strings.Chr(151).ToString();
                string rowSep = Microsoft.VisualBasic.Strings.Chr(155).ToString();

                // The two-character escapes "~~", "~_" and "~|" in the search text are mapped to
                // the table, field and row separators. Only the row separator is used for
                // splitting here.
                srchPartDX = srchPartDX.Replace("~~", tableSep);
                srchPartDX = srchPartDX.Replace("~_", fieldSep);
                srchPartDX = srchPartDX.Replace("~|", rowSep);

                // Each row-separated piece is one search parameter. PBS.getO later picks values
                // out of this array by a key such as "part" or "barcode".
                string[] srchPartPara = srchPartDX.Split(rowSep.ToCharArray());
                double customerPrice = 0;
                string cust_UserName = "";
                string cust_Password = "";
                // Credentials use the same "~|" row escape: the first entry is the username and
                // the second the password. With fewer than two entries both stay empty and the
                // reply becomes "!+Invalid User/Pwd".
                fields = POLCreditenials.Replace("~|", rowSep);
                string[] credentials = fields.Split(rowSep.ToCharArray());

                if (credentials.Length > 1) {
                    cust_UserName = credentials[0];
                    cust_Password = credentials[1];
                }
                // This invalid-login result is not returned early. It reaches the final return
                // with the database never opened.
                if (cust_UserName == "" | cust_Password == "") {
                    result = "!+Invalid User/Pwd";
                }
                else {

                    // In DAO's OpenDatabase the arguments after the path are Options = false (not
                    // exclusive) and ReadOnly = true, so this method only reads. The password in
                    // the connect string comes from the class member dbPwd.
                    db = DBEngine.OpenDatabase(DBLocation + @"\PBS.Mdb", false, true, ";pwd=" + dbPwd + "");
                    // Info, PBSInfo and BusInfo supply company-wide pricing settings. The code
                    // only reads their current (first) row, and they are passed as recordsets into
                    // CalcPrice and SpecPriceArray.
                    Recordset pbs_info = db.OpenRecordset("Select Name, PbsDate, PriceLvl, PrntRetail, BaseCost, QtyPrice, PriceLvl2 from Info");
                    Recordset pbsiInfo = db.OpenRecordset("Select TaxRateG, Pos, RefPriceB, GSTIncPrice, CurrentCostAsBase, PriceBySupplier, PriceDecimal,CustomerPart from PBSInfo");
                    Recordset businfo = db.OpenRecordset("Select UseLowestPriceAS,FixedPriceUsePriceLvl from BusInfo");
                    // Product, ProdCsgn, ProdAlt and CsgnArea are opened by table name and given
                    // an index, which DAO's Seek needs. ProdCsgn and ProdAlt are later sought with
                    // two key values, so their indexes are composite.
                    Recordset oProd = db.OpenRecordset("Product");
                    oProd.Index = "Part";
                    Recordset oProdCsgn = db.OpenRecordset("ProdCsgn");
                    oProdCsgn.Index = "Part";
                    Recordset oProdAlt = db.OpenRecordset("ProdAlt");
                    oProdAlt.Index = "PartSupp";
                    Recordset oProdArea = db.OpenRecordset("CsgnArea");
                    oProdArea.Index = "Area";
                    // The login query joins the customer to its polusers row on CustCode and
                    // filters by username and password, with any single quote doubled so it stays
                    // inside the SQL literal.
                    string strSelect = "Select c.CustCode,p.OrderAccess,p.CheckAvailable,p.Warehouse,p.MaxOrderStock,p.LocalStock,p.AvailableIncludesBO";
                    strSelect = strSelect + ",p.PriceListOnly,p.FlaggedNotes,p.ShowProductNotes,p.ViewSales,p.DisableAccess,p.DisablePeachService,p.Rebate,p.SuppressRefPrice ";
                    strSelect = strSelect + "from customer as c inner join polusers as p ";
                    strSelect = strSelect + "on c.custcode = p.custcode where p.username = '" + cust_UserName.Replace("'", "''") + "' and p.password = '" + cust_Password.Replace("'", "''") + "'";
                    Recordset custInfo = db.OpenRecordset(strSelect);
                    // Only the first matching user row is read. Its flags decide warehouse stock,
                    // price-list filtering and which notes are shown for the rest of the call.
                    if (custInfo.RecordCount > 0) {
                        custInfo.MoveFirst();
                        // The "+"-prefixed messages thrown here reach the catch block, which
                        // returns them as "!+...", the same form as the invalid-login reply.
                        if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(custInfo.Fields["DisableAccess"].Value, true, false)))
                            throw new Exception("+Online Portal currently disabled for this user...");
                        if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(custInfo.Fields["DisablePeachService"].Value, true, false)))
                            throw new Exception("+Peach Service currently disabled for this user...");
                        customerCode = xTrim(custInfo.Fields["CustCode"].Value);
                        whseCode = xTrim(custInfo.Fields["Warehouse"].Value);
                        priceListOnlyF = xTrue(custInfo.Fields["PriceListOnly"].Value);
                        flaggedNotesF = xTrue(custInfo.Fields["FlaggedNotes"].Value);
                        showProductNotesF = xTrue(custInfo.Fields["ShowProductNotes"].Value);
                        availableBO = xTrue(custInfo.Fields["AvailableIncludesBO"].Value);
                    }

                    // No matching user row, or a row with a blank CustCode, stops the call here.
                    // Everything below can therefore assume a non-empty customerCode.
                    if (customerCode == "")
                        throw new Exception("+Customer not valid");

                    // outList holds the reply rows. Element 0 is a header row made of the number 1
                    // followed by the 17 column names, in the same slot order that fieldValue is
                    // filled in below.
                    object[] outList = new object[1];
                    object[] fieldValue;
                    // Slot order for the data row: 1 part, 2 refpart, 3 descr, 4 barcode, 5
                    // instkqty, 6 available, 7 localinstkqty, 8 localavailable, 9 picturefile, 10
                    // refprice, 11 price, 12 qtypricelevels, 13 areaqtyjson, 14 useroptions, 15
                    // flaggednotes, 16 companyname, 17 matchby.
                    fieldValue = new object[18] { 1, "part", "refpart", "descr", "barcode", "instkqty", "available", "localinstkqty", "localavailable"
                                , "picturefile","refprice","price","qtypricelevels","areaqtyjson","useroptions","flaggednotes","companyname","matchby" };
                    outList[0] = string.Join("~_", fieldValue);

                    string search_Part = "";
                    string search_barCode = "";
                    string search_suppPart = "";
                    string search_AAPIPart = "";
                    string prodSearch = "None";
                    // The same array is reused for the data row. Every slot is cleared first, so
                    // any column not set later comes out empty.
                    for (int i = 0; i <= fieldValue.Length - 1; i++)
                        fieldValue[i] = "";
                    // The whole user row from custInfo is serialised as JSON into the useroptions
                    // column. The company name comes from Info.Name.
                    fields = createJSONFromRecordSet(ref custInfo, true);
                    fieldValue[14] = fields;
                    fieldValue[16] = xTrim(pbs_info.Fields["Name"].Value);


                    // An absent key presumably yields an empty string. The steps below treat an
                    // empty value as "not supplied".
                    search_AAPIPart = PBS.getO(srchPartPara, 1, "aapi");
                    search_barCode = PBS.getO(srchPartPara, 1, "barcode");
                    search_suppPart = PBS.getO(srchPartPara, 1, "supppart");
                    search_Part = PBS.getO(srchPartPara, 1, "part");
                    
                    // The search tries four ways in turn, and each later step runs only while
                    // oProd.NoMatch is still true. When one matches, oProd stays positioned on
                    // that record and prodSearch records how it was found.
                    oProd.Index = "Part";
                    oProd.Seek("=", search_Part, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                    if (!oProd.NoMatch)
                        prodSearch = "Part";
                    if (oProd.NoMatch) {
                        // CompareString(..., "", false) > 0 means "not empty". The alternate table
                        // is sought on the composite key (value, "#AAPI"), and its SuppProd field
                        // gives the real part number, which is then sought in Product.
                        if (Operators.CompareString(search_AAPIPart, "", false) > 0) {
                            oProdAlt.Seek("=", search_AAPIPart, "#AAPI", Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                            if (!oProdAlt.NoMatch) {
                                oProd.Index = "Part";
                                oProd.Seek("=", xTrim(oProdAlt.Fields["SuppProd"].Value), Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                                if (!oProd.NoMatch)
                                    prodSearch = "AAPI";
                            }
                        }
                    }
                    // The Barcode index is used only when isBarcode accepts the text. The last
                    // step switches back to the Part index before seeking.
                    if (oProd.NoMatch) {
                        if (isBarcode(search_barCode)) {
                            oProd.Index = "Barcode";
                            oProd.Seek("=", search_barCode, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                            if (!oProd.NoMatch)
                                prodSearch = "Barcode";
                        }
                    }
                    if (oProd.NoMatch) {
                        // A supplier part equal to the part number is skipped, because that exact
                        // lookup already failed in the first step.
                        if (Operators.CompareString(search_suppPart, "", false) > 0 & !(Operators.CompareString(search_suppPart, search_Part, false) == 0)) {
                            oProd.Index = "Part";
                            oProd.Seek("=", search_suppPart, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                            if (!oProd.NoMatch)
                                prodSearch = "SuppPart";
                        }
                    }
                    // With no match, outList keeps only its header row, so the reply is just that
                    // header.
                    if (!oProd.NoMatch) {
                        bool displayProduct = true;
                        // For users limited to the price list, a product whose PriceList field is
                        // false is hidden. The reply is then the header row alone, as if nothing
                        // were found.
                        if (Conversions.ToBoolean(Operators.AndObject(RuntimeHelpers.GetObjectValue(priceListOnlyF), Operators.CompareObjectEqual(RuntimeHelpers.GetObjectValue(oProd.Fields["PriceList"].Value), false, false))))
                            displayProduct = false;
                        if (displayProduct)
                        {
                            // CopyArray grows outList to two slots and keeps the header in slot 0.
                            // Slot 1 is filled once the data row is complete.
                            outList = (object[])Utils.CopyArray(outList, new object[2]);
                            stopWatch1.Stop();
                            fieldValue[0] = 1; //anyProdFound
                            // Concatenating each field with "" turns a database null into an empty
                            // string before it is trimmed.
                            fieldValue[1] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["Part"].Value), "")));
                            fieldValue[2] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["OEM"].Value), "")));
                            fieldValue[3] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["Descr"].Value), "")));
                            fieldValue[4] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["Barcode"].Value), "")));
                            fieldValue[17] = prodSearch; // searched for
                            fieldValue[5] = formatN1(Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["InStkQty"].Value), "")));
                            // Available = InStkQty - CustOrdQty - JCOrdQty, with Val treating
                            // empty fields as 0. For example, 10 - 3 - 2 gives 5. Back orders are
                            // never subtracted from this overall figure.
                            fieldValue[6] = formatN1(Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["InStkQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["CustOrdQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["JCOrdQty"].Value), "")));
                            // With a warehouse code, the local columns come from that warehouse's
                            // ProdCsgn row, sought on the pair (part, warehouse). A missing row
                            // gives 0 for both local columns.
                            if (Operators.CompareString(whseCode, "", false) > 0) {
                                oProdCsgn.Seek("=", Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["Part"].Value), ""), whseCode, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                                if (!oProdCsgn.NoMatch) {
                                    fieldValue[7] = formatN1(Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProdCsgn.Fields["Instkqty"].Value), "")));
                                    fieldValue[8] = formatN1(Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProdCsgn.Fields["Instkqty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProdCsgn.Fields["CustOrdQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProdCsgn.Fields["JCOrdQty"].Value), "")));
                                    // When the user's available figure includes back orders,
                                    // BkOrdQty is also subtracted. For example, 10 - 3 - 2 - 1
                                    // gives 4.
                                    if (availableBO)
                                        fieldValue[8] = formatN1(Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProdCsgn.Fields["Instkqty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProdCsgn.Fields["CustOrdQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProdCsgn.Fields["JCOrdQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProdCsgn.Fields["BkOrdQty"].Value), "")));
                                }
                                else {
                                    fieldValue[7] = 0;
                                    fieldValue[8] = 0;
                                }
                            }
                            else {
                                // Without a warehouse, the local columns repeat the overall
                                // product figures. Back orders are subtracted only for the local
                                // available column.
                                fieldValue[7] = formatN1(Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["InStkQty"].Value), "")));
                                fieldValue[8] = formatN1(Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["InStkQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["CustOrdQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["JCOrdQty"].Value), "")));
                                if (availableBO)
                                    fieldValue[8] = formatN1(Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["InStkQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["CustOrdQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["JCOrdQty"].Value), "")) - Conversion.Val(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["BkOrdQty"].Value), "")));
                            }
                            // if there is a picture associated with the item
                            if (File.Exists(picsPath + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["Part"].Value), ""))) + ".jpg"))
                            {
                                // With a picURL the column holds a full link under
                                // /peachonline/pics/. Otherwise it holds only the file name, and
                                // it is empty when no picture file exists.
                                if (Operators.CompareString(picURL, "", false) > 0)
                                    fieldValue[9] = picURL + "/peachonline/pics/" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["Part"].Value), ""))) + ".jpg";
                                else
                                    fieldValue[9] = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(RuntimeHelpers.GetObjectValue(oProd.Fields["Part"].Value), ""))) + ".jpg";
                            }
                            else
                            {
                                fieldValue[9] = "";
                            }

                            // The per-area quantity JSON comes from createAreaQtyNonExclJSON,
                            // which receives the warehouse code and the product, consignment and
                            // area recordsets.
                            fieldValue[13] = createAreaQtyNonExclJSON(whseCode, ref oProd, ref oProdCsgn, oProdArea);
                            fieldValue[15] = "";
                            // Flagged notes take priority over plain product notes. Only the text
                            // between the first two asterisks is kept: "abc*Urgent*xyz" gives
                            // "Urgent", and notes with fewer than two asterisks give "".
                            if (flaggedNotesF)
                            {
                                string strnotes = xTrim(oProd.Fields["Notes"].Value);
                                int index = strnotes.IndexOf("*");
                                if (index >= 0)
                                    {
                                    // Get everything after it.
                                    string substr = strnotes.Substring(index + 1);
                                    int Newindex = substr.IndexOf("*");
                                    string result1;
                                    if (Newindex >= 0)
                                    {
                                         result1 = substr.Substring(0, Newindex);
                                        strnotes = result1;

                                    }
                                    else
                                    {
                                        strnotes="";
                                    }

                                }
                                else
                                {

                                    strnotes = "";

                                }
                                fieldValue[15] = strnotes;
                            }

                            else if (showProductNotesF)
                                fieldValue[15] = xTrim(oProd.Fields["Notes"].Value);

                            // These are class members, not locals. They are cleared so that values
                            // left by an earlier product or call do not leak into this price.
                            // QtyPriceLevels is output as-is below and is only reassigned by the
                            // pricing helpers called here.
                            CustomerDisc = "";
                            CustomerPLvl = "";
                            QtyPriceLevels = "";
                            // customer exists...

                            if (Operators.CompareString(customerCode, "", false) > 0)
                            {
                                // customerCode is never empty at this point because of the earlier
                                // throw, so this pricing block always runs for a displayed
                                // product.
                                stopWatch2.Stop();

                                Recordset oCustomer;
                                customerPrice = 0;
                                basePrice = 0;
                                // The customer's pricing settings are read fresh by CustCode.
                                // Fields from this row steer every pricing stage that follows.
                                oCustomer = db.OpenRecordset("Select CustCode, PriceLvl, PriceAs, PriceAs2,PromoAS, Rebate, GSTExempt, NoPromo, "
                                                + "PriceLastInvoiced,OverRideF8,Cycle,PrimarySupplierPriceF,EnforcePriceF from Customer where Custcode = '" + customerCode.Replace("'", "''") + "'", Missing.Value);
                                // Both the reference price and the customer price start at the
                                // product's Price1. CalcPrice then works out the customer price
                                // from the customer's PriceLvl and the company settings.
                                CRefPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price1"].Value, ""));
                                customerPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price1"].Value, ""));
                                CustomerDisc = "";
                                CustomerPLvl = "";
                                QtyPriceLevels = "";
                                ClearCustomerPLvl = false;

                                customerPrice = CalcPrice(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceLvl"].Value, "")), customerPrice, pbs_info, oProd, oCustomer, pbsiInfo, businfo, qty, priceDate, customerPriceLvlF);

                                // With PriceLastInvoiced set, the newest 'IE' Stktrans row for
                                // this customer and part dated within three months before the Info
                                // PbsDate replaces both prices. If no such row exists, the
                                // CalcPrice result stands.
                                if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(oCustomer.Fields["PriceLastInvoiced"].Value, true, false)))
                                {
                                    Recordset oLastInvoicedPrice = db.OpenRecordset("Select top 1 Part,RefPrice,Price from Stktrans where Reference ='" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["CustCode"].Value, ""))).Replace("'", "''") + "' and Part ='" + Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["Part"].Value, "")).Replace("'", "''") + "'  and Trntype = 'IE' and DueDate>#" + Strings.Format(DateAndTime.DateAdd("m", -3, Operators.ConcatenateObject(pbs_info.Fields["PbsDate"].Value, "")), "dd/MMM/yyyy") + "# Order By DueDate Desc ");
                                    if (oLastInvoicedPrice.RecordCount > 0)
                                    {
                                        CRefPrice = Conversion.Val(Operators.ConcatenateObject(oLastInvoicedPrice.Fields["RefPrice"].Value, ""));
                                        customerPrice = Conversion.Val(Operators.ConcatenateObject(oLastInvoicedPrice.Fields["Price"].Value, ""));
                                    }
                                    oLastInvoicedPrice.Close();
                                }

                                // The option starts false and is set only when a userlist row
                                // named option_CustSpecialPriceOverPQty exists. The flag itself is
                                // a class member.
                                CustSpecialPriceOverPQty = false;
                                Recordset oCustomerSpecialPriceOverPQty = db.OpenRecordset("Select top 1 [value] from userlist where field = 'option_CustSpecialPriceOverPQty'");
                                if (oCustomerSpecialPriceOverPQty.RecordCount > 0)
                                    CustSpecialPriceOverPQty = PBS.fnTrue(Operators.ConcatenateObject(oCustomerSpecialPriceOverPQty.Fields["Value"].Value, ""));

                                oCustomerSpecialPriceOverPQty.Close();

                                // The price group used to match special prices is the product
                                // PriceLvl when Info.PriceLvl is set, otherwise the preferred
                                // supplier when pricing by supplier, otherwise GrpCode.
                                if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(pbs_info.Fields["PriceLvl"].Value, true, false)))
                                    priceGroup = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["PriceLvl"].Value, "")));
                                else if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(pbsiInfo.Fields["PriceBySupplier"].Value, true, false)))
                                    priceGroup = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["PrefSupp"].Value, "")));
                                else
                                {
                                    priceGroup = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["GrpCode"].Value, "")));
                                }

                                // Special price rows match when the customer side fits (own code,
                                // PriceAs, PriceAs2 or PromoAS promo code) and the product side
                                // fits (exact part, price group, brand, or a '*' group with this
                                // subgroup).
                                string strfiltersql = "SELECT CustCode,Group,SubGroup,Disc,GrpPrice,Part,Price,QtyPrice,RefPrice,StartDate,EndDate,PromoCode,Brand FROM CustPrce ";
                                strfiltersql = strfiltersql + "WHERE ((CustCode = '" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["Custcode"].Value, ""))).Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceAs"].Value, ""))), "", false) > 0)
                                    strfiltersql = strfiltersql + " or CustCode = '" + Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceAs"].Value, "")).Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceAs2"].Value, ""))), "", false) > 0)
                                    strfiltersql = strfiltersql + " or CustCode = '" + Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceAs2"].Value, "")).Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PromoAS"].Value, ""))), "", false) > 0)
                                    strfiltersql = strfiltersql + " or PromoCode = '" + Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PromoAS"].Value, "")).Replace("'", "''") + "'";
                                strfiltersql = strfiltersql + ")";
                                strfiltersql = strfiltersql + " and (Part = '" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["Part"].Value, ""))).Replace("'", "''") + "'";
                                if (Operators.CompareString(priceGroup, "", false) > 0)
                                    strfiltersql = strfiltersql + " or Group = '" + priceGroup.Replace("'", "''") + "'";
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["Brand"].Value, ""))), "", false) > 0)
                                    strfiltersql = strfiltersql + " or Brand = '" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["Brand"].Value, ""))).Replace("'", "''") + "'";
                                // The subgroup clause is added only for a non-empty subgroup
                                // without a "|" character.
                                if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["SubGroup"].Value, ""))), "", false) > 0 & Strings.InStr(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["SubGroup"].Value, ""))), "|", CompareMethod.Binary) == 0)
                                    strfiltersql = strfiltersql + " or (Group = '*' and subgroup='" + Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["SubGroup"].Value, ""))).Replace("'", "''") + "')";
                                strfiltersql = strfiltersql + "))";
                                // Rows are handed on in a fixed order, with QtyPrice sorted
                                // numerically. Concatenating with '' before val keeps null
                                // QtyPrice values from breaking the sort.
                                strfiltersql = strfiltersql + " ORDER BY  Part, [Group] ASC, SubGroup,Brand, val(QtyPrice & '') ASC";
                                Recordset oCustomerSpecialPrice = db.OpenRecordset(strfiltersql);


                                stopWatch3.Stop();

                                int qtyRowCount = 0;
                                if (oCustomerSpecialPrice.RecordCount > 0)
                                {
                                    // A DAO dynaset's RecordCount only counts rows already
                                    // visited. MoveLast fills in the true count, and MoveFirst
                                    // rewinds before GetRows.
                                    oCustomerSpecialPrice.MoveLast(0);
                                    oCustomerSpecialPrice.MoveFirst();
                                    qtyRowCount = oCustomerSpecialPrice.RecordCount;
                                    object specialPriceRows = new object();
                                    if (qtyRowCount > 0)
                                    {
                                        // GetRows returns the matched rows as an array, which
                                        // SpecPriceArray turns into one price. A zero result keeps
                                        // the current price, and specialPrice staying 0 is checked
                                        // again in the Price6 stage.
                                        specialPriceRows = oCustomerSpecialPrice.GetRows(qtyRowCount);
                                        specialPrice = SpecPriceArray(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceLvl"].Value, "")), Conversions.ToString(customerPrice), pbs_info, oProd, oCustomer, pbsiInfo, businfo, RuntimeHelpers.GetObjectValue(specialPriceRows), (int)Math.Round(qty), qtyRowCount, priceDate, customerPriceLvlF);
                                        if (specialPrice != 0)
                                            customerPrice = specialPrice;
                                    }
                                }
                                oCustomerSpecialPrice.Close();
                                // The upper-cased first letter of the customer's price level picks
                                // which promotion column applies.
                                string customerPriceLeft = Strings.UCase(Strings.Mid(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceLvl"].Value, ""))), 1, 1));
                                double tempPromoPrice = 0;
                                // A promotion is considered only if the customer allows promotions
                                // and both promotion dates parse. The check date is PbsDate unless
                                // priceDate holds a valid date, and both window ends count as
                                // inside.
                                if (Conversions.ToBoolean(Operators.AndObject(Operators.AndObject(Operators.CompareObjectEqual(oCustomer.Fields["NoPromo"].Value, false, false), Information.IsDate(Operators.ConcatenateObject(oProd.Fields["ProstDate"].Value, ""))), Information.IsDate(Operators.ConcatenateObject(oProd.Fields["ProFinDate"].Value, "")))))
                                {
                                    DateTime promoStartDate = Conversions.ToDate(oProd.Fields["ProstDate"].Value);
                                     DateTime promoEndDate = Conversions.ToDate(oProd.Fields["ProFinDate"].Value);
                                    DateTime invoicePbsDate = Conversions.ToDate(Operators.ConcatenateObject(pbs_info.Fields["PbsDate"].Value, ""));
                                    if (Information.IsDate(priceDate))
                                        invoicePbsDate = Conversions.ToDate(priceDate);
                                    if (invoicePbsDate.CompareTo(promoStartDate) >= 0 & invoicePbsDate.CompareTo(promoEndDate) <= 0)
                                    {
                                        // Levels G to K (strictly between F and L) are treated as
                                        // level A. Letters A to F pick Promo1 to Promo6, and any
                                        // other value keeps Promo1.
                                        if (Operators.CompareString(customerPriceLeft, "F", false) > 0 & Operators.CompareString(customerPriceLeft, "L", false) < 0)
                                            customerPriceLeft = "A";
                                        tempPromoPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo1"].Value, ""));
                                        if (Operators.CompareString(customerPriceLeft, "A", false) == 0)
                                            tempPromoPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo1"].Value, ""));
                                        if (Operators.CompareString(customerPriceLeft, "B", false) == 0)
                                            tempPromoPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo2"].Value, ""));
                                        if (Operators.CompareString(customerPriceLeft, "C", false) == 0)
                                            tempPromoPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo3"].Value, ""));
                                        if (Operators.CompareString(customerPriceLeft, "D", false) == 0)
                                            tempPromoPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo4"].Value, ""));
                                        if (Operators.CompareString(customerPriceLeft, "E", false) == 0)
                                            tempPromoPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo5"].Value, ""));
                                        if (Operators.CompareString(customerPriceLeft, "F", false) == 0)
                                            tempPromoPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo6"].Value, ""));
                                        // For primary-supplier customers whose product has
                                        // PriceFRetail set and a positive Promo6, Promo6 is used
                                        // whatever the level. The reference becomes Price6 when
                                        // that is positive.
                                        if (Conversions.ToBoolean(Operators.AndObject(Operators.AndObject(Operators.CompareObjectEqual(oCustomer.Fields["PrimarySupplierPriceF"].Value, true, false), (Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo6"].Value, "")) > 0)), Operators.CompareObjectEqual(oProd.Fields["PriceFRetail"].Value, true, false))))
                                        {
                                            tempPromoPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Promo6"].Value, ""));

                                            if (Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price6"].Value, "")) > 0)
                                                CRefPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price6"].Value, ""));
                                        }

                                    }
                                    // The promotion applies only if it is positive and below the
                                    // price so far. For example, 12.50 with a promotion of 11.00
                                    // gives 11.00, which also becomes basePrice, and any customer
                                    // discount text is cleared.
                                    if (tempPromoPrice > 0 & tempPromoPrice < customerPrice)
                                    {
                                        promoPriceUsed = true;
                                        customerPrice = tempPromoPrice;
                                        basePrice = tempPromoPrice;
                                        CustomerDisc = "";
                                    }
                                }
                                // This stage only applies to primary-supplier customers with
                                // PriceFRetail set and a positive Price6. Price6 becomes the
                                // reference price when Info.PrntRetail is set.
                                if (Conversions.ToBoolean(Operators.AndObject(Operators.AndObject(Operators.CompareObjectEqual(oCustomer.Fields["PrimarySupplierPriceF"].Value, true, false), (Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price6"].Value, "")) > 0)), Operators.CompareObjectEqual(oProd.Fields["PriceFRetail"].Value, true, false))))
                                {
                                    if (Operators.ConditionalCompareObjectEqual(pbs_info.Fields["PrntRetail"].Value, true, false))
                                        CRefPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price6"].Value, ""));
                                    // Price6 replaces the price either when no promotion or
                                    // special price applied and the full price level is blank or
                                    // exactly "A", or when EnforcePriceF is set and either no
                                    // promotion was used or Price6 is below the current price.
                                    if (Conversions.ToBoolean(Operators.OrObject((!promoPriceUsed & specialPrice == 0 & (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceLvl"].Value, ""))), "", false) == 0 | Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oCustomer.Fields["PriceLvl"].Value, ""))), "A", false) == 0)), Operators.AndObject(Operators.CompareObjectEqual(oCustomer.Fields["EnforcePriceF"].Value, true, false), (!promoPriceUsed | Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price6"].Value, "")) < customerPrice)))))
                                    {
                                        CRefPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price6"].Value, ""));
                                        customerPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Price6"].Value, ""));
                                        basePrice = customerPrice;
                                        CustomerDisc = "";
                                        CustomerPLvl = "";
                                    }
                                }
                                if (customerEnforcePriceF && Conversion.Val(Operators.ConcatenateObject(oCustomer.Fields["Rebate"].Value, "")) != 0.0 && !(Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["PriceLvl"].Value, ""))), "N", false) == 0))
                                {
                                    customerPrice = customerPrice * (100 - Conversion.Val(Operators.ConcatenateObject(oCustomer.Fields["Rebate"].Value, ""))) / 100;
                                    customerPrice = Rounding(customerPrice, 0.01);
                                    basePrice = basePrice * (100 - Conversion.Val(Operators.ConcatenateObject(oCustomer.Fields["Rebate"].Value, ""))) / 100;
                                    basePrice = Rounding(basePrice, 0.01);
                                    CRefPrice = CRefPrice * (100 - Conversion.Val(Operators.ConcatenateObject(oCustomer.Fields["Rebate"].Value, ""))) / 100;
                                    CRefPrice = Rounding(CRefPrice, 0.01);
                                }
                                // Markup applies only to products with PriceLvl "N" or "Y", and
                                // only if a POLData folder exists beside PBS.Mdb. For example,
                                // 20.00 with markup 10 gives 22.00. The reference price is not
                                // marked up.
                                if (Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Markup"].Value, "")) != 0.0 && (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["PriceLvl"].Value, ""))), "N", false) == 0 | Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["PriceLvl"].Value, ""))), "Y", false) == 0))
                                {
                                    DirectoryInfo dir = new DirectoryInfo(DBLocation + @"\POLData");
                                    if (dir.Exists)
                                    {
                                        customerPrice = customerPrice * (100 + Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Markup"].Value, ""))) / 100;
                                        customerPrice = Rounding(customerPrice, 0.01);
                                        basePrice = basePrice * (100 + Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Markup"].Value, ""))) / 100;
                                        basePrice = Rounding(basePrice, 0.01);
                                    }
                                }

                                // Future prices also need the POLData folder. Customer Cycle 1
                                // takes a positive Future1 and Cycle 2 a positive Future2,
                                // overriding every earlier stage including markup.
                                if ((Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Future1"].Value, "")) > 0) | (Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Future2"].Value, "")) > 0))
                                {
                                    DirectoryInfo dir = new DirectoryInfo(DBLocation + @"\POLData");
                                    if (dir.Exists)
                                    {
                                        if (Conversion.Val(Operators.ConcatenateObject(oCustomer.Fields["Cycle"].Value, "")) == 1 & Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Future1"].Value, "")) > 0)
                                            customerPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Future1"].Value, ""));
                                        if (Conversion.Val(Operators.ConcatenateObject(oCustomer.Fields["Cycle"].Value, "")) == 2 & Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Future2"].Value, "")) > 0)
                                            customerPrice = Conversion.Val(Operators.ConcatenateObject(oProd.Fields["Future2"].Value, ""));
                                    }
                                }
                                // The reference price is raised so it is never below the price
                                // charged.
                                if (CRefPrice < customerPrice)
                                    CRefPrice = customerPrice;

                                fieldValue[10] = CRefPrice;
                                fieldValue[11] = customerPrice;
                                fieldValue[12] = QtyPriceLevels;
                                // When stored prices include GST, tax is removed from both outputs
                                // as price / (100 + rate) * 100. For example, 11.50 at rate 15
                                // gives 10.00, and TaxCode "F" uses rate 0. Only the output
                                // columns are rounded to 0.01.
                                if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(pbsiInfo.Fields["GSTIncPrice"].Value, true, false)))
                                {
                                    float TaxRateValue = (float)Conversion.Val(Operators.ConcatenateObject(pbsiInfo.Fields["TaxRateG"].Value, ""));
                                    if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(oProd.Fields["TaxCode"].Value, ""))), "F", false) == 0)
                                        TaxRateValue = 0;
                                    // reverse GST
                                    CRefPrice = CRefPrice / (100f + TaxRateValue) * 100f;
                                    customerPrice = customerPrice / (100f + TaxRateValue) * 100f;
                                    fieldValue[10] = Rounding(CRefPrice, 0.01);
                                    fieldValue[11] = Rounding(customerPrice, 0.01);
                                }
                                oCustomer.Close();
                            }
                            // The data row is joined with the literal "~_", not the internal field
                            // separator built from Chr above.
                            outList[1] = string.Join("~_", fieldValue);
                        }
                    }
                    // The reply is the header row alone or the header plus one data row, joined by
                    // "~|".
                    result = string.Join("~|", outList);
                    // These closes run only when everything succeeds. On an exception the catch
                    // block closes just the database.
                    pbs_info.Close();
                    pbsiInfo.Close();
                    businfo.Close();
                    oProdCsgn.Close();
                    oProd.Close();
                    oProdAlt.Close();
                    custInfo.Close();
                    oProdArea.Close();
                    db.Close();

                    stopWatch.Stop();
                }
            }
            catch (Exception ex) {

                // The logged detail contains the exception message and the search text after it
                // was decoded and its escapes replaced.
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message + " " + srchPartDX);
                if (db != null)
                    db.Close();
                // Every failure, including the "+"-prefixed messages thrown above, is returned
                // with a leading "!", which marks an error reply.
                result = "!" + ex.Message;
            }

            return result;
        }
    }
}
