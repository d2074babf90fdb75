/*
 * The page reaches its databases through one DAO engine. Reads open the file read-only, copy the
 * recordset into a DataTable of object columns, then close it. Writes go through EditRec,
 * AddNewRec and UpdateRec, which return false and leave the message in PBS.errorMessage instead of
 * throwing. CreateDXFromDataSet turns rows into DX text, and CreateDataSetFromDX reads that text
 * back. A leading "!" in DataSetName or in a returned string carries an error through every layer.
 * The pricing and posting fields are instance fields, so they last only as long as the page that
 * serves one request.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        /// <summary>
        /// This is the one DAO engine for the page instance; every OpenDatabase call below goes
        /// through it.
        /// </summary>
        internal DBEngine DBEngine = new DBEngine();
        /// <summary>
        /// The password is read once when the page is built; a missing setting gives "".
        /// </summary>
        internal string dbPwd = ConfigurationManager.AppSettings["dbPwd"] ?? "";
        internal double CRefPrice;
        internal double basePrice;
        internal string CustomerDisc = "";
        internal string CustomerPLvl = "";
        internal string QtyPriceLevels = "";
        internal bool ClearCustomerPLvl;
        internal bool CustSpecialPriceOverPQty;
        internal bool processingPBSPostLog;

        internal string xTrim(object v) { return PBS.xTrim(v); }
        internal bool xTrue(object v) { return PBS.xTrue(v); }
        internal double xVal(object v) { return PBS.xVal(v); }
        internal double Rounding(double value, double step) { return PBS.Rounding(value, step); }

        /// <summary>
        /// rs is never reassigned. On failure the message goes to PBS.errorMessage and false is
        /// returned, so a caller must read that field before another failing call overwrites it.
        /// </summary>
        internal bool EditRec(ref Recordset rs)
        {
            try { rs.Edit(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        internal bool UpdateRec(ref Recordset rs)
        {
            try { rs.Update(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        internal bool AddNewRec(ref Recordset rs)
        {
            try { rs.AddNew(); return true; }
            catch (Exception ex) { PBS.errorMessage = ex.Message; return false; }
        }

        /// <summary>
        /// The rows of sql in dbLocation\dbName, opened read-only; on failure an empty DataSet whose
        /// DataSetName is "!" + the message.
        /// </summary>
        internal DataSet GetPBSDataDS(string sql, string dbLocation, string dbName = "pbs.mdb")
        {
            DataSet ds = new DataSet();
            try
            {
                // The arguments false, true open the file shared and read-only.
                Database db = DBEngine.OpenDatabase(dbLocation + "\\" + dbName, false, true, ";pwd=" + dbPwd);
                Recordset rs = db.OpenRecordset(sql);
                ds.Tables.Add(CreateDataTableFromRecordset(rs));
                rs.Close();
                db.Close();
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                // A DataSet with no tables and a name starting with "!" tells CreateDXFromDataSet
                // to answer the message instead of data.
                ds.DataSetName = "!" + ex.Message;
            }
            return ds;
        }

        internal string GetPBSDataDX(string sql, string dbLocation)
        {
            // The reply is either "!" plus the error, or DX text for the single result table.
            return CreateDXFromDataSet(GetPBSDataDS(sql, dbLocation));
        }

        private static DataTable CreateDataTableFromRecordset(Recordset rs)
        {
            DataTable dt = new DataTable();
            for (int c = 0; c < rs.Fields.Count; c++)
                dt.Columns.Add(rs.Fields[c].Name, typeof(object));
            // RecordCount counts only the rows DAO has reached so far, but any value above 0
            // proves at least one row exists. The loop then walks on to EOF.
            if (rs.RecordCount > 0)
            {
                rs.MoveFirst();
                while (!rs.EOF)
                {
                    DataRow dr = dt.NewRow();
                    for (int c = 0; c < rs.Fields.Count; c++)
                        dr[c] = rs.Fields[c].Value;
                    dt.Rows.Add(dr);
                    rs.MoveNext();
                }
            }
            return dt;
        }

        /// <summary>
        /// Tables joined by "~~", rows by "~|", fields by "~_"; the header row holds the row count
        /// and the column names, each data row its number and its values. A DataSet whose
        /// DataSetName starts with "!" answers that message.
        /// </summary>
        internal string CreateDXFromDataSet(DataSet ds)
        {
            // An error DataSet has no tables, so its name is the whole reply.
            if (Strings.Mid(ds.DataSetName, 1, 1) == "!")
                return ds.DataSetName;
            string[] tables = new string[ds.Tables.Count];
            for (int t = 0; t < ds.Tables.Count; t++)
            {
                DataTable dt = ds.Tables[t];
                string[] rows = new string[dt.Rows.Count + 1];
                string[] fields = new string[dt.Columns.Count + 1];
                // In the header, field 0 is the row count; in each data row it is the 1-based row
                // number. Example: rows A1/Bolt and B2/Nut under Code, Name give
                // "2~_Code~_Name~|1~_A1~_Bolt~|2~_B2~_Nut".
                fields[0] = Conversions.ToString(dt.Rows.Count);
                for (int c = 0; c < dt.Columns.Count; c++)
                    fields[c + 1] = dt.Columns[c].ColumnName;
                rows[0] = string.Join("~_", fields);
                for (int r = 0; r < dt.Rows.Count; r++)
                {
                    fields[0] = Conversions.ToString(r + 1);
                    for (int c = 0; c < dt.Columns.Count; c++)
                        fields[c + 1] = Conversions.ToString(Operators.ConcatenateObject(dt.Rows[r][c], ""));
                    rows[r + 1] = string.Join("~_", fields);
                }
                tables[t] = string.Join("~|", rows);
            }
            return string.Join("~~", tables);
        }

        /// <summary>The reverse of CreateDXFromDataSet: field 0 of every row is not a column.</summary>
        internal DataSet CreateDataSetFromDX(string dx)
        {
            DataSet ds = new DataSet();
            // Null or empty input still yields one table, with no columns and no rows.
            foreach (string table in (dx ?? "").Replace("~~", PBS.splitTables).Split(PBS.splitTables[0]))
            {
                string[] rows = table.Replace("~|", PBS.splitRows).Split(PBS.splitRows[0]);
                DataTable dt = ds.Tables.Add();
                string[] names = rows[0].Replace("~_", PBS.splitFields).Split(PBS.splitFields[0]);
                // Field 0 of the header is the count, so columns start at field 1, and every
                // column is typed string.
                for (int c = 1; c < names.Length; c++)
                    dt.Columns.Add(names[c], typeof(string));
                for (int r = 1; r < rows.Length; r++)
                {
                    string[] values = rows[r].Replace("~_", PBS.splitFields).Split(PBS.splitFields[0]);
                    DataRow dr = dt.NewRow();
                    // A short row leaves its trailing columns DBNull, and extra fields are
                    // dropped.
                    for (int c = 1; c < names.Length && c < values.Length; c++)
                        dr[c - 1] = values[c];
                    dt.Rows.Add(dr);
                }
            }
            return ds;
        }

        internal DataTable CreateDataTableFromDX(string dx)
        {
            // Only the first table is kept; input with no "~~" has just one.
            return CreateDataSetFromDX(dx).Tables[0];
        }

        /// <summary>
        /// The rows of TableName in the database file db whose first column (of ds's first table)
        /// equals Index1 and, when Index2 is given, whose second equals Index2.
        /// </summary>
        internal DataSet GetXDS(DataSet ds, string db, string TableName, string Index1, string Index2)
        {
            DataSet result = new DataSet();
            try
            {
                // ds supplies only the column list: its first column is matched to Index1 and its
                // second to Index2. Every name is wrapped in brackets.
                DataColumnCollection cols = ds.Tables[0].Columns;
                string names = "";
                for (int c = 0; c < cols.Count; c++)
                    names += (c > 0 ? ",[" : "[") + cols[c].ColumnName + "]";
                // The two index values go in as query parameters, while the table and column names
                // are joined into the text.
                string sql = "PARAMETERS pIndex1 Text(255), pIndex2 Text(255); Select " + names + " from [" + TableName + "] where [" + cols[0].ColumnName + "] = pIndex1";
                // An empty or null Index2 drops the second condition. pIndex2 is still declared
                // and set to "", so both parameters are always filled.
                if (Operators.CompareString(Index2 ?? "", "", false) != 0)
                    sql += " and [" + cols[1].ColumnName + "] = pIndex2";
                // db is a full file path here, unlike GetPBSDataDS, which joins a folder and a
                // file name.
                Database database = DBEngine.OpenDatabase(db, false, true, ";pwd=" + dbPwd);
                QueryDef qd = database.CreateQueryDef("", sql);
                qd.Parameters["pIndex1"].Value = Index1;
                qd.Parameters["pIndex2"].Value = Index2 ?? "";
                Recordset rs = qd.OpenRecordset();
                result.Tables.Add(CreateDataTableFromRecordset(rs));
                rs.Close();
                database.Close();
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                result.DataSetName = "!" + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Writes the rows of an update package to table in dbLocation\pbs.mdb. Field 0 is the key
        /// column: a row whose key is above 0 updates that row, any other adds one.
        /// </summary>
        internal string UpdatePDX(string dx, string table, string dbLocation)
        {
            try
            {
                // Here field 0 of the header names the key column, not a row count. Example:
                // "UID~_Name~|7~_Bolt~|0~_Nut" sets Name on row 7 and adds a row with Name Nut.
                string[] rows = dx.Replace("~|", PBS.splitRows).Split(PBS.splitRows[0]);
                string[] names = rows[0].Replace("~_", PBS.splitFields).Split(PBS.splitFields[0]);
                Database db = DBEngine.OpenDatabase(dbLocation + "\\pbs.mdb", false, false, ";pwd=" + dbPwd);
                // One parameterised query serves every row; only pKey changes between them.
                QueryDef qd = db.CreateQueryDef("", "PARAMETERS pKey Long; Select * from [" + table + "] where [" + names[0] + "] = pKey");
                for (int r = 1; r < rows.Length; r++)
                {
                    string[] values = rows[r].Replace("~_", PBS.splitFields).Split(PBS.splitFields[0]);
                    // Val turns a blank or non-numeric key into 0, which always adds a row. A
                    // positive key with no matching row also adds one.
                    double key = Conversion.Val(values[0]);
                    qd.Parameters["pKey"].Value = key;
                    Recordset rs = qd.OpenRecordset();
                    if (key > 0 && rs.RecordCount > 0)
                    {
                        if (!EditRec(ref rs)) throw new Exception(PBS.errorMessage);
                    }
                    else if (!AddNewRec(ref rs)) throw new Exception(PBS.errorMessage);
                    for (int c = 1; c < names.Length && c < values.Length; c++)
                        rs.Fields[names[c]].Value = values[c];
                    if (!UpdateRec(ref rs)) throw new Exception(PBS.errorMessage);
                    rs.Close();
                }
                db.Close();
                return "Success";
            }
            catch (Exception ex)
            {
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                return "!" + ex.Message;
            }
        }

        /// <summary>While a file Lock.PBS is in dbLocation the database is locked.</summary>
        internal string getLockStatus(string dbLocation, string mode, string user = "")
        {
            // Only the presence of the lock file matters; mode and user are not read. The file's
            // first line, if there is one, is appended to the message.
            string lockFile = dbLocation + "\\Lock.PBS";
            if (!File.Exists(lockFile))
                return "";
            string[] lines = File.ReadAllLines(lockFile);
            return "!Database is currently locked: " + (lines.Length > 0 ? lines[0] : "");
        }

        internal string getToken()
        {
            // The token is 32 hex digits with no hyphens. getToken itself keeps no record of it.
            return Guid.NewGuid().ToString("N");
        }

        internal string setProtocol(string url)
        {
            if (Strings.InStr(url, "://") > 0)
                return url;
            return "http://" + url;
        }

        internal void updatePBSPostLog(string dbLocation, string line)
        {
            // One line is appended, and PBSPost.log is created in dbLocation when it is missing.
            // The using block closes the writer even if WriteLine throws.
            using (StreamWriter sw = File.AppendText(dbLocation + "\\PBSPost.log"))
                sw.WriteLine(line);
        }
    }
}
