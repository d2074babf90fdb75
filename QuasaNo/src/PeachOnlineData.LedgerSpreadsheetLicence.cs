/*
 * Hands general-ledger work to a new UpdateGL on every call, so no ledger state carries from one
 * call to the next. saveExcelFileDX turns delimited DX text into a one-sheet GemBox workbook. The
 * licence pair extends or checks the software licence date held in pbs.mdb. updatev12Licence reads
 * the customer's record from a remote licensing service and checks the user count, the name and
 * the account's standing. It then builds an eight-digit code from the first three characters of
 * Info.Name, the new expiry date and MaxUsers, stores it locally and writes it back remotely.
 * updatePinCode rebuilds the same code for a typed "MMyy-code" PIN and accepts the PIN only on a
 * match; failures start with "!".
 */
using System;
using System.Linq;
using System.IO;
using System.Data;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access;
using Microsoft.Office.Interop.Access.Dao;
using System.Reflection;
using GemBox.Spreadsheet;
using System.Timers;
using System.Web;



namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        /// <summary>
        /// Each wrapper creates its own UpdateGL, so nothing survives between calls, and returns
        /// that object's result unchanged.
        /// </summary>
        internal string UpdateGLBalance(string DBLocation, string GLCode)
        {
            UpdateGL glUpdate = new UpdateGL();
            return glUpdate.UpdateGLBalance(DBLocation, GLCode);
        }

        internal string UpdateGLPost(string DBLocation, string trnID = "", int maxRecords = 0)
        {
            UpdateGL glUpdate = new UpdateGL();
            return glUpdate.GLPost(DBLocation, trnID, maxRecords);
        }

        /// <summary>
        /// Unlike the balance and post wrappers, the rebuild and repost paths also set dbLocation
        /// on the UpdateGL instance before the call, besides passing DBLocation as an argument.
        /// </summary>
        internal string GLRebuild(string DBLocation, string GLFromDate, bool repostTrading = false, string GLToDate = "", bool SalesOnly = false)
        {
            UpdateGL glUpdate = new UpdateGL();
            glUpdate.dbLocation = DBLocation;
            return glUpdate.GLReBuild(DBLocation, GLFromDate, repostTrading, GLToDate, SalesOnly);
        }

        internal string GLRePostTrading(string DBLocation, string GLFromDate, string GLToDate)
        {
            UpdateGL glUpdate = new UpdateGL();
            glUpdate.dbLocation = DBLocation;
            return glUpdate.GLRepostTrading(DBLocation, GLFromDate, GLToDate);
        }

        /// <summary>
        /// Always asks UpdateGL for the "ALL" scope; a caller cannot narrow it through this
        /// wrapper.
        /// </summary>
        internal string CreateGLOB(string DBLocation, string FromDate)
        {
            UpdateGL glUpdate = new UpdateGL();
            return glUpdate.CreateGLOB(DBLocation, FromDate, "ALL");
        }

        internal double calcGLBalance(string DBLocation, string GLCode, string GlDte, bool IncludeDay)
        {
            UpdateGL glUpdate = new UpdateGL();
            return glUpdate.calcGLBalance(DBLocation, GLCode, GlDte, IncludeDay);
        }

        /// <summary>
        /// Writes every field as text: each DX row becomes a worksheet row and each field a cell,
        /// starting at A1. Returns "Success", or "!" plus the exception message.
        /// </summary>
        internal string saveExcelFileDX(string dx, string fileName, string sheetName = "")
        {
            // The GemBox licence key is set on every call, before any ExcelFile is created.
            SpreadsheetInfo.SetLicense("GEMBOX-LICENSE-KEY");
            string[] arrRows;

            string[] arrColumns;
            int r;
            int c;
            ExcelFile xl = null;
            string strRetVal = "";

            string dxFieldSep = PBS.splitFields;
            string dxEndOfLine = PBS.splitRows;
            // Maps the transport tokens "~~", "~_" and "~|" to the PBS separators, which must be
            // one character each for the Convert.ToChar splits.
            dx = dx.Replace("~~", PBS.splitTables);
            dx = dx.Replace("~_", dxFieldSep);
            dx = dx.Replace("~|", dxEndOfLine);

            // This split sits outside the try, so a separator that is not a single character
            // throws to the caller instead of returning "!" text.
            arrRows = dx.Split(Convert.ToChar(dxEndOfLine));

            try
            {
                xl = new ExcelFile();
                // A null or empty sheet name falls back to "Sheet1".
                if (string.IsNullOrEmpty(sheetName)) sheetName = "Sheet1";
                ExcelWorksheet ws = xl.Worksheets.Add(sheetName);
                for (r = 0; r <= arrRows.Length - 1; r++)
                {
                    // Rows may hold different numbers of fields, and each row fills only as many
                    // cells as it has. Example: "a~_b~|c" gives A1=a, B1=b and A2=c.
                    arrColumns = arrRows[r].Split(Convert.ToChar(dxFieldSep));
                    for (c = 0; c <= arrColumns.Length - 1; c++)
                    {
                        ExcelCell ecl = ws.Cells[r, c];
                        ecl.Value = arrColumns[c];
                    }
                }

                xl.Save(fileName); ;
                strRetVal = "Success";
            }
            catch (Exception ex)
            {
                // Any failure while building or saving is logged with the class and method name
                // and returned with a leading "!".
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                strRetVal = "!" + ex.Message;
            }
            return strRetVal;
        }

        /// <summary>
        /// When a PIN is supplied, it only validates that PIN; otherwise it renews online. The
        /// remote checks run in order, and the first failure sets strRetVal, which stops the later
        /// steps. The result is also written to Licence.PBS in the database folder.
        /// </summary>
        internal string updatev12Licence(string DBlocation, string strPinCode)
        {
            string strData, useLoaned, d, strRetVal = "";
            DateTime pbsDate, licDate = new DateTime();
            object pinName;
            bool trnOK;
            int logUsers;
            // A non-empty PIN returns here, before any database or file is opened.
            if (!string.IsNullOrEmpty(strPinCode)) return Conversions.ToString(updatePinCode(DBlocation, strPinCode));
            Recordset sqlInfo;
            Recordset sqlPBSInfo;
            Recordset sqlCust;
            Database db;
            try
            {
                string webservice = "licensing.example:82";
                string licencesPath = @"p:\PeachAcc";
                // Opened writable (read-only argument false) because Info is edited further down.
                db = DBEngine.OpenDatabase(DBlocation + "\\pbs.mdb", false, false, ";pwd=" + dbPwd);
                sqlInfo = db.OpenRecordset("Info");
                sqlPBSInfo = db.OpenRecordset("PBSInfo");
                sqlCust = db.OpenRecordset("BusInfo");
                // Only the first record of Info, PBSInfo and BusInfo is read, so each of these
                // tables is used as a single row of settings.
                sqlInfo.MoveFirst();
                sqlPBSInfo.MoveFirst();
                sqlCust.MoveFirst();
                trnOK = false;


                // Marks the attempt in Licence.PBS before the service is contacted. The file is
                // written again with the outcome at the end, so an exception in between leaves
                // "Requesting Licence" there.
                FileStream fs = new FileStream(DBlocation + "\\Licence.PBS", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                StreamWriter m_streamWriter = new StreamWriter(fs);
                m_streamWriter.WriteLine("Requesting Licence");
                m_streamWriter.Flush();
                m_streamWriter.Close();
                fs.Close();


                // Without a PBSCustCode, nothing remote is tried and the method ends with the "Not
                // Updated" message.
                if (Strings.Trim(Conversions.ToString(sqlCust.Fields["PBSCustCode"].Value + "")) != "")
                {
                    string tableName = "pbs.mdb";
                    string sql = "";
                    pbsDate = new DateTime();
                    sql = "Select PbsDate from Info";
                    // The remote date is the reference for the overdue check and caps the local
                    // licence start date. If the call fails, pbsDate keeps its default DateTime
                    // value.
                    strData = getRemotePbsDataDX(sql, licencesPath, tableName, webservice);
                    if (Strings.Mid(strData, 1, 1) != "!")
                    {
                        DataTable dtable = CreateDataTableFromDX(strData);
                        if (Information.IsDate(dtable.Rows[0]["PbsDate"])) pbsDate = Conversions.ToDate(dtable.Rows[0]["PbsDate"]);
                    }
                    // Swaps '&' and '<' for '^' and '`', the reverse of the decoding POLXCheckPADX
                    // applies to its input, and doubles quotes before the code goes into SQL.
                    string strCustno = Strings.Trim(Conversions.ToString(sqlCust.Fields["PBSCustCode"].Value + "")).Replace("&", "^").Replace("<", "`").Replace("'", "''"); ;
                    sql = "Select FrtRate,CarModel,DelAd1,CrdLmt,Total,Days from Customer where CustCode ='" + strCustno + "'";
                    strData = getRemotePbsDataDX(sql, licencesPath, tableName, webservice);
                    // MaxUsers from PBSInfo must equal the remote CarModel, and it also feeds the
                    // licence code.
                    int mxUsers = (int)Math.Round(Conversion.Val(Conversions.ToString(sqlPBSInfo.Fields["MaxUsers"].Value + "")));
                    if (Strings.Mid(strData, 1, 1) != "!")
                    {
                        DataTable dtable = CreateDataTableFromDX(strData);
                        // A FrtRate of zero or less sets no message, so the caller gets the "Not
                        // Updated" text.
                        if (Conversion.Val(dtable.Rows[0]["FrtRate"]) > 0)
                        {
                            // Checks stop at the first mismatch: user count, then the first ten
                            // characters of the name (trimmed, lower case), then the credit limit
                            // when Days is zero. Example: CrdLmt 1000, Total 1200 and Days 0 block
                            // renewal; with Days 30 the overdue check below applies instead.
                            if (Conversion.Val(dtable.Rows[0]["CarModel"]) != Conversion.Val(mxUsers)) strRetVal = "!Maximum Users does not match ...";
                            else if (Strings.Trim(Strings.Mid(Strings.LCase(Conversions.ToString(dtable.Rows[0]["DelAd1"])), 1, 10)) != Strings.Trim(Strings.Mid(Strings.LCase(Conversions.ToString(sqlInfo.Fields["Name"].Value + "")), 1, 10))) strRetVal = "!Name does not match ...";
                            else if (Conversion.Val(dtable.Rows[0]["Days"] + "") == 0 & Conversion.Val(dtable.Rows[0]["CrdLmt"] + "") > 0 & Conversion.Val(dtable.Rows[0]["Total"] + "") > Conversion.Val(dtable.Rows[0]["CrdLmt"] + ""))
                                strRetVal = "!Please contact MelviZo ...";
                            else
                            {
                                // When Days > 0, renewal is blocked by any IE, TI or JN
                                // transaction that has more than 0.5 unpaid and fell due more than
                                // Days days before the remote date. Example: remote date 31/Mar
                                // with Days 30 gives a cutoff of 01/Mar, so an invoice due 20/Feb
                                // with 10 unpaid blocks.
                                int thisMnDays = (int)Math.Round(Conversion.Val(dtable.Rows[0]["Days"] + ""));
                                if (thisMnDays > 0)
                                {
                                    thisMnDays *= -1;
                                    DateTime dte = DateAndTime.Now;
                                    if (Information.IsDate(pbsDate)) dte = pbsDate;
                                    DateTime prevMonth = DateAndTime.DateAdd(DateInterval.Day, thisMnDays, dte);
                                    sql = "select top 1 id, unpaid, duedate from pbstrans ";
                                    sql += "where (Trntype =  'IE' or  Trntype =  'TI' or  Trntype =  'JN' ) ";
                                    sql += "and CustCode = '" + strCustno + "' ";
                                    sql += "and DueDate < #" + Strings.Format(prevMonth, "dd/MMM/yyyy") + "# ";
                                    sql += "and Unpaid > .5 Order By DueDate Asc";
                                    // The whole statement is encoded, so the '<' in the DueDate
                                    // test also becomes '`' and has to be decoded by the service
                                    // before it runs.
                                    sql = sql.Replace("&", "^").Replace("<", "`");
                                    strData = getRemotePbsDataDX(sql, licencesPath, tableName, webservice);
                                    if (Strings.Mid(strData, 1, 1) != "!")
                                    {
                                        DataTable olTrans = CreateDataTableFromDX(strData);
                                        if (olTrans.Rows.Count > 0) strRetVal = "!Please contact MelviZo ....";
                                    }
                                }

                                if (Strings.Trim(strRetVal) == "")
                                {
                                    // The new period starts from the local PbsDate, but never
                                    // later than the remote date.
                                    licDate = Conversions.ToDate(sqlInfo.Fields["PbsDate"].Value);
                                    if (DateTime.Compare(licDate, pbsDate) > 0) licDate = pbsDate;
                                    //' @@ valid online update, can allocate new licence date
                                    int loanPeriod = (int)Math.Round(Conversion.Val(Conversions.ToString(dtable.Rows[0]["FrtRate"])) + 1);
                                    // Adds FrtRate + 1 months, then steps back to the last day of
                                    // the previous month. Example: start 15/Mar/2025 with FrtRate
                                    // 2 gives 15/Jun/2025, then 01/Jun/2025, so the expiry is
                                    // 31/May/2025.
                                    DateTime newLicDate = DateAndTime.DateAdd(DateInterval.Month, loanPeriod, licDate);
                                    d = Strings.Format(newLicDate, "dd/MMM/yyyy");
                                    d = "01" + Strings.Mid(d, 3);
                                    DateTime mthFirst = Conversions.ToDate(d);
                                    newLicDate = DateAndTime.DateAdd(DateInterval.Day, -1, mthFirst);
                                    logUsers = (int)Math.Round(Conversion.Val(sqlPBSInfo.Fields["LoggedUsers"].Value + ""));
                                    pinName = Strings.Trim(Conversions.ToString(sqlInfo.Fields["Name"].Value + ""));
                                    // Only 1 to 100 users produce a code; outside that range
                                    // nothing is written and trnOK stays false.
                                    if (Conversion.Val(mxUsers) >= 1 & Conversion.Val(mxUsers) <= 100)
                                    {
                                        // Years below 80 get 80 added (2025 gives 25, then 105).
                                        // The code is 30000000 + char1*ky³ + char2*km² + char3*kd
                                        // + users*77, using character codes of the name. Str puts
                                        // a leading space before positive numbers, hence the Trim,
                                        // and only the first eight digits are kept. Example:
                                        // "Abc", 31/May/2025, 5 users gives 105251529 and the code
                                        // "10525152". A name shorter than three characters makes
                                        // Asc fail and ends in the catch.
                                        int ky = DateAndTime.Year(newLicDate) % 100;
                                        if (ky < 80) ky += 80;
                                        int km = DateAndTime.Month(newLicDate);
                                        int kd = DateAndTime.Day(newLicDate);
                                        double pcc = 30000000.0;
                                        pcc += Strings.Asc(Strings.Mid(pinName.ToString(), 1, 1)) * ky * ky * ky;
                                        pcc += Strings.Asc(Strings.Mid(pinName.ToString(), 2, 1)) * km * km;
                                        pcc += Strings.Asc(Strings.Mid(pinName.ToString(), 3, 1)) * kd;
                                        pcc += Conversion.Val(mxUsers) * 77;
                                        string pCde = Strings.Mid(Strings.Trim(Conversion.Str(pcc)), 1, 8);
                                        // The licence text is "MMyy-" plus the code, e.g.
                                        // "0525-10525152", which is the layout updatePinCode
                                        // parses.
                                        string Licence = Strings.Format(newLicDate, "MMyy") + "-" + pCde;
                                        // Info is updated locally before the remote write, so a
                                        // failed remote update still leaves the new code and date
                                        // stored here.
                                        sqlInfo.Edit();
                                        sqlInfo.Fields["Licence"].Value = pCde;
                                        sqlInfo.Fields["LicDate"].Value = newLicDate;
                                        sqlInfo.Update();
                                        // Sends the licence, logged users, user count, new expiry
                                        // and start date back to the remote Customer row.
                                        strData = "Update Customer Set ";
                                        strData += "CarMake = '" + Licence + " LU:" + Strings.Trim(Conversion.Str(logUsers)) + "'";
                                        strData += ",CarModel = '" + Strings.Trim(Conversion.Str(mxUsers)) + "'";
                                        strData += ",CarYear = '" + Strings.Format(newLicDate, "dd/MMM/yyyy") + "'";
                                        strData += ",DOB = '" + Strings.Format(licDate, "dd/MM/yyyy") + "'";
                                        strData += ",LoyaltyPoints = '" + Strings.Trim(Conversion.Str(logUsers)) + "'";
                                        strData += " where CustCode ='" + Strings.Trim(Conversions.ToString(sqlCust.Fields["PBSCustCode"].Value + "")).Replace("&", "^").Replace("<", "`").Replace("'", "''") + "'";
                                        useLoaned = updateRemoteSQL(strData, licencesPath, tableName, webservice);
                                        // Only the text "success", in any case, counts; anything
                                        // else becomes the failure reason returned to the caller.
                                        if (Strings.LCase(useLoaned) == "success") trnOK = true;
                                        else
                                        {
                                            trnOK = false;
                                            strRetVal = useLoaned;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                sqlInfo.Close();
                sqlPBSInfo.Close();
                sqlCust.Close();
                db.Close();

                // Three outcomes: success; no reason recorded (no customer code, FrtRate not
                // positive, or users out of range); or a recorded reason. Both failures are
                // prefixed with "!".
                if (trnOK) strRetVal = "Success:The software licence has been successfully updated:" + Strings.Format(licDate, "dd/MM/yyyy");
                else if (strRetVal == "") strRetVal = "!Not Updated: Please contact melviZo to enable automatic licence renewals in future.";
                else
                {
                    strRetVal = "!Licence could not be updated online:" + strRetVal;
                }

                // Writes the same message the caller receives into Licence.PBS.
                FileStream fs2 = new FileStream(DBlocation + "\\Licence.PBS", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                StreamWriter m_streamWriter2 = new StreamWriter(fs2);
                m_streamWriter2.WriteLine(strRetVal);
                m_streamWriter2.Flush();
                m_streamWriter2.Close();
                fs2.Close();

                return strRetVal;
            }
            catch (Exception ex)
            {
                // Any exception, including ones from the remote calls or date conversions, returns
                // "!" plus its message and skips the final Licence.PBS write.
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }

         /// <summary>
         /// Checks a PIN of the form "MMyy-" plus code by rebuilding the code exactly as
         /// updatev12Licence does, from Info.Name, the PIN's expiry date and MaxUsers. A match
         /// stores the code and the date in Info.
         /// </summary>
         internal object updatePinCode(string DBLocation, string pinCode)
        {
            string strSQL = "Success";
            Recordset sqlInfo;
            Recordset sqlsqlPBSInfo;
            Database db;
            object pinName;
            string day_Renamed;
            int logDays, maxUsers;
            System.DateTime licDate, pbsDate;
            string calcPin;
            double calcNum;
            int calcYear, calcMonth, calcDay;
            try
            {

                db = DBEngine.OpenDatabase(DBLocation + "\\pbs.mdb", false, false, ";pwd=" + dbPwd);

                sqlInfo = db.OpenRecordset("select name,pbsdate,licdate,licence from info");
                sqlsqlPBSInfo = db.OpenRecordset("select maxusers from pbsinfo");
                pinName = Conversions.ToString(sqlInfo.Fields["Name"].Value + "");
                //' Get Start Date and Finish Date
                licDate = Conversions.ToDate(sqlInfo.Fields["LicDate"].Value);
                pbsDate = Conversions.ToDate(sqlInfo.Fields["PbsDate"].Value);
                maxUsers = (int)Math.Round(Conversion.Val(sqlsqlPBSInfo.Fields["MaxUsers"].Value + ""));
                logDays = 0;
                calcPin = "";

                if (maxUsers < 1 | maxUsers > 100) strSQL = "!Please enter your maximum number of concurrent users ...";

                // Only the position of the dash is checked here. Text such as "06X6-..." passes
                // this test and then fails in the date conversion, which lands in the catch.
                if (Strings.Mid(pinCode, 5, 1) != "-")
                {
                    strSQL = "!Incorrect PIN Code format";
                    return strSQL;
                }

                // The expiry is the last day of the PIN's month from a fixed table, and February
                // is always 28. Example: "0626-..." gives 30/06/2026, and "0228-..." gives
                // 28/02/2028.
                calcMonth = (int)Math.Round(Conversion.Val(Strings.Mid(pinCode, 1, 2)));
                if (calcMonth == 9 | calcMonth == 4 | calcMonth == 6 | calcMonth == 11)
                    day_Renamed = "30";
                else if (calcMonth == 2)
                    day_Renamed = "28";
                else
                    day_Renamed = "31";
                licDate = Conversions.ToDate(day_Renamed + "/" + Strings.Mid(pinCode, 1, 2) + "/20" + Strings.Mid(pinCode, 3, 2));
                // Days from the local PbsDate to that expiry. An expiry before PbsDate is rejected
                // as expired; the same day is accepted.
                logDays = (int)DateAndTime.DateDiff("d", pbsDate, licDate, Microsoft.VisualBasic.FirstDayOfWeek.Sunday, Microsoft.VisualBasic.FirstWeekOfYear.Jan1);
                if (logDays < 0)
                {
                    strSQL = "!Licence has expired. Please contact MelviZo";
                    return strSQL;
                }
                // Takes up to eight characters after the dash; anything beyond them is ignored.
                calcPin = Strings.Mid(pinCode, 6, 8);
                //'   Caluculation sequence
                calcYear = DateAndTime.Year(licDate) % 100;
                if (calcYear < 80) calcYear = calcYear + 80;
                calcMonth = DateAndTime.Month(licDate);
                calcDay = DateAndTime.Day(licDate);
                calcNum = 30000000.0;
                calcNum = calcNum + Strings.Asc(Strings.Mid(Conversions.ToString(pinName), 1, 1)) * calcYear * calcYear * calcYear;
                calcNum = calcNum + Strings.Asc(Strings.Mid(Conversions.ToString(pinName), 2, 1)) * calcMonth * calcMonth;
                calcNum = calcNum + Strings.Asc(Strings.Mid(Conversions.ToString(pinName), 3, 1)) * calcDay;
                calcNum = calcNum + maxUsers * 77;
                // Keeps the first eight digits as a number, so the test below compares that number
                // against Str's output with its leading space trimmed.
                calcNum = Conversions.ToDouble(Strings.Mid(Strings.Trim(Conversions.ToString(calcNum)), 1, 8));
                if (Strings.Trim(calcPin) == Strings.Trim(Conversion.Str(calcNum)))
                {
                    // EditRec and UpdateRec return false on failure. Either failure becomes an
                    // exception carrying PBS.errorMessage, which the catch returns as "!" text.
                    bool wasEdit = Operators.ConditionalCompareObjectEqual(this.EditRec(ref sqlInfo), false, false);
                    if (wasEdit) throw new Exception("Error EditRec Info - " + PBS.errorMessage);
                    sqlInfo.Fields["Licence"].Value = calcPin;
                    sqlInfo.Fields["LicDate"].Value = licDate;
                    wasEdit = Operators.ConditionalCompareObjectEqual(this.UpdateRec(ref sqlInfo), false, false);
                    if (wasEdit) throw new Exception("Error UpdateRec Info - " + PBS.errorMessage);
                    strSQL = "Success";

                }
                else
                {
                    // A mismatch returns this text without a leading "!", unlike the other
                    // failures in this method.
                    strSQL = "Invalid Pin Code...";
                }
                sqlInfo.Close();
                sqlsqlPBSInfo.Close();

                db.Close();
                return strSQL;
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }

    }
}
