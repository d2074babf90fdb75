/*
 * Posts trading transactions from PBSTrans into GLTrans as three balancing entries each (debtors,
 * sales and GST), and derives account balances from the latest GLOB opening balance plus the
 * GLTrans entries after it. GLPost writes the entries, marks each transaction posted, then has
 * UpdateGLBalance recompute only the codes it touched, which calls calcGLBalance and stores
 * GL.Balance. CreateGLOB turns a computed balance into a new opening balance; GLReBuild removes
 * and reposts trading entries in a date range before recomputing every balance. Each helper opens
 * and closes its own database, so no connection is shared between calls. The string-returning
 * public methods report failure as "!" followed by the message instead of throwing.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    /// <summary>
    /// The general ledger: posts trading transactions (PBSTrans of type IE, TI and JN) to GLTrans
    /// and works out GL balances from the opening balances in GLOB.
    /// </summary>
    public class UpdateGL
    {
        public string dbLocation = "";
        private DBEngine DBEngine = new DBEngine();
        /// <summary>
        /// Appended to the connect string by OpenDB; read once per instance from the dbPwd app
        /// setting.
        /// </summary>
        private string dbPwd = System.Configuration.ConfigurationManager.AppSettings["dbPwd"] ?? "";

        private Database OpenDB(string DBLocation)
        {
            // The database is pbs.mdb inside the given folder, opened non-exclusive and not
            // read-only.
            return DBEngine.OpenDatabase(DBLocation + "\\pbs.mdb", false, false, ";pwd=" + dbPwd);
        }

        // A PARAMETERS query with its values in the order declared.
        private static QueryDef Query(Database db, string sql, params object[] values)
        {
            QueryDef qd = db.CreateQueryDef("", sql);
            // Values are bound by position, so callers must pass them in the order the PARAMETERS
            // clause declares them.
            for (int i = 0; i < values.Length; i++)
                qd.Parameters[i].Value = values[i];
            return qd;
        }

        private static void AddEntry(Database db, string GLCode, object trnDate, double amount, string trnID)
        {
            // Source 'T' marks an entry as trading; GLReBuild deletes only entries with this
            // source, so entries from other sources survive a rebuild.
            Query(db, "PARAMETERS pCode Text(255), pDate DateTime, pAmount Double, pID Text(255); Insert into GLTrans (GLCode, TrnDate, Amount, TrnID, Source) values (pCode, pDate, pAmount, pID, 'T')",
                GLCode, trnDate, amount, trnID).Execute();
        }

        /// <summary>
        /// Posts the unposted trading transactions in date order (only trnID when given, at most
        /// maxRecords when above 0), then updates the balances it touched.
        /// </summary>
        public string GLPost(string DBLocation, string trnID, int maxRecords)
        {
            try
            {
                Database db = OpenDB(DBLocation);
                // Only the first BusInfo row is read, so the three control accounts stay fixed for
                // the whole run.
                Recordset bus = db.OpenRecordset("Select DebtorsGL, SalesGL, GSTGL from BusInfo");
                string debtorsGL = PBS.xTrim(bus.Fields["DebtorsGL"].Value);
                string salesGL = PBS.xTrim(bus.Fields["SalesGL"].Value);
                string gstGL = PBS.xTrim(bus.Fields["GSTGL"].Value);
                bus.Close();
                // An empty pID matches every row (a null trnID is turned into "" first); ordering
                // by date then ID makes a maxRecords limit post the earliest transactions first.
                Recordset trans = Query(db, "PARAMETERS pID Text(255); Select ID, TrnDate, Total, SalesTax, GLCode, GLPosted from PBSTrans where (TrnType = 'IE' or TrnType = 'TI' or TrnType = 'JN') and (GLPosted = False or GLPosted is null) and (pID = '' or ID = pID) order by TrnDate, ID",
                    trnID ?? "").OpenRecordset();
                // Case-insensitive, so codes that differ only in case are recalculated once.
                HashSet<string> touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int posted = 0;
                // A maxRecords of 0 or less means no limit.
                while (!trans.EOF && (maxRecords <= 0 || posted < maxRecords))
                {
                    double total = PBS.xVal(trans.Fields["Total"].Value);
                    double tax = PBS.xVal(trans.Fields["SalesTax"].Value);
                    string salesCode = PBS.xTrim(trans.Fields["GLCode"].Value);
                    // A transaction with a blank GLCode falls back to the BusInfo sales account.
                    if (salesCode == "")
                        salesCode = salesGL;
                    string id = PBS.xTrim(trans.Fields["ID"].Value);
                    object trnDate = trans.Fields["TrnDate"].Value;
                    // Example: Total 115 and SalesTax 15 give debtors +115, sales -100 and GST
                    // -15, which sum to zero.
                    AddEntry(db, debtorsGL, trnDate, total, id);
                    AddEntry(db, salesCode, trnDate, -(total - tax), id);
                    AddEntry(db, gstGL, trnDate, -tax, id);
                    touched.Add(debtorsGL);
                    touched.Add(salesCode);
                    touched.Add(gstGL);
                    // No database transaction wraps these steps, so if a later call fails,
                    // transactions already handled stay posted and marked.
                    trans.Edit();
                    trans.Fields["GLPosted"].Value = true;
                    trans.Update();
                    posted++;
                    trans.MoveNext();
                }
                trans.Close();
                db.Close();
                // Balances are updated only after this connection is closed; each one opens its
                // own.
                foreach (string code in touched)
                    UpdateGLBalance(DBLocation, code);
                return "Success";
            }
            catch (Exception ex)
            {
                // Callers detect failure by the leading "!", as GLReBuild does.
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }

        /// <summary>
        /// The latest opening balance of GLCode dated on or before date, plus its entries from that
        /// opening date up to date (that day's own only with includeDay).
        /// </summary>
        public double calcGLBalance(string DBLocation, string GLCode, string date, bool includeDay)
        {
            // The string is parsed with VB date rules; an unparseable date throws here, because
            // this method catches nothing.
            return calcGLBalance(DBLocation, GLCode, Conversions.ToDate(date), includeDay);
        }

        private double calcGLBalance(string DBLocation, string GLCode, DateTime date, bool includeDay)
        {
            Database db = OpenDB(DBLocation);
            double balance = 0;
            // With no opening balance, from stays at MinValue, so every entry counts and the
            // balance starts at zero.
            DateTime from = DateTime.MinValue;
            // Top 1 in descending date order selects the latest opening balance dated on or before
            // the given date.
            Recordset ob = Query(db, "PARAMETERS pCode Text(255), pDate DateTime; Select top 1 OBDate, Amount from GLOB where GLCode = pCode and OBDate <= pDate order by OBDate desc",
                GLCode, date).OpenRecordset();
            if (!ob.EOF)
            {
                from = Conversions.ToDate(ob.Fields["OBDate"].Value);
                balance = PBS.xVal(ob.Fields["Amount"].Value);
            }
            ob.Close();
            // Every entry of the code is loaded and filtered here on date parts only, so times of
            // day are ignored.
            Recordset entries = Query(db, "PARAMETERS pCode Text(255); Select TrnDate, Amount from GLTrans where GLCode = pCode", GLCode).OpenRecordset();
            while (!entries.EOF)
            {
                DateTime day = Conversions.ToDate(entries.Fields["TrnDate"].Value).Date;
                // Example: an opening balance dated 1 July and a date of 10 July with includeDay
                // false count entries from 1 to 9 July. Entries on the opening date itself count,
                // and the 10th is left out.
                if (day >= from.Date && (day < date.Date || (includeDay && day == date.Date)))
                    balance += PBS.xVal(entries.Fields["Amount"].Value);
                entries.MoveNext();
            }
            entries.Close();
            db.Close();
            // Rounded to 0.01 by PBS.Rounding.
            return PBS.Rounding(balance, 0.01);
        }

        private List<string> GLCodes(string DBLocation, string codes)
        {
            List<string> list = new List<string>();
            // Any other non-blank value is taken as a single code, trimmed, and is not checked
            // against GL.
            if (Strings.UCase(Strings.Trim(codes)) != "ALL" && Strings.Trim(codes) != "")
            {
                list.Add(Strings.Trim(codes));
                return list;
            }
            Database db = OpenDB(DBLocation);
            Recordset gl = db.OpenRecordset("Select GLCode from GL order by GLCode");
            while (!gl.EOF)
            {
                list.Add(PBS.xTrim(gl.Fields["GLCode"].Value));
                gl.MoveNext();
            }
            gl.Close();
            db.Close();
            return list;
        }

        /// <summary>GL.Balance of GLCode (every code for "ALL" or "") from its opening balance and all its entries.</summary>
        public string UpdateGLBalance(string DBLocation, string GLCode)
        {
            try
            {
                foreach (string code in GLCodes(DBLocation, GLCode))
                {
                    // MaxValue with includeDay counts every entry from the latest opening balance
                    // onward.
                    double balance = calcGLBalance(DBLocation, code, DateTime.MaxValue, true);
                    Database db = OpenDB(DBLocation);
                    // A code with no GL row updates nothing, and no error is raised.
                    Query(db, "PARAMETERS pBalance Double, pCode Text(255); Update GL set Balance = pBalance where GLCode = pCode", balance, code).Execute();
                    db.Close();
                }
                return "Success";
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }

        /// <summary>
        /// For each code ("ALL": every code) the opening balance as at fromDate, replacing a GLOB
        /// row of the same code and date.
        /// </summary>
        public string CreateGLOB(string DBLocation, string fromDate, string codes)
        {
            try
            {
                DateTime obDate = Conversions.ToDate(fromDate).Date;
                foreach (string code in GLCodes(DBLocation, codes))
                {
                    // The day before with includeDay covers all entries up to the end of that day.
                    // For example, a fromDate of 1 January gives the balance through 31 December.
                    // An existing row dated obDate is later than this date, so it is never used to
                    // compute its own replacement.
                    double amount = calcGLBalance(DBLocation, code, obDate.AddDays(-1), true);
                    Database db = OpenDB(DBLocation);
                    // Deleting first means running again for the same code and date replaces the
                    // row instead of duplicating it.
                    Query(db, "PARAMETERS pCode Text(255), pDate DateTime; Delete from GLOB where GLCode = pCode and OBDate = pDate", code, obDate).Execute();
                    Query(db, "PARAMETERS pCode Text(255), pDate DateTime, pAmount Double; Insert into GLOB (GLCode, OBDate, Amount) values (pCode, pDate, pAmount)", code, obDate, amount).Execute();
                    db.Close();
                }
                return "Success";
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }

        /// <summary>
        /// With repostTrading the trading entries dated from fromDate to toDate (open-ended when
        /// toDate is "") are removed, only those of IE when salesOnly, their transactions marked
        /// unposted and posted again; then every balance is worked out again.
        /// </summary>
        public string GLReBuild(string DBLocation, string fromDate, bool repostTrading, string toDate, bool salesOnly)
        {
            try
            {
                if (repostTrading)
                {
                    DateTime from = Conversions.ToDate(fromDate).Date;
                    // A blank toDate leaves the range open-ended.
                    DateTime to = Strings.Trim(toDate) == "" ? DateTime.MaxValue.Date : Conversions.ToDate(toDate).Date;
                    string types = salesOnly ? "TrnType = 'IE'" : "(TrnType = 'IE' or TrnType = 'TI' or TrnType = 'JN')";
                    Database db = OpenDB(DBLocation);
                    // Every posted row of the chosen types is read, and the range test runs below
                    // on the date part only.
                    Recordset trans = db.OpenRecordset("Select ID, TrnDate, GLPosted from PBSTrans where " + types + " and GLPosted = True");
                    while (!trans.EOF)
                    {
                        DateTime day = Conversions.ToDate(trans.Fields["TrnDate"].Value).Date;
                        if (day >= from && day <= to)
                        {
                            // Only trading entries of this transaction are removed; entries from
                            // other sources stay.
                            Query(db, "PARAMETERS pID Text(255); Delete from GLTrans where Source = 'T' and TrnID = pID", PBS.xTrim(trans.Fields["ID"].Value)).Execute();
                            trans.Edit();
                            trans.Fields["GLPosted"].Value = false;
                            trans.Update();
                        }
                        trans.MoveNext();
                    }
                    trans.Close();
                    db.Close();
                    // GLPost posts every unposted IE, TI and JN transaction, whatever its date,
                    // even when salesOnly is set.
                    string posted = GLPost(DBLocation, "", 0);
                    // On a posting error, the message is returned before any balances are
                    // recomputed.
                    if (Strings.Left(posted, 1) == "!")
                        return posted;
                }
                // Without repostTrading, this is the only step: every GL balance is recomputed.
                return UpdateGLBalance(DBLocation, "ALL");
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }

        /// <summary>GLReBuild reposting every trading type.</summary>
        public string GLRepostTrading(string DBLocation, string fromDate, string toDate)
        {
            // Reposts all trading types, not just IE, in the given range.
            return GLReBuild(DBLocation, fromDate, true, toDate, false);
        }
    }
}
