/*
 * These methods read dates, versions and user records and check sign-ins, each answering a string
 * that starts with "!" on failure. getdatelist samples a date column so that the list holds about
 * one date per maxItems rows. getDBversion reads a database property. Getv12User finds a user in
 * the users database beside the application and returns the rows as DX with passwords masked.
 * verifyUser and VerifyPOLUser check the lock file first and answer a fresh token when the
 * credentials match. VerifyPOLUser asks a remote server when the local POLUsers table has no
 * match.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Data;
using System.Data.OleDb;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {

        /// <summary>
        /// The result is a comma-separated date list: the first valid date, then a new date once
        /// maxItems rows have passed and the date has changed, then the last row's date. It is ""
        /// when no row holds a date, and "!getDateList:" plus the message on failure.
        /// </summary>
        internal string getdatelist(string db, string strSQL, int maxItems)

        {
            Database db1 = null;
            Recordset rs;
            string result;
            string dateField = "DueDate";
            string dateList = "";
            string finalDate = "";
            double i = 0;
            double sinceLastDate = 0;
            try
            {
                db1 = DBEngine.OpenDatabase(db, false, true, ";pwd=" + dbPwd);
                // ^ becomes & and ` becomes <, so a query can carry these characters through the
                // request.
                strSQL = strSQL.Replace("^", "&").Replace("`", "<");
                rs = db1.OpenRecordset(strSQL);
                // The column is chosen by searching the SQL text. It is DueDate by default,
                // TrnDate when "trndate" appears, and DateOrdered when "dateordered" appears; the
                // last test wins when both match.
                if ((Strings.InStr(Strings.LCase(strSQL), "trndate") > 0))
                    dateField = "TrnDate";
                if ((Strings.InStr(Strings.LCase(strSQL), "dateordered") > 0))
                    dateField = "DateOrdered";

                dateList = "";
                i = 0;
                sinceLastDate = 0;
                string lastDate = "";
                if ((rs.RecordCount > 0))
                    //It is possible that we have some blanks in the interval section
                    //So we need to search for the first valid date
                    {
                        rs.MoveFirst();
                        // Leading rows with no valid date are skipped. If no row has one, the
                        // method closes everything and answers "".
                        if ((Information.IsDate(rs.Fields[dateField].Value) == false))
                        {
                            while ((rs.EOF == false && Information.IsDate(rs.Fields[dateField].Value) == false))
                                rs.MoveNext();
                            if (rs.EOF)
                            {
                                rs.Close();
                                db1.Close();
                                return "";
                            }
                        }
                        // The first valid date always opens the list.
                        dateList = Strings.Format(rs.Fields[dateField].Value, "dd/MMM/yyyy");
                        lastDate = Strings.Format(rs.Fields[dateField].Value, "dd/MMM/yyyy");
                        while (rs.EOF == false)
                        {
                            i += 1;
                            sinceLastDate += 1;

                            // A date joins the list only after at least maxItems rows since the
                            // last listed date, and only if it differs from that date, so a run of
                            // equal dates adds nothing. Example: maxItems 3 over A,A,B,B,C,C,D
                            // adds B on row 3, C on row 6 and D as the final date, giving A,B,C,D.
                            // A maxItems of 0 or less adds every change of date.
                            if ((sinceLastDate >= maxItems))
                            {
                                if (Operators.CompareString(Strings.Format(rs.Fields[dateField].Value, "dd/MMM/yyyy"), lastDate, false) != 0)
                                {
                                    dateList = dateList + "," + Strings.Format(rs.Fields[dateField].Value, "dd/MMM/yyyy");
                                    lastDate = Strings.Format(rs.Fields[dateField].Value, "dd/MMM/yyyy");
                                    sinceLastDate = 0;
                                }
                            }
                            rs.MoveNext();

                        }
                        // finalDate is read from the last row whether or not it was sampled.
                        rs.MoveLast();
                        finalDate = Strings.Format(rs.Fields[dateField].Value, "dd/MMM/yyyy");
                        // lastDate is always set by now, so the final date is added whenever it
                        // differs from the last date listed.
                        if (Operators.CompareString(lastDate, "", false) > 0)
                        {
                            //not included
                            if ((Operators.CompareString(finalDate, lastDate, false) != 0))
                                dateList = dateList + "," + finalDate;
                        }
                        if (Operators.CompareString(dateList, "", false) > 0)
                        {
                            // A list with one entry means finalDate equals that entry, so padding
                            // gives "X,X", and the caller always receives at least two dates.
                            if ((dateList.Split(',').Length == 1))
                                dateList = dateList + "," + finalDate;

                        }
                    }
                else
                    dateList = "";
                rs.Close();
                db1.Close();
                result = dateList;
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                if (db1 != null)
                    db1.Close();
                result = "!getDateList:" + ex.Message;
            }
            return result;
        }


        /// <summary>
        /// The reply is the value of the first property of dbLocation\db whose lower-cased name
        /// contains "version". It is "!getDBVersion:" plus a reason when that value is empty or the
        /// file cannot be opened.
        /// </summary>
        internal string getDBversion(string dbLocation, string db)
        {
            Database database;
            string dbv = "";
            string result;
            try
            {
                database = DBEngine.OpenDatabase(dbLocation + "\\" + db, false, false, ";pwd=" + dbPwd);
                // Properties are read through dynamic, so Name and Value resolve at run time.
                foreach (dynamic prop in database.Properties)
                {
                    if (Strings.InStr(Strings.LCase(prop.Name), "version", CompareMethod.Binary) > 0)
                    {
                        dbv = Conversions.ToString(prop.Value);
                        break;
                    }
                }
                database.Close();
                if ((Operators.CompareString(dbv, "", false) > 0))
                    result = dbv;
                else
                    result = "!getDBVersion: Version Not Found";
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                result = "!getDBVersion: " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// The reply is one DX table of the users rows that match, or "!" plus the error.
        /// internalServer, standbyServer and ssl only choose which server columns of the first row
        /// are read.
        /// </summary>
        internal string Getv12User(string username, string password, bool internalServer, bool ssl, bool standbyServer = false)
        {
            string result;
            string serverIP = "";
            string dataPath = "./";
            string userDb = "pbsusers.mdb";
            string SQLStr;
            string V12UserDb;
            string dt;
            string webServer = "";
            string AppServicePath = "";
            int UserColumns;
            int RecCount;
            DataSet DS = new DataSet();
            OleDbCommand Commd;
            int RecordsCount;
            string BetaServicePath;
            string DevServicePath;
            // This runs before the try, so username must not be null; Txt never passes null.
            // Example: "shop_clerk" and "shop" both give "shop_ADMIN".
            string adminUser = username.Split('_')[0] + "_ADMIN";
            try
            {
                Commd = new OleDbCommand();

                // dataPath starts as "./", so it always becomes the base directory, with any
                // forward slash swapped for a backslash.
                if ((Operators.CompareString(Strings.Left(dataPath, 2), "./", false) == 0))
                {
                    dataPath = AppDomain.CurrentDomain.BaseDirectory + Strings.Mid(dataPath, 3, Strings.Len(dataPath) - 2);
                    for (int J = 1; (J <= Strings.Len(dataPath)); J++)
                        if ((Operators.CompareString(Strings.Mid(dataPath, J, 1), "/", false) == 0))
                            StringType.MidStmtStr(ref dataPath, J, 1, @"\");
                }
                if ((Operators.CompareString(dataPath, "", false) == 0))
                    dataPath = AppDomain.CurrentDomain.BaseDirectory;
                // userDb is always pbsusers.mdb, so this test always passes. A base directory
                // containing v12beta or v12test reads the users file from the lower-cased path
                // with that segment replaced by v12.
                if ((Operators.CompareString(Strings.LCase(userDb), "v12users.mdb", false) == 0 | Operators.CompareString(Strings.LCase(userDb), "pbsusers.mdb", false) == 0))
                {
                    if ((Strings.InStr(Strings.LCase(AppDomain.CurrentDomain.BaseDirectory), "v12beta", CompareMethod.Binary) > 0))
                        dataPath = Strings.LCase(AppDomain.CurrentDomain.BaseDirectory).Replace("v12beta", "v12");
                    if ((Strings.InStr(Strings.LCase(AppDomain.CurrentDomain.BaseDirectory), "v12test", CompareMethod.Binary) > 0))
                        dataPath = Strings.LCase(AppDomain.CurrentDomain.BaseDirectory).Replace("v12test", "v12");
                }
                if ((Operators.CompareString(Strings.Right(dataPath, 1), @"\", false) != 0))
                    dataPath = dataPath + @"\";
                // The connection is opened read-only. The ACE provider takes the place of JET when
                // dbVersion12.ini exists in the base directory.
                V12UserDb = "Provider=Microsoft.JET.OLEDB.4.0;data source=" + dataPath + userDb + ";Jet OLEDB:Database Password=DB_PASSWORD_PLACEHOLDER;Mode = Read;";
                if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "dbVersion12.ini"))
                    V12UserDb = "Provider=Microsoft.ACE.OLEDB.12.0;data source=" + dataPath + userDb + ";Jet OLEDB:Database Password=DB_PASSWORD_PLACEHOLDER;Mode = Read;";
                OleDbConnection Conn = new OleDbConnection(V12UserDb);
                RecordsCount = 0;
                // The InStr test runs first, so Split('_')[1] is read only when there is an
                // underscore. A name whose second part is admin, in any case, must also match the
                // password. Any other name is looked up as its _ADMIN row with no password test.
                if ((Strings.InStr(username, "_") > 0 && Operators.CompareString(Strings.LCase(username).Split('_')[1], "admin", false) == 0))
                {
                    SQLStr = "Select * from Users where Username = '" + adminUser.Replace("'", "''") + "' and password = '" + (password ?? "").Replace("'", "''") + "'";

                }
                else
                {
                    SQLStr = "Select * from Users where Username = '" + adminUser.Replace("'", "''") + "'";
                }
                // Fill opens the closed connection itself and closes it again.
                OleDbDataAdapter Adap = new OleDbDataAdapter(SQLStr, Conn);
                Adap.Fill(DS, "tbl");
                Adap.Dispose();
                Conn.Dispose();
                UserColumns = DS.Tables[0].Columns.Count;
                RecCount = DS.Tables[0].Rows.Count;
                // No matching row ends in the reply "!Invalid Username and Password".
                if (RecCount == 0)
                    throw new Exception("Invalid Username and Password");
                // Unlike CreateDXFromDataSet, field 0 is never renumbered, so each data line also
                // starts with the row count; CreateDataSetFromDX ignores field 0 either way.
                string[] fields = new string[UserColumns + 1];
                string[] lines = new string[RecCount + 1];
                bool betaMissing = false;
                bool devMissing = false;
                string parentDir = dataPath;
                if (Operators.CompareString(Strings.Right(parentDir, 1), @"\", false) == 0)
                    parentDir = Strings.Mid(parentDir, 1, parentDir.Length - 1);
                // The trailing backslash is cut first so that GetParent returns the folder above
                // dataPath. v12beta and v12dev are then looked for beside it.
                BetaServicePath = System.IO.Directory.GetParent(parentDir).FullName + @"\v12beta";
                DevServicePath = System.IO.Directory.GetParent(parentDir).FullName + @"\v12dev";
                if (System.IO.Directory.Exists(BetaServicePath) == false)
                    betaMissing = true;
                if (System.IO.Directory.Exists(DevServicePath) == false)
                    devMissing = true;
                // The users table must have Beta and Dev columns. A missing one makes Columns[...]
                // null, the Ordinal read throws, and the reply becomes a "!" message.
                int BetaCol = DS.Tables[0].Columns["Beta"].Ordinal;
                int DevCol = DS.Tables[0].Columns["Dev"].Ordinal;
                // RecordsCount is always 0 here, so the header holds the number of rows found.
                if ((RecordsCount > 0))
                    fields[0] = Conversions.ToString(RecordsCount);
                else
                    fields[0] = Conversions.ToString(RecCount);
                for (int J = 0; J <= UserColumns - 1; J++)
                    fields[J + 1] = DS.Tables[0].Columns[J].ColumnName;
                lines[0] = string.Join("~_", fields);
                for (int I = 0; I <= RecCount - 1; I++)
                {
                    for (int J = 0; J <= UserColumns - 1; J++)
                    {
                        // A missing v12beta folder forces the Beta field to "false", and a missing
                        // v12dev folder forces Dev to "False", whatever the table holds. Any
                        // column named password, in any case, is sent as ******.
                        fields[J + 1] = Conversions.ToString(Operators.ConcatenateObject(DS.Tables[0].Rows[I][J], ""));
                        if (betaMissing)
                        { 
                            if (J == BetaCol)
                                fields[J + 1] = "false";
                        }
                        if (devMissing)
                        { 
                            if (J == DevCol)
                                fields[J + 1] = "False";
                        }
                        if (Operators.CompareString(Strings.LCase(DS.Tables[0].Columns[J].ColumnName), "password", false) == 0)
                            fields[J + 1] = "******";
                    }
                    lines[I + 1] = string.Join("~_", fields);
                }
                // fnTrue reads a bool as its text "True" or "False", so it returns the flag
                // unchanged. The first row must hold the server columns chosen here, including the
                // Standby pair when standbyServer is set, and DataPath. A missing column throws
                // and the reply becomes a "!" message.
                if (PBS.fnTrue(internalServer))
                    webServer = Conversions.ToString(DS.Tables[0].Rows[0]["InternalServerIP"]);
                else
                    webServer = Conversions.ToString(DS.Tables[0].Rows[0]["ExternalServerIP"]);
                if (standbyServer)
                {
                    if (PBS.fnTrue(internalServer))
                        webServer = Conversions.ToString(DS.Tables[0].Rows[0]["StandbyInternalServerIP"]);
                    else
                        webServer = Conversions.ToString(DS.Tables[0].Rows[0]["StandbyExternalServerIP"]);
                }
                AppServicePath = Conversions.ToString(DS.Tables[0].Rows[0]["DataPath"]);
                if (PBS.fnTrue(ssl))
                    AppServicePath = "https://" + webServer + "/peachonline/peachonlineserver.aspx";
                else
                    AppServicePath = "http://" + webServer + "/peachonline/peachonlineserver.aspx";
                // The header and one line per row, joined by "~|", form the whole reply.
                dt = string.Join("~|", lines);
                DS.Clear();
                result = dt;
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                result = "!" + ex.Message;
            }
            return result;
        }

        internal string verifyv12User(string dbLocation, string db, string user, string pwd)

        {
            string r;
            // | evaluates both File.Exists calls. If either pbs.mdb or pbo.mdb is missing,
            // recoverDatabases runs instead of the sign-in. The reply is then always a "!"
            // message: either its own error or a request to sign in again.
            if (System.IO.File.Exists(dbLocation + @"\pbs.mdb") == false | System.IO.File.Exists(dbLocation + @"\pbo.mdb") == false)
            {
                r = recoverDatabases(dbLocation);
                if ((Operators.CompareString(Strings.Mid(r, 1, 1), "!", false) == 0))
                    return r;
                else
                {
                    return "!Database recovered from incompleted optimise. Please sign in again and advise Orchard Labs.";
                }
            }
            else
            {
                // With both files present, the check goes to verifyUser with changeAdminUser set.
                return verifyUser(dbLocation, db, user, pwd, true);
            }
        }

        /// <summary>
        /// The reply is a new token when userlist has a password row for user whose value matches
        /// pwd. Otherwise it is "!" plus a message.
        /// </summary>
        internal string verifyUser(string dbLocation, string db, string user, string pwd, bool changeAdminUser = false)

        {
            Database db1 = null;
            string rv;
            // When Lock.PBS exists, its lock message is the reply and the database is never
            // opened.
            string lockstatus = getLockStatus(dbLocation, "READ");
            if ((Operators.CompareString(Strings.Mid(lockstatus, 1, 1), "!", false) == 0))
                return lockstatus;
            rv = "";
            Recordset rs;
            try
            {
                // The file is opened for writing because the admin branch may add or change a
                // userlist row.
                db1 = DBEngine.OpenDatabase(dbLocation + @"\" + db, false, false, ";pwd=" + dbPwd);
                // Quotes are doubled so that a name or password holding ' stays inside the SQL
                // string literal.
                string userText = (user ?? "").Replace("'", "''");
                string pwdText = (pwd ?? "").Replace("'", "''");
                // For a name whose part after the first underscore is admin, the password sent is
                // stored first. A userlist row is added when none exists, and a stored value that
                // differs after trimming is overwritten. The check below then matches whenever
                // that write succeeds.
                if (changeAdminUser && Strings.InStr(user, "_") > 0 && Operators.CompareString(Strings.LCase(user).Split('_')[1], "admin", false) == 0)
                {
                    rs = db1.OpenRecordset("Select * from userlist where username ='" + userText + "' and field = 'password' ");
                    if (rs.RecordCount == 0)
                    {
                        AddNewRec(ref rs);
                        rs.Fields["username"].Value = user;
                        rs.Fields["field"].Value = "password";
                        rs.Fields["value"].Value = pwd;
                        UpdateRec(ref rs);
                    }
                    else
                    {
                        rs.MoveFirst();
                        if (Operators.CompareString(Strings.Trim(Conversions.ToString(Operators.ConcatenateObject(rs.Fields["value"].Value, ""))), pwd, false) != 0)
                        {
                            EditRec(ref rs);
                            rs.Fields["value"].Value = pwd;
                            UpdateRec(ref rs);
                        }
                    }
                    rs.Close();
                }
                // userlist holds one row per user and field; a match on the password row is what
                // grants the token.
                rs = db1.OpenRecordset("Select * from userlist where username ='" + userText + "' and field = 'password' and value ='" + pwdText + "'");
                if (rs.RecordCount > 0)
                    rv = getToken();
                else
                {
                    rv = "!Invalid Username and password ...";
                }
                rs.Close();
                db1.Close();
                return rv;
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                if (db1 != null)
                    db1.Close();
                rv = "!verifyUser: " + ex.Message;
            }
            return rv;
        }

        internal string GetPOLUser(string username, string pwd, string dbLocation)

        {
            string retValue;
            string lockstatus = getLockStatus(dbLocation, "READ");
            if ((Operators.CompareString(Strings.Mid(lockstatus, 1, 1), "!", false) == 0))
                return lockstatus;
            string SQLWhere;
            try
            {
                // The reply is the matching POLUsers rows as DX, so an unknown user or a wrong
                // password gives a header with count 0, not an error.
                SQLWhere = "Select * from POLUsers where UserName ='" + (username ?? "").Replace("'", "''") + "' and Password ='" + (pwd ?? "").Replace("'", "''") + "'";
                retValue = GetPBSDataDX(SQLWhere, dbLocation);
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                retValue = "!GetPOLUser: " + ex.Message;
            }
            return retValue;
        }

        /// <summary>
        /// The user is checked against the local POLUsers table first and against the remote server
        /// after that. The reply is a token, "" or a "!" message.
        /// </summary>
        internal string VerifyPOLUser(string username, string pwd, string dbLocation, string POLWebServer)

        {
            System.Net.WebClient wc;
            string rv;
            string retValue;
            string lockstatus = getLockStatus(dbLocation, "READ");
            if ((Operators.CompareString(Strings.Mid(lockstatus, 1, 1), "!", false) == 0))
                return lockstatus;
            string SQLWhere;
            string polUser;
            string posURL = "";
            string postdata;
            byte[] bytes;
            byte[] Answer;


            polUser = "";
            try
            {
                SQLWhere = "Select * from POLUsers where UserName ='" + (username ?? "").Replace("'", "''") + "' and Password ='" + (pwd ?? "").Replace("'", "''") + "'";
                // If GetPBSDataDS fails, its DataSet has no tables, so Tables[0] throws and the
                // reply becomes "!VerifyPOLUser: " plus that exception's message.
                DataTable rs = GetPBSDataDS(SQLWhere, dbLocation).Tables[0];
                if (rs.Rows.Count > 0)
                {
                    polUser = getToken();
                    // The login time is stamped only when the table has UID and LastLoginDate and
                    // the UID is positive. The result of UpdatePDX is not used, so the token
                    // stands either way.
                    if (rs.Columns.Contains("UID") & rs.Columns.Contains("LastLoginDate"))
                    {
                        int UID = (int)Math.Round(PBS.fnVal(Conversions.ToString(Operators.ConcatenateObject(rs.Rows[0]["UID"], ""))));
                        if (UID > 0)
                        {
                            // This builds a one-row package with header "UID~_LastLoginDate"
                            // followed by the UID and the current time, so UpdatePDX edits that
                            // user's row.
                            SQLWhere = "UID~_LastLoginDate~|" + Conversions.ToString(UID) + "~_" + Strings.Format(DateAndTime.Now, "dd/MMM/yyyy HH:mm:ss");
                            rv = UpdatePDX(SQLWhere, "POLUsers", dbLocation);
                        }
                    }
                }
                else
                {
                    rv = "";
                    posURL = "";
                    // With no local match, the credentials are posted to iPadServer.aspx on
                    // POLWebServer, under /ipad unless the server name contains "localhost:".
                    posURL = "http://" + POLWebServer + "/ipad/iPadServer.aspx";
                    if (Strings.InStr(Strings.LCase(POLWebServer), "localhost:", CompareMethod.Binary) > 0)
                        posURL = "http://" + POLWebServer + "/iPadServer.aspx";
                    // Each value is URL-encoded, the body is sent as ASCII, and the reply is
                    // decoded as ASCII.
                    postdata = "f=getpolusercdx&u=" + System.Net.WebUtility.UrlEncode(username) + "&pwd=" + System.Net.WebUtility.UrlEncode(pwd) + "&usercookie=VerifyPOLUser";
                    wc = new System.Net.WebClient();
                    try
                    {
                        // A null Proxy sends the request directly, bypassing any configured proxy.
                        wc.Proxy = null;
                        wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                        wc.Headers.Add("User-Agent", "PBSWS");
                        bytes = System.Text.Encoding.ASCII.GetBytes(postdata);
                        Answer = wc.UploadData(new Uri(posURL), "POST", bytes);
                        rv = System.Text.Encoding.ASCII.GetString(Answer);
                    }
                    finally
                    {
                        if (wc is object)
                            ((IDisposable)wc).Dispose();
                    }
                    // A remote "!" message is passed back as it is. An empty reply leaves polUser
                    // empty, so the method answers "".
                    if (Operators.CompareString(Strings.Mid(rv, 1, 1), "!", false) == 0)
                    {
                        return rv;
                    }
                    if ((Operators.CompareString(rv, "", false) > 0))
                    {
                        // A remote reply with at least one data row counts as a match and earns a
                        // local token. A reply with none answers "!User Not found".
                        var pd = CreateDataTableFromDX(rv);
                        if (pd.Rows.Count > 0)
                            polUser = getToken();
                        else
                        {
                            return "!User Not found";
                        }
                    }
                }
                retValue = polUser;
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                retValue = "!VerifyPOLUser: " + ex.Message;
            }
            return retValue;
        }

    }

}
