using System;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Linq;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {

        internal string POLXCreateCOfromSODX(string DBLocation, string POLCreditenials, string dx)
        {
            string xCreateCOfromSODx = "";

            string response = getLockStatus(DBLocation, "READ", "");
            if (Strings.Mid(response, 1, 1) == "!")
                return response;

            var pbetime = new Stopwatch();
            var polinfo = new Stopwatch();
            var prodpolcsgn = new Stopwatch();
            var prodcgn = new Stopwatch();

            pbetime.Start();
            polinfo.Start();
            prodpolcsgn.Start();
            prodcgn.Start();



            float bOrd = 1;
            string MatTable = "";
            bool Promos = false;
            string Customer = "";
            string WhsCode = "";
            bool ps = false;
            bool LN = false;
            bool CS = false;
            double gdt = 0;
            bool promoApplied = false;

            dx = dx.Replace("^", "&").Replace("`", "<");
            POLCreditenials = POLCreditenials.Replace("^", "&").Replace("`", "<");
            Microsoft.Office.Interop.Access.Dao.Database polDB = null;

            try
            {
                if (Strings.Mid(DBLocation, 1, 2) == "./")
                {
                    DBLocation = System.AppDomain.CurrentDomain.BaseDirectory + Strings.Mid(DBLocation, 3, Strings.Len(DBLocation) - 2);
                    DBLocation = DBLocation.Replace("/", "\\");
                }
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


                var tpos = Convert.ToString(Strings.Chr(149));
                var tvln = Convert.ToString(Strings.Chr(151));
                var trec = Convert.ToString(Strings.Chr(155));

                dx = dx.Replace("^", "&");

                dx = dx.Replace("~~", tpos);
                dx = dx.Replace("~_", tvln);
                dx = dx.Replace("~|", trec);

                string[] ds;
                var arr = dx.Split(Conversions.ToChar(tpos));
                ds = arr[0].Split(Conversions.ToChar(trec));
                var dss = arr[1].Split(Conversions.ToChar(trec));


                string localUser = "";
                string localPassword = "";
                string[] pc;

                POLCreditenials = POLCreditenials.Replace("~|", trec);
                pc = POLCreditenials.Split(Conversions.ToChar(trec));
                if (pc.Length > 1)
                {
                    localUser = pc[0];
                    localPassword = pc[1];
                }

                if (localUser == "" | localPassword == "")
                {
                    xCreateCOfromSODx = "!+Invalid User/Pwd";
                    return xCreateCOfromSODx;
                }

                polDB = DBEngine.OpenDatabase(DBLocation + "\\" + "PBS.Mdb", false, true, ";pwd=" + dbPwd);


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

                var sip = "Select c.CustCode,p.OrderAccess,p.CheckAvailable,p.Warehouse,p.MaxOrderStock,p.LocalStock,p.AvailableIncludesBO";
                sip += ",p.PriceListOnly,p.FlaggedNotes,p.ViewSales,p.DisableAccess,p.DisablePeachService,p.Rebate,p.SuppressRefPrice ";
                sip += "from customer as c inner join polusers as p ";
                sip += "on c.custcode = p.custcode where p.username = '" + localUser.Replace("'", "''") + "' and p.password = '" + localPassword.Replace("'", "''") + "'";
                Microsoft.Office.Interop.Access.Dao.Recordset polu = polDB.OpenRecordset(sip);
                if (polu.RecordCount > 0)
                {
                    polu.MoveFirst();
                    if (Operators.ConditionalCompareObjectEqual(polu.Fields["DisableAccess"].Value, true, false))
                        throw new Exception("+Online Portal currently disabled for this user...");
                    if (Operators.ConditionalCompareObjectEqual(polu.Fields["DisablePeachService"].Value, true, false))
                        throw new Exception("+Peach Service currently disabled for this user...");
                    Customer = this.xTrim(polu.Fields["CustCode"].Value);
                    WhsCode = this.xTrim(polu.Fields["Warehouse"].Value);
                    LN = this.xTrue(polu.Fields["PriceListOnly"].Value);
                    CS = this.xTrue(polu.Fields["FlaggedNotes"].Value);
                    ps = this.xTrue(polu.Fields["AvailableIncludesBO"].Value);
                }

                if (Customer == "")
                    throw new Exception("+Customer not valid");

                var action = "";
                var pbsdte = Convert.ToDateTime(pbsinfo.Fields["PbsDate"].Value + "");

                var df = new object[]
                {"RecordCount", "Part", "RefPart", "Description", "Status", "Ord", "Supp", "RefPrice", "Disc", "Price", "Total", "UID"};
                var outLines = arr[1].Split(Conversions.ToChar(trec));
                outLines[0] = string.Join("~_", df);

                string tPart;

                double Ord;

                for (var i = 1; i <= dss.Length - 1; i++)
                {
                    for (var j = 0; j <= df.Length - 1; j++)
                        df[j] = "";
                    tPart = PBS.getO(dss, i, "part");
                    Ord = Convert.ToDouble(PBS.getO(dss, i, "ord"));
                    bOrd = Convert.ToSingle(Ord);

                    if (tPart.Length > 0)
                    {
                        prodInfo.Seek("=", tPart);
                        if (prodInfo.NoMatch == true)
                            throw new Exception("+Product: " + tPart + " not found...");

                        CustomerDisc = "";
                        CustomerPLvl = "";
                        QtyPriceLevels = "";
                        prodpolcsgn.Stop();

                        basePrice = 0;
                        gdt = 0;
                        promoApplied = false;
                        var bCapp = 0.00d;

                        var pfinv = polDB.OpenRecordset("Select CustCode, PriceLvl, PriceAs, PriceAs2,PromoAS, Rebate, GSTExempt, NoPromo, PriceLastInvoiced,OverRideF8,Cycle,PrimarySupplierPriceF,EnforcePriceF from Customer where Custcode = '" + Customer.Replace("'", "''") + "'");
                        CRefPrice = Conversion.Val(prodInfo.Fields["Price1"].Value + "");
                        bCapp = Conversion.Val(prodInfo.Fields["Price1"].Value + "");
                        CustomerDisc = "";
                        CustomerPLvl = "";
                        QtyPriceLevels = "";
                        ClearCustomerPLvl = false;
                        bCapp = CalcPrice(pfinv.Fields["PriceLvl"].Value + "", bCapp, pbsinfo, prodInfo, pfinv, pbsfo, busInfo, bOrd, action, Promos);

                        if (Operators.ConditionalCompareObjectEqual(pfinv.Fields["PriceLastInvoiced"].Value, true, false))
                        {
                            Microsoft.Office.Interop.Access.Dao.Recordset pli = polDB.OpenRecordset("Select top 1 Part,RefPrice,Price from Stktrans where Reference ='" 
                                + Strings.Trim(pfinv.Fields["CustCode"].Value + "").Replace("'", "''") + "' and Part ='" + (prodInfo.Fields["Part"].Value + "").Replace("'", "''") + "'" 
                                + "  and Trntype = 'IE' and DueDate>#" + Strings.Format(DateAndTime.DateAdd("m", -3, Convert.ToDateTime(pbsinfo.Fields["PbsDate"].Value + "")), "dd/MMM/yyyy") + "# Order By DueDate Desc ");
                            if (pli.RecordCount > 0)
                            {
                                CRefPrice = Conversion.Val(pli.Fields["RefPrice"].Value + "");
                                bCapp = Conversion.Val(pli.Fields["Price"].Value + "");
                            }
                            pli.Close();
                        } // if pfinv.Fields("PriceLastInvoiced").Value = True Then

                        CustSpecialPriceOverPQty = false;
                        var polssp = polDB.OpenRecordset("Select top 1 [value] from userlist where field = 'option_CustSpecialPriceOverPQty'");
                        if (polssp.RecordCount > 0)
                            CustSpecialPriceOverPQty = PBS.fnTrue(polssp.Fields["Value"].Value + "");
                        polssp.Close();


                        string lvl;
                        if (Operators.ConditionalCompareObjectEqual(pbsinfo.Fields["PriceLvl"].Value, true, false))
                            lvl = Strings.Trim(prodInfo.Fields["PriceLvl"].Value + "");
                        else if (Operators.ConditionalCompareObjectEqual(pbsfo.Fields["PriceBySupplier"].Value, true, false))
                            lvl = Strings.Trim(prodInfo.Fields["PrefSupp"].Value + "");
                        else
                            lvl = Strings.Trim(prodInfo.Fields["GrpCode"].Value + "");


                        var str = "SELECT CustCode,Group,SubGroup,Disc,GrpPrice,Part,Price,QtyPrice,RefPrice,StartDate,EndDate,PromoCode,Brand FROM CustPrce ";
                        str += "WHERE ((CustCode = '" + Strings.Trim(pfinv.Fields["Custcode"].Value + "").Replace("'", "''") + "'";
                        if (Strings.Trim(pfinv.Fields["PriceAs"].Value + "") != "")
                            str = str + " or CustCode = '" + (pfinv.Fields["PriceAs"].Value + "").Replace("'", "''") + "'";
                        if (Strings.Trim(pfinv.Fields["PriceAs2"].Value + "") != "")
                            str = str + " or CustCode = '" + (pfinv.Fields["PriceAs2"].Value + "").Replace("'", "''") + "'";
                        if (Strings.Trim(pfinv.Fields["PromoAS"].Value + "") != "")
                            str = str + " or PromoCode = '" + (pfinv.Fields["PromoAS"].Value + "").Replace("'", "''") + "'";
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

                        var cmpsNg = 0;
                        if (cp.RecordCount > 0)
                        {
                            cp.MoveLast(0);
                            cp.MoveFirst();
                            cmpsNg = cp.RecordCount;
                            var rows = new object();

                            if (cmpsNg > 0)
                            {
                                rows = cp.GetRows(cmpsNg);
                                gdt = SpecPriceArray(pfinv.Fields["PriceLvl"].Value + "", Conversions.ToString(bCapp), pbsinfo, prodInfo, pfinv, pbsfo, busInfo, rows, (int)Math.Round(bOrd), cmpsNg, action, Promos);
                                if (gdt != 0)
                                    bCapp = gdt;
                            }
                        }

                        cp.Close();
                        var tPriLvl = Strings.UCase(Strings.Mid(Strings.Trim(pfinv.Fields["PriceLvl"].Value + ""), 1, 1));
                        double promo = 0;
                        if (Operators.ConditionalCompareObjectEqual(pfinv.Fields["NoPromo"].Value, false, false) & Information.IsDate(prodInfo.Fields["ProstDate"].Value + "") & Information.IsDate(prodInfo.Fields["ProFinDate"].Value + ""))
                        {
                            DateTime pst = Convert.ToDateTime(prodInfo.Fields["ProstDate"].Value);
                            DateTime pfin = Convert.ToDateTime(prodInfo.Fields["ProFinDate"].Value);
                            if (Information.IsDate(action))
                                pbsdte = Convert.ToDateTime(action);
                            if (DateTime.Compare(pbsdte, pst) >= 0 && DateTime.Compare(pbsdte, pfin) <= 0)
                            {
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
                                if (Operators.ConditionalCompareObjectEqual(pfinv.Fields["PrimarySupplierPriceF"].Value, true, false) & Conversion.Val(prodInfo.Fields["Promo6"].Value + "") > 0 & Operators.ConditionalCompareObjectEqual(prodInfo.Fields["PriceFRetail"].Value, true, false))
                                {
                                    promo = Conversion.Val(prodInfo.Fields["Promo6"].Value + "");
                                    if (Conversion.Val(prodInfo.Fields["Price6"].Value + "") > 0)
                                        CRefPrice = Conversion.Val(prodInfo.Fields["Price6"].Value + "");
                                }
                            }
                            if (promo > 0 && promo < bCapp)
                            {
                                promoApplied = true;
                                bCapp = promo;
                                basePrice = promo;
                                CustomerDisc = "";
                            }
                        } // if NoPromo
                        if (Operators.ConditionalCompareObjectEqual(pfinv.Fields["PrimarySupplierPriceF"].Value, true, false) & Conversion.Val(prodInfo.Fields["Price6"].Value + "") > 0 & Operators.ConditionalCompareObjectEqual(prodInfo.Fields["PriceFRetail"].Value, true, false))
                        {
                            if (Operators.ConditionalCompareObjectEqual(pbsinfo.Fields["PrntRetail"].Value, true, false))
                                CRefPrice = Conversion.Val(prodInfo.Fields["Price6"].Value + "");
                            if ((promoApplied == false & gdt == 0 & (Strings.Trim(pfinv.Fields["PriceLvl"].Value + "") == "" | Strings.Trim(pfinv.Fields["PriceLvl"].Value + "") == "A")) | (Operators.ConditionalCompareObjectEqual(pfinv.Fields["EnforcePriceF"].Value, true, false) & (promoApplied == false | Conversion.Val(prodInfo.Fields["Price6"].Value + "") < bCapp)))
                            {
                                CRefPrice = Conversion.Val(prodInfo.Fields["Price6"].Value + "");
                                bCapp = Conversion.Val(prodInfo.Fields["Price6"].Value + "");
                                basePrice = bCapp;
                                CustomerDisc = "";
                                CustomerPLvl = "";
                            }
                        }

                        if (Conversion.Val(prodInfo.Fields["Markup"].Value + "") != 0 && (Strings.Trim(prodInfo.Fields["PriceLvl"].Value + "") == "N" | Strings.Trim(prodInfo.Fields["PriceLvl"].Value + "") == "Y"))
                        {
                            var dFilePath = new System.IO.DirectoryInfo(DBLocation + "\\POLData");
                            if (dFilePath.Exists)
                            {
                                bCapp = (bCapp * (100 + Conversion.Val(prodInfo.Fields["Markup"].Value + ""))) / 100;
                                bCapp = Rounding(bCapp, 0.01);
                                basePrice = (basePrice * (100 + Conversion.Val(prodInfo.Fields["Markup"].Value + ""))) / 100;
                                basePrice = Rounding(basePrice, 0.01);
                            }
                        }

                        if (Conversion.Val(prodInfo.Fields["Future1"].Value + "") > 0 | Conversion.Val(prodInfo.Fields["Future2"].Value + "") > 0)
                        {
                            var dFilePath = new System.IO.DirectoryInfo(DBLocation + "\\POLData");
                            if (dFilePath.Exists)
                            {
                                if (Conversion.Val(pfinv.Fields["Cycle"].Value + "") == 1 & Conversion.Val(prodInfo.Fields["Future1"].Value + "") > 0)
                                    bCapp = Conversion.Val(prodInfo.Fields["Future1"].Value + "");
                                if (Conversion.Val(pfinv.Fields["Cycle"].Value + "") == 2 & Conversion.Val(prodInfo.Fields["Future2"].Value + "") > 0)
                                    bCapp = Conversion.Val(prodInfo.Fields["Future2"].Value + "");
                            }
                        }

                        if (CRefPrice < bCapp)
                            CRefPrice = bCapp;

                        pfinv.Close();
                        var bCapppost = bCapp * Ord; // sub total for line
                        df[0] = i + 1;
                        df[1] = Strings.Trim(prodInfo.Fields["Part"].Value + "");
                        df[2] = "";
                        df[3] = Strings.Trim(prodInfo.Fields["Descr"].Value + "");
                        df[4] = "";
                        df[5] = Ord;
                        df[6] = Ord;
                        df[7] = CRefPrice;
                        df[8] = "";
                        df[9] = bCapp;
                        df[10] = bCapppost;
                        df[11] = 0;
                        outLines[i] = string.Join("~_", df);
                    } // if tPart
                } // For i = 1 
                var custInfo = polDB.OpenRecordset("Customer");
                custInfo.Index = "CustCode";
                custInfo.Seek("=", Customer);
                if (custInfo.NoMatch == true)
                    throw new Exception("+Customer not found");

                var head = new string[44];
                var first = new string[2];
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
                first[0] = string.Join("~_", head);

                var sBillTo = Customer;
                if (this.xTrim(custInfo.Fields["BillTo"].Value) != "")
                    sBillTo = this.xTrim(custInfo.Fields["BillTo"].Value);
                var ncour = this.xTrim(custInfo.Fields["Courier"].Value);
                var popu = Convert.ToDateTime(PBS.getO(ds, 1, "DueDate"));
                if (DateTime.Compare(popu, pbsdte) < 0)
                    popu = pbsdte;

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
                head[13] = Conversions.ToString(popu);
                head[14] = PBS.getO(ds, 1, "Reference");
                head[15] = this.xTrim(custInfo.Fields["Salesman"].Value);
                head[16] = ncour;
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
                first[1] = string.Join("~_", head);

                var h9 = string.Join("~|", first);
                var l9 = string.Join("~|", outLines);

                var hl = h9 + "~~" + l9;

                pbsinfo.Close();
                pbsfo.Close();
                busInfo.Close();
                prodsInfo.Close();
                prodInfo.Close();
                altInfo.Close();
                polu.Close();
                csgninfo.Close();
                custInfo.Close();
                polDB.Close();

                pbetime.Stop();
                var retVal = UpdateCustomerOrderDX(hl, DBLocation);


                return retVal;
            }
            catch (Exception exc)
            {
                PBS.LogError(this.GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message + " " + dx);
                if (polDB != null)
                    polDB.Close();

                xCreateCOfromSODx = "!" + exc.Message;
            } // Try catch
            return xCreateCOfromSODx;
        }
    }

}
