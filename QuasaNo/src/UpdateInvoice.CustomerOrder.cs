/*
 * Records a customer order, sent as delimited text, in the pbs.mdb Access database through DAO.
 * UpdateCustomerOrderDX splits the text into a header table and a lines table; row 0 of each holds
 * the field names. It opens the shared recordsets and, when the header carries a UID above 0,
 * removes the old order before writing. Each line then becomes a stktrans row, moves quantity from
 * the product's local stock to its customer orders and adds to running totals, which end up on one
 * PBSTrans row. The shared fields are set only by that method, so TaxpcDAO and the wrappers rely
 * on it having opened them first.
 */
using System;
using System.Configuration;
using System.Reflection;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    partial class UpdateInvoice
    {
        /// <summary>
        /// Header table rows: index 0 holds the field names and index 1 holds the single order's
        /// values, read by name through PBS.getO.
        /// </summary>
        private string[] pbsO = new string[0];
        /// <summary>
        /// Line table rows, laid out the same way; the loop over them starts at 1 so the names row
        /// is never written as a line.
        /// </summary>
        private string[] stkO = new string[0];
        internal int _PostingUID;
        internal Database Pbodb;
        internal Recordset Infoset, Custset, Prodset, CsgnSet, CsgnAreaSet, PboSet;
        /// <summary>
        /// Holds 100 divided by the G tax rate, so that dividing freight by it gives the freight
        /// tax. For example, a rate of 15 gives 6.667, and freight of 20 gives 3.00.
        /// </summary>
        private double PrimaryGSTRate;
        /// <summary>
        /// 1 when prices already include GST, 0 when tax is added on top; it chooses between the
        /// two line-tax formulas.
        /// </summary>
        private int GSTInvPrice;

        /// <summary>
        /// Only tax code "G" is taxed, at the TaxRateG from Infoset's current row; every other
        /// code, "F" included, gets 0.
        /// </summary>
        private double TaxpcDAO(string taxCode)
        {
            return taxCode == "G" ? PBS.xVal(Infoset.Fields["TaxRateG"].Value) : 0;
        }

        /// <summary>
        /// These wrappers turn a DAO exception into false with the message left in
        /// PBS.errorMessage, so callers can throw it with their own flow.
        /// </summary>
        private bool EditRec(ref Recordset rs)
        {
            try { rs.Edit(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        private bool UpdateRec(ref Recordset rs)
        {
            try { rs.Update(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        private bool DeleteRec(ref Recordset rs)
        {
            try { rs.Delete(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        /// <summary>
        /// Writes the customer order dx (header table ~~ lines table) as a CO in PBSTrans and stktrans and adds
        /// its quantities to the products' customer orders; a header UID above 0 replaces that order first.
        /// </summary>
        internal string UpdateCustomerOrderDX(string dx, string dbLocation)
        {
            try
            {
                // For example, "H~~L" gives tables[0] = "H" and tables[1] = "L"; rows inside each
                // are split on "~|" the same way.
                string[] tables = dx.Replace("~~", PBS.splitTables).Split(PBS.splitTables[0]);
                pbsO = tables[0].Replace("~|", PBS.splitRows).Split(PBS.splitRows[0]);
                stkO = tables[1].Replace("~|", PBS.splitRows).Split(PBS.splitRows[0]);

                // The password comes from the dbPwd app setting, and an empty one is used when it
                // is missing.
                Pbodb = new DBEngine().OpenDatabase(dbLocation + "\\pbs.mdb", false, false, ";pwd=" + (ConfigurationManager.AppSettings["dbPwd"] ?? ""));
                Infoset = Pbodb.OpenRecordset("Select BOSystem, PbsDate, TaxRateG, GSTIncPrice, LastPackSlip from Info, PBSInfo, BusInfo");
                QueryDef custqry = Pbodb.CreateQueryDef("", "PARAMETERS pCust Text(255); Select * from Customer where CustCode = pCust");
                custqry.Parameters["pCust"].Value = Strings.Trim(PBS.getO(pbsO, 1, "CustCode"));
                Custset = custqry.OpenRecordset();
                Prodset = Pbodb.OpenRecordset("Product");
                // Seek on Prodset needs this index set first, and the seek keys are part codes.
                Prodset.Index = "Part";
                PboSet = Pbodb.OpenRecordset("PBSTrans");
                PrimaryGSTRate = 100 / PBS.xVal(Infoset.Fields["TaxRateG"].Value);
                GSTInvPrice = PBS.xTrue(Infoset.Fields["GSTIncPrice"].Value) ? 1 : 0;

                // A UID above 0 means the order already exists. DeleteCustOrdersDAO runs while the
                // old CO lines are still in stktrans, and only then are those lines deleted.
                if (Conversion.Val(PBS.getO(pbsO, 1, "UID")) > 0)
                {
                    if (!DeleteCustOrdersDAO()) throw new Exception(PBS.errorMessage);
                    QueryDef delqry = Pbodb.CreateQueryDef("", "PARAMETERS pID Text(255); Delete from stktrans where ID = pID");
                    delqry.Parameters["pID"].Value = "CO" + Strings.Trim(PBS.getO(pbsO, 1, "PackSlip"));
                    delqry.Execute();
                    if (!PbsDeleteDAO()) throw new Exception(PBS.errorMessage);
                }

                // A blank or non-numeric PackSlip gives 0 through Val, which takes the new-order
                // branch. For example, LastPackSlip 1041 gives slip 1042 and id "CO1042", and 1042
                // is written back to BusInfo.
                double packSlip = Conversion.Val(PBS.getO(pbsO, 1, "PackSlip"));
                if (packSlip <= 0)
                {
                    packSlip = PBS.xVal(Infoset.Fields["LastPackSlip"].Value) + 1;
                    QueryDef slipqry = Pbodb.CreateQueryDef("", "PARAMETERS pSlip Long; Update BusInfo set LastPackSlip = pSlip");
                    slipqry.Parameters["pSlip"].Value = packSlip;
                    slipqry.Execute();
                }
                string id = "CO" + Conversions.ToString(packSlip);
                string custCode = Strings.Trim(PBS.getO(pbsO, 1, "CustCode"));
                string area = Strings.Trim(PBS.getO(pbsO, 1, "Area"));
                // The match is exact after trimming, so "exempt" in lower case is not treated as
                // exempt.
                bool exempt = Strings.Trim(PBS.getO(pbsO, 1, "TaxNumber")) == "EXEMPT";

                QueryDef stkqry = Pbodb.CreateQueryDef("", "PARAMETERS pID Text(255); Select * from stktrans where ID = pID");
                stkqry.Parameters["pID"].Value = id;
                Recordset stkset = stkqry.OpenRecordset();
                double SubTotal = 0, SalesTax = 0, TaxG = 0, TaxF = 0, COGS = 0, Items = 0;
                // Counts only the lines actually written, so the Lne values stay consecutive even
                // when blank-part rows are skipped.
                int lne = 0;
                for (int i = 1; i < stkO.Length; i++)
                {
                    string part = Strings.Trim(PBS.getO(stkO, i, "Part"));
                    if (part == "") continue;
                    Prodset.Seek("=", part);
                    double ord = Conversion.Val(PBS.getO(stkO, i, "Ord"));
                    double sup = Conversion.Val(PBS.getO(stkO, i, "Supp"));
                    double price = Conversion.Val(PBS.getO(stkO, i, "Price"));
                    double cost = PBS.xVal(Prodset.Fields["AveCost"].Value);
                    string taxCode = PBS.xTrim(Prodset.Fields["TaxCode"].Value);

                    stkset.AddNew();
                    stkset.Fields["ID"].Value = id;
                    stkset.Fields["TrnType"].Value = "CO";
                    stkset.Fields["Lne"].Value = ++lne;
                    stkset.Fields["Reference"].Value = custCode;
                    stkset.Fields["Part"].Value = part;
                    stkset.Fields["Descr"].Value = PBS.getO(stkO, i, "Description");
                    stkset.Fields["Ord"].Value = ord;
                    stkset.Fields["Supp"].Value = sup;
                    stkset.Fields["RefPrice"].Value = Conversion.Val(PBS.getO(stkO, i, "RefPrice"));
                    stkset.Fields["Disc"].Value = PBS.getO(stkO, i, "Disc");
                    stkset.Fields["Price"].Value = price;
                    stkset.Fields["Cost"].Value = cost;
                    stkset.Fields["TaxCode"].Value = taxCode;
                    if (PBS.getO(pbsO, 1, "DueDate") != "")
                        stkset.Fields["DueDate"].Value = PBS.getO(pbsO, 1, "DueDate");
                    stkset.Fields["Area"].Value = area;
                    if (!UpdateRec(ref stkset)) throw new Exception(PBS.errorMessage);

                    // The totals follow PbsDeleteDAO's rules for a product line.
                    double misc = sup * price, taxpc = TaxpcDAO(taxCode);
                    // Worked example at a 15% rate, with 2 supplied at 11.50 (misc 23). Tax added
                    // on top gives 3.45 tax, and 23 goes to SubTotal. Tax included gives 23 / 1.15
                    // × 0.15 = 3.00 tax, and 20 goes to SubTotal.
                    double lineTax = GSTInvPrice == 0 ? misc * taxpc / 100 : misc / ((100 + taxpc) / 100) * taxpc / 100;
                    if (exempt) lineTax = 0;
                    if (sup > 0.01) Items = Items + 1;
                    // TaxG and TaxF take the full line amount, which includes GST when prices
                    // include it.
                    if (taxCode == "G") TaxG = TaxG + misc;
                    if (taxCode == "F") TaxF = TaxF + misc;
                    SubTotal = SubTotal + (GSTInvPrice == 0 ? misc : misc - lineTax);
                    SalesTax = SalesTax + lineTax;
                    COGS = COGS + sup * cost;

                    // The product is changed the way DeleteCustOrdersDAO changes it back.
                    EditRec(ref Prodset);
                    // Quantities here use the ordered amount, not the supplied one. LocalVal is
                    // recomputed from the new LocalQty; for example, 10 − 3 ordered at cost 4
                    // gives 7 and 28.
                    Prodset.Fields["CustOrdQty"].Value = PBS.xVal(Prodset.Fields["CustOrdQty"].Value) + ord;
                    Prodset.Fields["CustOrdVal"].Value = PBS.xVal(Prodset.Fields["CustOrdVal"].Value) + ord * price;
                    Prodset.Fields["LocalQty"].Value = PBS.xVal(Prodset.Fields["LocalQty"].Value) - ord;
                    Prodset.Fields["LocalVal"].Value = PBS.xVal(Prodset.Fields["LocalQty"].Value) * cost;
                    if (!UpdateRec(ref Prodset)) throw new Exception(PBS.errorMessage);
                }
                stkset.Close();

                double Freight = Conversion.Val(PBS.getO(pbsO, 1, "Freight")), FreightGST = 0;
                // Freight tax depends on the customer's GSTExempt column rather than the header
                // TaxNumber. Custset is read only when there is freight.
                if (Freight != 0 && Operators.ConditionalCompareObjectEqual(Custset.Fields["GSTExempt"].Value, false, false))
                    FreightGST = Freight / PrimaryGSTRate;
                SubTotal = PBS.Rounding(SubTotal, 0.01f);
                // This runs after SubTotal is rounded, so an exempt order puts the whole rounded
                // subtotal in TaxF.
                if (exempt) { TaxG = 0; TaxF = SubTotal; }
                TaxG = PBS.Rounding(TaxG, 0.01f);
                TaxF = PBS.Rounding(TaxF, 0.01f);
                SalesTax = PBS.Rounding(SalesTax + FreightGST, 0.01f);
                // Continuing the example with freight of 20: SalesTax is 3.45 + 3.00 = 6.45, and
                // Total is 23 + 6.45 + 20 = 49.45.
                double Total = PBS.Rounding(SubTotal + SalesTax + Freight, 0.01f);

                // Every non-blank header value is copied onto the new PBSTrans row under its own
                // field name, skipping the first column. The fields set after the loop overwrite
                // any copied value.
                string[] names = pbsO[0].Replace("~_", PBS.splitFields).Split(PBS.splitFields[0]);
                PboSet.AddNew();
                for (int c = 1; c < names.Length; c++)
                    if (PBS.getO(pbsO, 1, names[c]) != "")
                        PboSet.Fields[names[c]].Value = PBS.getO(pbsO, 1, names[c]);
                PboSet.Fields["ID"].Value = id;
                PboSet.Fields["TrnType"].Value = "CO";
                PboSet.Fields["TrnDate"].Value = Infoset.Fields["PbsDate"].Value;
                PboSet.Fields["PackSlip"].Value = packSlip;
                PboSet.Fields["SubTotal"].Value = SubTotal;
                PboSet.Fields["SalesTax"].Value = SalesTax;
                // GST and SalesTax get the same figure, and UnPaid starts at the full Total.
                PboSet.Fields["GST"].Value = SalesTax;
                PboSet.Fields["Total"].Value = Total;
                PboSet.Fields["UnPaid"].Value = Total;
                PboSet.Fields["Parts"].Value = SubTotal;
                PboSet.Fields["TaxG"].Value = TaxG;
                PboSet.Fields["TaxF"].Value = TaxF;
                PboSet.Fields["COGS"].Value = COGS;
                PboSet.Fields["Items"].Value = Items;
                if (!UpdateRec(ref PboSet)) throw new Exception(PBS.errorMessage);
                Pbodb.Close();
                return "Success:" + id;
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + MethodBase.GetCurrentMethod().Name, ex.Message);
                if (Pbodb != null)
                    Pbodb.Close();
                // Callers tell the two results apart by the prefix: "Success:" with the id, or "!"
                // with the error message.
                return "!" + ex.Message;
            }
        }
    }
}
