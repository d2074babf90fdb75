/*
 * Rebuilds or removes a customer-order or quote header after its stock lines change, releases
 * outstanding order quantities back to local stock, and reads in-stock quantities per product or
 * consignment area. Every method works through shared DAO recordsets (PboSet, Prodset, CsgnSet,
 * CsgnAreaSet), positioning them with Seek, so each call moves their current record for any caller
 * that uses them next. Record changes go through EditRec, then field writes, then UpdateRec, and
 * removals through DeleteRec. A false result from these helpers becomes an exception. The two bool
 * methods catch every exception, log it, copy its message into PBS.errorMessage and return false.
 */
using System;
using System.Linq;

using System.Xml.Serialization;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    partial class UpdateInvoice
    {
    /// <summary>
    /// Returns -1 only when both areas are found in CsgnAreaSet and both have UseTransitArea set,
    /// otherwise 0. An area with no matching record counts as not using transit. Both Seeks use
    /// whatever index CsgnAreaSet currently has, and the recordset is left on the ToTArea lookup.
    /// </summary>
    public int isTransitAreaDAO(string FromTArea, string ToTArea) {
  int retval = 0;
	bool FromTAOK = false;
	bool ToTAOK = false;

	CsgnAreaSet.Seek("=", FromTArea);
	if(!CsgnAreaSet.NoMatch) FromTAOK = Conversions.ToBoolean(CsgnAreaSet.Fields["UseTransitArea"].Value);
	
	CsgnAreaSet.Seek("=", ToTArea);
	if(!CsgnAreaSet.NoMatch) ToTAOK = Conversions.ToBoolean(CsgnAreaSet.Fields["UseTransitArea"].Value);

	if(FromTAOK && ToTAOK) retval = -1;
	return retval;		
     }


     /// <summary>
     /// Finds the header for the order in pbsO and checks that it is this customer's CO or QT
     /// record. If its stktrans lines are gone, or BOSystem is set, it deletes the header.
     /// Otherwise it recomputes the header's money, tax, profit, item and weight totals from the
     /// remaining lines.
     /// </summary>
     private bool PbsDeleteDAO()
        {
            Recordset stktransrec = null;
            try
            {

                double SubTotal;
                double SalesTax;
                double Total;
                double UnPaid;
                double Freight;
                double misc;
                double ncost;
                double nsupp;
                double cost;
                double sup;
                double price;
                double COGS;
                double NSCOGS;
                double Profit;
                double GrossProfit;
                double pweight;
                double weight;
                double Labour;
                double TaxF;
                double TaxG;
                double FreightGST;
                double LineTotal;
                double LineTax;

                string PartNumber = "";
                double Items;

                // Returns true without changing anything when pbsO has no positive UID or stkO has
                // fewer than two entries.
                if(Conversion.Val(PBS.getO( pbsO,1,"UID")) < 1 || stkO.Length<2)
                {


                    return true;
                }


                // When posting with an idline, the header is found by the text before the first
                // colon, so "ABC:3" seeks ID "ABC". Otherwise it is found by numeric UID.
                if (_PostingUID>0 && Strings.Trim(PBS.getO(stkO,1,"idline")) != "")
                 {
                    char[] sep = { ':' };
                    string strID = Strings.Trim(PBS.getO(stkO,1,"idline")).Split(sep)[0];
                    PboSet.Index = "ID";
                    PboSet.Seek("=", strID);
                 }
                 else
                    {
                    PboSet.Index = "UID";
                    PboSet.Seek("=", Conversion.Val(PBS.getO(pbsO,1,"UID")));
                    }

                // A missing header is an error only when a PackSlip number is set. Without one, a
                // missing header falls through and the method returns true.
                if(Conversion.Val(PBS.getO( pbsO,1,"PackSlip")) > 0)
                {
                    if (PboSet.NoMatch)
                        throw new Exception("Packing Slip " + Strings.Trim(PBS.getO(pbsO,1,"PackSlip")) + " not found. It may have just been deleted or invoiced.");
                }

                if (!PboSet.NoMatch)
                {

                    // Null fields are joined with "" so they compare as empty strings. A record
                    // for another customer, or of any type other than CO or QT, is left untouched.
                    if ((Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(PboSet.Fields["CustCode"].Value, ""))) ==  Strings.Trim(PBS.getO(pbsO,1,"CustCode"))) &&
                        ((Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(PboSet.Fields["TrnType"].Value, ""))) == "CO") || (Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(PboSet.Fields["TrnType"].Value, ""))) == "QT")))
                    {
                        if (Operators.ConditionalCompareObjectEqual(Infoset.Fields["BOSystem"].Value, false, false))
                        {
                            // The ID goes in as a query parameter rather than being built into the
                            // SQL text.
                            string SQL = "PARAMETERS pID Text(255); Select * from stktrans where ID = pID";
                            QueryDef stktransqry = Pbodb.CreateQueryDef("", SQL);
                            stktransqry.Parameters["pID"].Value = Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(PboSet.Fields["ID"].Value, "")));
                            stktransrec = stktransqry.OpenRecordset();
                            // With no lines left for this ID, the header is deleted instead of
                            // being totalled to zero.
                            if (stktransrec.RecordCount == 0)
                            {

                                if (Operators.ConditionalCompareObjectEqual(DeleteRec(ref PboSet), false, false))
                                   throw new Exception("Error PbsDelete " + PBS.errorMessage);
                            }
                            else {

                            SubTotal = 0;
                            SalesTax = 0;
                            Total = 0;
                            PartNumber = "";
                            misc = 0;
                            COGS = 0;
                            NSCOGS = 0;
                            Items = 0;
                            TaxG = 0;

                            Labour = 0;
                            FreightGST = 0;
                            TaxF = 0;
                            Freight = PBS.xVal(PboSet.Fields["Freight"].Value);
                            // The single & evaluates both operands. For example, Freight 20 and
                            // PrimaryGSTRate 10 give FreightGST 2, which is later added to
                            // SalesTax.
                            if (Freight != 0 & Operators.ConditionalCompareObjectEqual(Custset.Fields["GSTExempt"].Value, false, false))
                                FreightGST = Freight / PrimaryGSTRate;

                            GrossProfit = 0;
                            weight = 0;

                            // Edit mode must start before the fields are written. UpdateRec at the
                            // end of the totals commits them together with the cleared Printed,
                            // Picked and Packed flags.
                            EditRec(ref PboSet);
                            PboSet.Fields["Printed"].Value = false;
                            PboSet.Fields["Picked"].Value = false;
                            PboSet.Fields["Packed"].Value = false;

                            stktransrec.MoveFirst();
 
                            string taxstring = "G";

                            while (!stktransrec.EOF)
                            {
                                LineTotal = 0;
                                LineTax = 0;
                                Profit = 0;
                                pweight = 0;

                                sup = PBS.xVal(stktransrec.Fields["Supp"].Value);
                                price = PBS.xVal(stktransrec.Fields["Price"].Value);
                                cost = PBS.xVal(stktransrec.Fields["Cost"].Value);


                                // misc is the extended line amount, supplied quantity times price.
                                // It feeds TaxG or TaxF, the line total and Labour.
                                misc = sup * price;
                                // Only lines with more than 0.01 supplied count toward Items, so
                                // zero-supplied lines are skipped.
                                if (sup > 0.01)
                                {
                                    Items = Items + 1;
                                }

                                ncost = sup * cost;

                                taxstring = PBS.xTrim(stktransrec.Fields["TaxCode"].Value);
                                double taxpc;
                                taxpc = TaxpcDAO(taxstring);
                                // Only codes G and F feed the TaxG and TaxF buckets. Other codes
                                // still affect the line tax through TaxpcDAO.
                                if (taxstring == "G") TaxG = TaxG + misc;
                                if (taxstring == "F") TaxF = TaxF + misc;

                                nsupp = 0;
                                PartNumber = PBS.xTrim(stktransrec.Fields["Part"].Value);

                                // A blank part number compares below twenty spaces and is treated
                                // as labour. Any other part number is looked up and taxed.
                                if (Operators.CompareString(PartNumber, Strings.Space(20), false) > 0)
                                {
                                    Prodset.Seek("=", PartNumber);
                                    if (!Prodset.NoMatch)
                                    {
                                        pweight = PBS.xVal(Prodset.Fields["Weight"].Value);
                                        // Products flagged ZeroStock add their extended cost to
                                        // NSCOGS as well as to COGS.
                                        if (PBS.xTrue(Prodset.Fields["ZeroStock"].Value))
                                            nsupp = sup * cost;
                                    }

                                    // Prices exclude tax here, so with misc 100 and taxpc 15 the
                                    // line tax is 15 and the line total stays 100.
                                    if (GSTInvPrice == 0)   //don't include tax in line price
                                    {
                                        LineTax = misc * taxpc / 100;
                                        if (Strings.Trim(PBS.getO(pbsO,1,"TaxNumber")) == "EXEMPT") LineTax = 0;
                                        Profit = sup * (price - cost);
                                        LineTotal = misc;
                                  }
                                    else
                                    {
                                        // Prices include tax here. With misc 115 and taxpc 15,
                                        // 115/1.15 = 100, and 100 × 0.15 gives a tax of 15, so the
                                        // line total is 100 and the tax is also taken out of
                                        // profit.
                                        LineTax = misc / ((100 + taxpc) / 100) * taxpc / 100;

                                        if (Strings.Trim(PBS.getO(pbsO, 1, "TaxNumber")) == "EXEMPT") LineTax = 0;

                                        Profit = sup * (price - cost) - LineTax;
                                        LineTotal = misc - LineTax;
                                    }
                                }
                                else
                                {
                                    // Labour lines add no tax, profit or SubTotal. They only reach
                                    // the header through Labour, which Total adds separately.
                                    if (sup != 0) Labour = Labour + misc;
                                }

                                SubTotal = SubTotal + LineTotal;
                                SalesTax = SalesTax + LineTax;
                                GrossProfit = GrossProfit + Profit;
                                weight = weight + pweight * sup;

                                COGS = COGS + ncost;
                                NSCOGS = NSCOGS + nsupp;

                                stktransrec.MoveNext();
                            }

                            // Rounding happens once on the sums rather than per line, so
                            // line-level fractions of a cent can accumulate.
                            SubTotal = PBS.Rounding(SubTotal,0.01f);

                            // An EXEMPT tax number moves the whole SubTotal into the F bucket,
                            // matching the zeroed line taxes.
                            if (Strings.Trim(PBS.getO(pbsO,1,"TaxNumber")) == "EXEMPT") { TaxG = 0; TaxF = SubTotal; }

                            TaxG = PBS.Rounding(TaxG,0.01f);
                            TaxF = PBS.Rounding(TaxF,0.01f);
                            SalesTax = PBS.Rounding(SalesTax + FreightGST,0.01f);
                            // For example, SubTotal 100, SalesTax 17, Labour 50 and Freight 20
                            // give Total 187, and UnPaid starts equal to it.
                            Total = SubTotal + SalesTax + Labour + Freight;
                            Total = PBS.Rounding(Total, 0.01f);
                            UnPaid = Total;

                            PboSet.Fields["SubTotal"].Value = SubTotal;
                            PboSet.Fields["SalesTax"].Value = SalesTax;
                            PboSet.Fields["GST"].Value = SalesTax;
                            PboSet.Fields["Total"].Value = Total;
                            PboSet.Fields["UnPaid"].Value = UnPaid;
                            PboSet.Fields["Parts"].Value = SubTotal;
                            PboSet.Fields["TaxG"].Value = TaxG;
                            PboSet.Fields["TaxF"].Value = TaxF;
                            PboSet.Fields["COGS"].Value = COGS;
                            PboSet.Fields["NSCOGS"].Value = NSCOGS;
                            PboSet.Fields["Profit"].Value = GrossProfit;
                            PboSet.Fields["Items"].Value = Items;
                            // A positive weight is stored as text such as "12.5kg", and no weight
                            // is stored as 0.
                            if (weight > 0) PboSet.Fields["Weight"].Value = Conversions.ToString(weight) + "kg"; else { PboSet.Fields["Weight"].Value = 0; }
                            PboSet.Fields["Labour"].Value = Labour;
                            UpdateRec(ref PboSet);
                            }
                            // Reached by both the delete-empty and the recalculate paths, so the
                            // line recordset is closed in either case.
                            stktransrec.Close();
                        }
                        else
                        {
                                if (Operators.ConditionalCompareObjectEqual(DeleteRec(ref PboSet), false, false))
                                    throw new Exception("Error PbsDelete " + PBS.errorMessage);
                            }
                        
                        }
 
                }
                 return true;
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                PBS.errorMessage = ex.Message;
                // The recordset may still be null if the failure happened before the query opened.
                if (stktransrec != null)
                    stktransrec.Close();
                return false;
            }
        }

        //------------------------------------------------------------

        private bool DeleteCustOrdersDAO()
        {
            // Releases every outstanding order line of the slip in pbsO. It zeroes each line's
            // quantities and moves that quantity from the product's customer-order totals back
            // into local stock. Returns true without work when no PackSlip number is set.
            Microsoft.Office.Interop.Access.Dao.Recordset stktranset = null;
            try
            { 

                float quantity;

                string SQL;

                if (Conversion.Val(PBS.getO(pbsO,1,"PackSlip")) > 0)
                {
                        // Only lines with Ord above zero are touched, so a second call finds
                        // nothing left to release.
                        SQL = "PARAMETERS pID Text(255); SELECT * FROM stktrans WHERE ID = pID and Ord > 0 ";

                    QueryDef stktranqry = Pbodb.CreateQueryDef("", SQL);
                    // The line ID is "CO" followed by the trimmed slip number, for example
                    // "CO1234".
                    stktranqry.Parameters["pID"].Value = "CO" + Strings.Trim(PBS.getO(pbsO,1,"PackSlip"));
                    stktranset = stktranqry.OpenRecordset();

                    if (stktranset.RecordCount>0)
                    {
                        stktranset.MoveFirst();
                        while (!stktranset.EOF)
                        {

                            // The ordered quantity is captured before Ord is zeroed, because the
                            // product update below needs it.
                            quantity = (float)Conversion.Val(Operators.ConcatenateObject(stktranset.Fields["Ord"].Value, ""));

                            EditRec(ref stktranset);
                            stktranset.Fields["Ord"].Value = 0;
                            stktranset.Fields["Nett"].Value = 0;
                            stktranset.Fields["Supp"].Value = 0;
                            UpdateRec(ref stktranset);

                            // A part with no product record still has its line zeroed, but no
                            // stock totals change.
                            Prodset.Seek("=", Operators.ConcatenateObject(stktranset.Fields["Part"].Value, ""));
                            if (!Prodset.NoMatch)
                            {
                                EditRec(ref Prodset);
                                // For example, with Ord 3 and Price 10, CustOrdQty 5 becomes 2 and
                                // CustOrdVal drops by 30.
                                Prodset.Fields["CustOrdQty"].Value = Conversion.Val(Operators.ConcatenateObject(Prodset.Fields["CustOrdQty"].Value, "")) - quantity;
                                Prodset.Fields["CustOrdVal"].Value = Conversion.Val(Operators.ConcatenateObject(Prodset.Fields["CustOrdVal"].Value, "")) - quantity * Conversion.Val(Operators.ConcatenateObject(stktranset.Fields["Price"].Value, ""));
                                Prodset.Fields["LocalQty"].Value = Conversion.Val(Operators.ConcatenateObject(Prodset.Fields["LocalQty"].Value, "")) + quantity;
                                // LocalVal is recomputed from the whole LocalQty just assigned,
                                // not adjusted by the change. LocalQty 7 raised by 3 to 10 with
                                // AveCost 4 gives 40.
                                Prodset.Fields["LocalVal"].Value = Conversion.Val(Operators.ConcatenateObject(Prodset.Fields["LocalQty"].Value, "")) * Conversion.Val(Operators.ConcatenateObject(Prodset.Fields["AveCost"].Value, ""));
                                UpdateRec(ref Prodset);
                            }
                            stktranset.MoveNext();
                        }

                    }
                    stktranset.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodInfo.GetCurrentMethod().Name, ex.Message);
                PBS.errorMessage = ex.Message;
                if (stktranset != null)
                    stktranset.Close();
                return false;
            }
        }

        /// <summary>
        /// Without consignment, returns the product's InStkQty. With consignment, "ALL" in any
        /// letter case sums the part across areas, and any other non-empty area reads that single
        /// part-and-area record. An empty area, or a record that is not found, returns 0.
        /// </summary>
        public float getInStkQtyDAO(string CGPart, string Area, bool CsgnYN)
        {
            float getInStkQty = 0;

            if (!CsgnYN)
            {
                Prodset.Seek("=",CGPart);
                if (!Prodset.NoMatch)
                    getInStkQty = (float)Conversion.Val(Operators.ConcatenateObject(Prodset.Fields["InStkQty"].Value, ""));
            }
            else
            {

                if (Strings.UCase(Area) == "ALL")
                {
                    // Seeking at least the part with a null area positions CsgnSet on the first
                    // record for that part in its two-key index.
                    CsgnSet.Seek(">=", CGPart, System.DBNull.Value);
                    if (!CsgnSet.NoMatch)
                    {
                        // The loop ends at the first record whose trimmed part differs, so only
                        // this part's consignment rows are summed.
                        while (Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(CsgnSet.Fields["Part"].Value, ""))) == Strings.Trim(CGPart))
                        {
                            // Areas whose code contains "#" are never counted.
                            if (Strings.InStr(Conversions.ToString(CsgnSet.Fields["Area"].Value), "#") == 0)
                            {
                                CsgnAreaSet.Seek("=", CsgnSet.Fields["Area"].Value);
                                if (!CsgnAreaSet.NoMatch)
                                {
                                    // Areas marked Exclude, and areas with no CsgnAreaSet record,
                                    // add nothing to the total.
                                    if (Operators.ConditionalCompareObjectEqual(CsgnAreaSet.Fields["Exclude"].Value, false, false))
                                        getInStkQty = (float)(getInStkQty + Conversion.Val(Operators.ConcatenateObject(CsgnSet.Fields["InStkQty"].Value, "")));
                                }
                            }
                            CsgnSet.MoveNext();
                            // EOF is checked right after MoveNext, so the loop condition never
                            // reads fields past the last record.
                            if (CsgnSet.EOF) break;
                        }
                    }
                }
                else if (Operators.CompareString(Area, "", false) > 0)
                {
                    // This takes the Area value as given, without the case change applied to
                    // "ALL".
                    CsgnSet.Seek("=", CGPart, Area);
                    if (!CsgnSet.NoMatch)
                        getInStkQty = (float)Conversion.Val(Operators.ConcatenateObject(CsgnSet.Fields["InStkQty"].Value, ""));
                }
            }

            return getInStkQty;

        }


    }   //end class
}   //end namespace
