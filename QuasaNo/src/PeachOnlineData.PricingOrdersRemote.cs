using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        /// <summary>
        /// price less disc percent, to the cent; with a tax rate the amount without tax is rounded
        /// to the cent, the tax put back and the result rounded to the cent.
        /// </summary>
        internal double CalcTaxPrice(double price, string disc, float taxRate)
        {
            double result = price * (100 - Conversion.Val(disc)) / 100;
            if (taxRate > 0)
                return Rounding(Rounding(result / (100 + taxRate) * 100, 0.01) * (100 + taxRate) / 100, 0.01);
            return Rounding(result, 0.01);
        }

        /// <summary>"N" or "" to the cent, "D" to the dollar, a number n to the nearest n cents.</summary>
        internal double MURound(double value, string roundTo)
        {
            roundTo = Strings.UCase(Strings.Trim(roundTo));
            if (roundTo == "D")
                return Rounding(value, 1);
            if (Conversion.Val(roundTo) > 0)
                return Rounding(value, Conversion.Val(roundTo) / 100);
            return Rounding(value, 0.01);
        }

        /// <summary>
        /// The price of the customer's level: A to F choose Price1 to Price6 of the product, G to K
        /// count as A; a level whose price is 0 keeps price.
        /// </summary>
        internal double CalcPrice(string priceLvl, double price, Recordset info, Recordset prod, Recordset cust, Recordset pbsInfo, Recordset busInfo, float qty, string priceDate, bool flag)
        {
            string level = Strings.UCase(Strings.Left(Strings.Trim(priceLvl), 1));
            if (Operators.CompareString(level, "F", false) > 0 & Operators.CompareString(level, "L", false) < 0)
                level = "A";
            CustomerPLvl = "";
            int n = Strings.InStr("ABCDEF", level);
            if (level != "" && n > 0 && Conversion.Val(Operators.ConcatenateObject(prod.Fields["Price" + n].Value, "")) > 0)
            {
                price = Conversion.Val(Operators.ConcatenateObject(prod.Fields["Price" + n].Value, ""));
                CustomerPLvl = level;
            }
            basePrice = Rounding(price, 0.01);
            return basePrice;
        }

        /// <summary>
        /// The lowest price of the customer's special price rows (GetRows over CustCode, Group,
        /// SubGroup, Disc, GrpPrice, Part, Price, QtyPrice, RefPrice, StartDate, EndDate, PromoCode,
        /// Brand) that hold the pricing date and whose QtyPrice is not above qty; 0 when none.
        /// </summary>
        internal double SpecPriceArray(string priceLvl, string price, Recordset info, Recordset prod, Recordset cust, Recordset pbsInfo, Recordset busInfo, object rows, int qty, int rowCount, string priceDate, bool flag)
        {
            object[,] r = (object[,])rows;
            DateTime pricingDate = Information.IsDate(priceDate) ? Conversions.ToDate(priceDate) : Conversions.ToDate(info.Fields["PbsDate"].Value);
            string part = xTrim(prod.Fields["Part"].Value);
            double best = 0, bestRef = 0;
            for (int i = 0; i < rowCount && i <= r.GetUpperBound(1); i++)
            {
                if (Information.IsDate(r[9, i]) && DateTime.Compare(pricingDate, Conversions.ToDate(r[9, i])) < 0)
                    continue;
                if (Information.IsDate(r[10, i]) && DateTime.Compare(pricingDate, Conversions.ToDate(r[10, i])) > 0)
                    continue;
                double disc = PBS.xVal(r[3, i]);
                double qtyPrice = PBS.xVal(r[7, i]);
                double p;
                bool fromDisc = true;
                if (string.Equals(xTrim(r[5, i]), part, StringComparison.OrdinalIgnoreCase))
                {
                    p = Rounding(Conversion.Val(price) * (100 - disc) / 100, 0.01);
                    if (PBS.xVal(r[6, i]) > 0)
                    {
                        p = PBS.xVal(r[6, i]);
                        fromDisc = false;
                    }
                    if (qtyPrice > 0)
                        QtyPriceLevels += (QtyPriceLevels == "" ? "" : ",") + Conversions.ToString(qtyPrice) + "@" + Conversions.ToString(p);
                }
                else
                {
                    int n = Strings.InStr("ABCDEF", Strings.UCase(xTrim(r[4, i])));
                    double levelPrice = xTrim(r[4, i]).Length == 1 && n > 0 ? PBS.xVal(prod.Fields["Price" + n].Value) : Conversion.Val(price);
                    p = Rounding(levelPrice * (100 - disc) / 100, 0.01);
                }
                if (qtyPrice > qty || p <= 0 || (best > 0 && p >= best))
                    continue;
                best = p;
                bestRef = PBS.xVal(r[8, i]);
                CustomerDisc = fromDisc ? xTrim(r[3, i]) : "";
            }
            if (bestRef > 0)
                CRefPrice = bestRef;
            return best;
        }

        /// <summary>The current record as one JSON object.</summary>
        internal string createJSONFromRecordSet(ref Recordset rs, bool x)
        {
            string c = "";
            for (int i = 0; i < rs.Fields.Count; i++)
            {
                object v = rs.Fields[i].Value;
                string s;
                if (v == null || v is DBNull) s = "null";
                else if (v is bool) s = (bool)v ? "true" : "false";
                else if (v is string || v is DateTime) s = PBS.fnQ(Conversions.ToString(v));
                else s = Conversions.ToString(v);
                c += (i > 0 ? "," : "") + PBS.fnQ(rs.Fields[i].Name) + ":" + s;
            }
            return "{" + c + "}";
        }

        internal string UpdateCustomerOrderDX(string dx, string DBLocation)
        {
            UpdateInvoice invUpdate = new UpdateInvoice();
            return invUpdate.UpdateCustomerOrderDX(dx, DBLocation);
        }

        /// <summary>The rows of sql in dbPath\dbName on another server, as DX, or "!" + the error.</summary>
        internal string getRemotePbsDataDX(string sql, string dbPath, string dbName, string server)
        {
            return postRemoteSQL("GetPBSDataDX", sql, dbPath, dbName, server);
        }

        /// <summary>Runs the update sql on dbPath\dbName of another server: its answer, or "!" + the error.</summary>
        internal string updateRemoteSQL(string sql, string dbPath, string dbName, string server)
        {
            return postRemoteSQL("updateSQL", sql, dbPath, dbName, server);
        }

        private string postRemoteSQL(string f, string sql, string dbPath, string dbName, string server)
        {
            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    wc.Proxy = null;
                    wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    wc.Headers.Add("User-Agent", "PBSWS");
                    return wc.UploadString(setProtocol(server + "/peachonline/peachonlineserver.aspx"), "f=" + f + "&sql=" + System.Net.WebUtility.UrlEncode(sql)
                        + "&dbLocation=" + System.Net.WebUtility.UrlEncode(dbPath) + "&dbName=" + System.Net.WebUtility.UrlEncode(dbName));
                }
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }

        /// <summary>
        /// pbs.mdb or pbo.mdb gone after an optimise that did not finish: each missing one is restored from the
        /// copy the optimise leaves beside it (pbs.bak, pbo.bak); "" when both are there again.
        /// </summary>
        internal string recoverDatabases(string dbLocation)
        {
            try
            {
                foreach (string name in new[] { "pbs", "pbo" })
                {
                    string mdb = dbLocation + "\\" + name + ".mdb";
                    if (!System.IO.File.Exists(mdb) && System.IO.File.Exists(dbLocation + "\\" + name + ".bak"))
                        System.IO.File.Copy(dbLocation + "\\" + name + ".bak", mdb);
                    if (!System.IO.File.Exists(mdb))
                        return "!Database not found: " + name + ".mdb";
                }
                return "";
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }
    }
}
