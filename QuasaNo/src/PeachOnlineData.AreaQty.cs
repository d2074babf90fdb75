/*
 * Builds text snippets that describe a product's stock quantities, as nested quoted arrays or as
 * JSON-style objects, from DAO table recordsets or ADO.NET rows, and counts a product's
 * alternative supplier parts with a SQL query. The recordset-based builders share one pattern.
 * They Seek the per-area recordset to the first row for the current product's Part, then walk
 * forward with MoveNext until the trimmed Part changes. The caller must therefore supply a
 * table-type recordset whose current index leads with the part. Each of these builders leaves that
 * recordset's cursor past the product's rows, and formatN1 renders every quantity.
 */
using System.Data;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Dao = Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        /// <summary>
        /// Whole numbers come back without decimals and everything else with one decimal. For
        /// example, 5 gives "5", while 2.5 fails the Int test and gives "2.5". Conversion.Int
        /// floors, so a negative fraction such as -1.5 also takes the one-decimal branch.
        /// </summary>
        internal string formatN1(object v)
        {
            // Val reads only the leading number of the value's text, so text with no leading
            // number becomes 0.
            if (Conversion.Val(v) == Conversion.Int(Conversion.Val(v)))
                return Strings.Format(Conversion.Val(v), "#######0");
            else
                return Strings.Format(Conversion.Val(v), "######0.0");
        }

        /// <summary>
        /// The result is a bracketed array of arrays. With an area, it holds a header row plus one
        /// row per non-blank area of the part in prodcsgnset. Without an area, it holds four
        /// label/value pairs taken from ps. ps is only read, but prodcsgnset's position is changed.
        /// </summary>
        internal string createAreaQty(string WHArea, ref Dao.Recordset ps, ref Dao.Recordset prodcsgnset)
        {
            string c = "[";
            // A CompareString result greater than zero against "" is true for any non-empty
            // string, so this selects the per-area layout.
            if (Operators.CompareString(WHArea, "", false) > 0)
            {
                // Seeking ">=" with the part and an empty second key lands on the first index
                // entry for that part, or on a later part if this one has no entries.
                prodcsgnset.Seek(">=", Operators.ConcatenateObject(ps.Fields["Part"].Value, ""), "");
                // If the seek lands on a later part, NoMatch is still false and the header is
                // written before the loop breaks, giving "[['Area','In Stk','Avail']]". The result
                // stays "[]" only when no key at or after the part exists.
                if (!prodcsgnset.NoMatch)
                {
                    c += "['Area','In Stk','Avail']";
                    while (!prodcsgnset.EOF)
                    {
                        // Index order keeps a part's rows together, so the first row with a
                        // different trimmed Part ends the product's block.
                        if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(prodcsgnset.Fields["Part"].Value, ""))), Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ps.Fields["Part"].Value, ""))), false) != 0)
                            break;

                        // Rows with a blank area are left out of the output, but MoveNext below
                        // still steps past them.
                        if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(prodcsgnset.Fields["Area"].Value, ""))), "", false) != 0)
                        {
                            // Each area row needs a leading comma because the header row always
                            // comes before it.
                            c += ",";
                            c += "[";
                            c = c + PBS.fnDlm(Conversions.ToString(Operators.ConcatenateObject(prodcsgnset.Fields["Area"].Value, ""))) + ",";
                            // Concatenating with "" turns a null field into an empty string, which
                            // Val reads as 0.
                            c = c + PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(prodcsgnset.Fields["Instkqty"].Value, "")))) + ",";
                            // Available is in-stock less customer-order and JC-order quantities.
                            // For example, 10 - 3 - 2.5 = 4.5 renders as "4.5", and 10 - 3 - 2 = 5
                            // renders as "5". Negative results are kept as they are.
                            c += PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(prodcsgnset.Fields["Instkqty"].Value, "")) - Conversion.Val(Operators.ConcatenateObject(prodcsgnset.Fields["CustOrdQty"].Value, "")) - Conversion.Val(Operators.ConcatenateObject(prodcsgnset.Fields["JCOrdQty"].Value, ""))));
                            c += "]";
                        }
                        prodcsgnset.MoveNext();
                    }
                }
            }
            else
            {
                if (Operators.CompareString(c, "[", false) > 0)
                    c += ",";
                // The totals layout reads the product row itself and gives "[['In
                // Stk',n],['C/Ord',n],['BkOrd',n],['S/Ord',n]]", always in that order.
                c += "[";
                c += "'In Stk',";
                c += PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(ps.Fields["Instkqty"].Value, ""))));
                c += "]";
                c += ",";
                c += "[";
                c += "'C/Ord',";
                c += PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(ps.Fields["CustOrdQty"].Value, ""))));
                c += "]";
                c += ",";
                c += "[";
                c += "'BkOrd',";
                c += PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(ps.Fields["BkOrdQty"].Value, ""))));
                c += "]";
                c += ",";
                c += "[";
                c += "'S/Ord',";
                c += PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(ps.Fields["SuppOrdQty"].Value, ""))));
                c += "]";
            }
            // This closes the outer array opened at the start, in both layouts.
            c += "]";
            return c;
        }

        /// <summary>
        /// Returns a JSON array with one object (area, instkqty, available) for each area of the
        /// part that csgnset marks as neither excluded nor disabled. It returns "" rather than "[]"
        /// when WHArea is empty or no area qualifies.
        /// </summary>
        internal string createAreaQtyNonExclJSON(string WHArea, ref Dao.Recordset ps, ref Dao.Recordset prodcsgnset, Dao.Recordset csgnset)
        {
            if (Operators.CompareString(WHArea, "", false) == 0)
                return "";

            string c = "";
            prodcsgnset.Seek(">=", Operators.ConcatenateObject(ps.Fields["Part"].Value, ""), "");
            if (!prodcsgnset.NoMatch)
            {
                while (!prodcsgnset.EOF)
                {
                    if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(prodcsgnset.Fields["Part"].Value, ""))), Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ps.Fields["Part"].Value, ""))), false) != 0)
                        break;

                    if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(prodcsgnset.Fields["Area"].Value, ""))), "", false) != 0)
                    {
                        // Looks up the area's own record by its trimmed name using csgnset's
                        // current index. An area with no record there is left out.
                        csgnset.Seek("=", Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(prodcsgnset.Fields["Area"].Value, ""))));
                        if (!csgnset.NoMatch)
                        {
                            if (Conversions.ToBoolean(Operators.AndObject(Operators.CompareObjectEqual(csgnset.Fields["Exclude"].Value, false, false), Operators.CompareObjectEqual(csgnset.Fields["DisableArea"].Value, false, false))))
                            {
                                // The comma goes before every object except the first, so the list
                                // never starts or ends with a comma.
                                if (Operators.CompareString(c, "", false) > 0)
                                    c += ",";
                                c += "{";
                                c += PBS.fnQ("area") + ":" + PBS.fnQ(Conversions.ToString(Operators.ConcatenateObject(prodcsgnset.Fields["Area"].Value, ""))) + ",";
                                // Quantities are not passed through PBS.fnQ, unlike the keys and
                                // the area name, so they are written as bare numbers.
                                c += PBS.fnQ("instkqty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(prodcsgnset.Fields["Instkqty"].Value, ""))) + ",";
                                c += PBS.fnQ("available") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(prodcsgnset.Fields["Instkqty"].Value, "")) - Conversion.Val(Operators.ConcatenateObject(prodcsgnset.Fields["CustOrdQty"].Value, "")) - Conversion.Val(Operators.ConcatenateObject(prodcsgnset.Fields["JCOrdQty"].Value, "")));
                                c += "}";
                            }
                        }
                    }
                    prodcsgnset.MoveNext();
                }
            }

            // Brackets are added only around a non-empty list, so "[]" is never returned.
            if (Operators.CompareString(c, "", false) > 0)
                c = "[" + c + "]";
            return c;
        }

        /// <summary>
        /// Counts distinct supplier part and supplier code pairs in prodalt whose suppprod is the
        /// given part. By default, pairs whose supplier part equals the part itself are not
        /// counted. A blank part returns 0 without running a query.
        /// </summary>
        internal int getProdAltCount(string Part, Dao.Database pbsdb, bool excludeSelfYN = true)
        {
            if (Operators.CompareString(xTrim(Part), "", false) == 0)
                return 0;

            int count = 0;
            // Single quotes in the part are doubled so they stay inside the SQL string literal.
            // The part is trimmed both here and in the exclusion clause.
            string strSql = "Select distinct supppart,suppcode from prodalt where suppprod ='" + Strings.Trim(Part).Replace("'", "''") + "' ";
            if (excludeSelfYN)
                strSql = strSql + " and supppart <>'" + Strings.Trim(Part).Replace("'", "''") + "' ";
            Dao.Recordset rs = pbsdb.OpenRecordset(strSql);
            // DAO's RecordCount counts only the rows visited so far, so a nonzero value only shows
            // that the set is not empty. MoveLast visits every row, so RecordCount then holds the
            // full total.
            if (rs.RecordCount > 0)
            {
                rs.MoveLast(0);
                rs.MoveFirst();
                count = rs.RecordCount;
            }
            // The recordset is closed before returning on both the empty and the non-empty path.
            rs.Close();
            return count;
        }

        /// <summary>
        /// Produces the same layouts as createAreaQty, but drvArea supplies the per-area rows and
        /// drProduct the totals. Every element of drvArea is written, including blank areas, with
        /// no Part check, so the caller must pass only this product's rows. An empty array still
        /// yields the header row alone.
        /// </summary>
        internal string createAreaQtyDRV(string WHArea, DataRow drProduct, DataRowView[] drvArea)
        {
            string c = "[";
            if (Operators.CompareString(WHArea, "", false) > 0)
            {
                c += "['Area','In Stk','Avail']";
                foreach (DataRowView drv in drvArea)
                {
                    c += ",";
                    c += "[";
                    c = c + PBS.fnDlm(Conversions.ToString(drv["Area"])) + ",";
                    c = c + PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(drv["Instkqty"], "")))) + ",";
                    c += PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(drv["Instkqty"], "")) - Conversion.Val(Operators.ConcatenateObject(drv["CustOrdQty"], "")) - Conversion.Val(Operators.ConcatenateObject(drv["JCOrdQty"], ""))));
                    c += "]";
                }
            }
            else
            {
                if (Operators.CompareString(c, "[", false) > 0)
                    c += ",";
                // The labels and their order match the recordset version, so both builders produce
                // interchangeable strings.
                c += "[";
                c += "'In Stk',";
                c = c + PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(drProduct["Instkqty"], ""))));
                c += "]";
                c += ",";
                c += "[";
                c += "'C/Ord',";
                c = c + PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(drProduct["CustOrdQty"], ""))));
                c += "]";
                c += ",";
                c += "[";
                c += "'BkOrd',";
                c = c + PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(drProduct["BkOrdQty"], ""))));
                c += "]";
                c += ",";
                c += "[";
                c += "'S/Ord',";
                c = c + PBS.fnDlm(formatN1(Conversion.Val(Operators.ConcatenateObject(drProduct["SuppOrdQty"], ""))));
                c += "]";
            }
            c += "]";
            return c;
        }

        /// <summary>
        /// Returns the full stock record for the single area WHArea of the part as a JSON object.
        /// The area match ignores case and surrounding spaces. The result is "" when WHArea is
        /// blank or no row matches.
        /// </summary>
        internal string createAreaDetails(string WHArea, ref Dao.Recordset productSet, ref Dao.Recordset ProdCsgnset)
        {
            string c = "";
            if (Operators.CompareString(WHArea, "", false) > 0)
            {
                ProdCsgnset.Seek(">=", Operators.ConcatenateObject(productSet.Fields["Part"].Value, ""), "");
                if (!ProdCsgnset.NoMatch)
                {
                    while (!ProdCsgnset.EOF)
                    {
                        if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["Part"].Value, ""))), Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(productSet.Fields["Part"].Value, ""))), false) != 0)
                            break;

                        // Rows for other areas are passed over, but the walk runs to the end of
                        // the part's block. Every matching row is appended back to back, with no
                        // separator or enclosing brackets.
                        if (Operators.CompareString(Strings.Trim(Strings.UCase(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["Area"].Value, "")))), Strings.Trim(Strings.UCase(WHArea)), false) == 0)
                        {
                            c += "{";
                            c += PBS.fnQ("Area") + ":" + PBS.fnQ(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["Area"].Value, ""))) + ",";
                            // Quantities are written as bare numbers through formatN1, while the
                            // location and date fields further down are trimmed text passed
                            // through PBS.fnQ.
                            c += PBS.fnQ("InStkQty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["Instkqty"].Value, ""))) + ",";
                            c += PBS.fnQ("CustOrdQty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["CustOrdQty"].Value, ""))) + ",";
                            c += PBS.fnQ("SuppOrdQty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["SuppOrdQty"].Value, ""))) + ",";
                            c += PBS.fnQ("BkOrdQty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["BkOrdQty"].Value, ""))) + ",";
                            c += PBS.fnQ("JCOrdQty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["JCOrdQty"].Value, ""))) + ",";
                            // Available uses the in-stock minus customer-order minus JC-order
                            // rule, so supplier-order and back-order quantities are not
                            // subtracted.
                            c += PBS.fnQ("Available") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["Instkqty"].Value, "")) - Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["CustOrdQty"].Value, "")) - Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["JCOrdQty"].Value, ""))) + ",";
                            c += PBS.fnQ("SuppCsgnQty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["SuppCsgnQty"].Value, ""))) + ",";
                            c += PBS.fnQ("MinLvlQty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["MinLvlQty"].Value, ""))) + ",";
                            c += PBS.fnQ("MaxLvlQty") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["MaxLvlQty"].Value, ""))) + ",";
                            c += PBS.fnQ("AveSale") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["AveSale"].Value, ""))) + ",";
                            c += PBS.fnQ("SalQtyMtd") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["SalQtyMtd"].Value, ""))) + ",";
                            c += PBS.fnQ("SalQtyYtd") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["SalQtyYtd"].Value, ""))) + ",";
                            c += PBS.fnQ("SalQtyLY") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["SalQtyLY"].Value, ""))) + ",";
                            c += PBS.fnQ("UseQtyMtd") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["UseQtyMtd"].Value, ""))) + ",";
                            c += PBS.fnQ("UseQtyYtd") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["UseQtyYtd"].Value, ""))) + ",";
                            c += PBS.fnQ("UseQtyLY") + ":" + formatN1(Conversion.Val(Operators.ConcatenateObject(ProdCsgnset.Fields["UseQtyLY"].Value, ""))) + ",";
                            c += PBS.fnQ("Location") + ":" + PBS.fnQ(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["Location"].Value, "")))) + ",";
                            c += PBS.fnQ("FPurDate") + ":" + PBS.fnQ(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["FPurDate"].Value, "")))) + ",";
                            c += PBS.fnQ("LPurDate") + ":" + PBS.fnQ(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["LPurDate"].Value, "")))) + ",";
                            c += PBS.fnQ("FSaleDate") + ":" + PBS.fnQ(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["FSaleDate"].Value, "")))) + ",";
                            c += PBS.fnQ("LSaleDate") + ":" + PBS.fnQ(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["LSaleDate"].Value, "")))) + ",";
                            // The last field has no trailing comma before the closing brace.
                            c += PBS.fnQ("STUpdated") + ":" + PBS.fnQ(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(ProdCsgnset.Fields["STUpdated"].Value, ""))));
                            c += "}";
                        }
                        ProdCsgnset.MoveNext();
                    }
                }
            }
            return c;
        }
    }
}
