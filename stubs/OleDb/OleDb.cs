// Stand-in for the JET OleDb provider: only the members the program calls, handing queries to the Access engine stand-in.
using System;
using System.Data;
using Microsoft.Office.Interop.Access.Dao;

namespace System.Data.OleDb
{
    public class OleDbCommand
    {
    }

    public class OleDbConnection : IDisposable
    {
        readonly string connectionString;

        public OleDbConnection(string connectionString) { this.connectionString = connectionString; }

        /// <summary>The 'data source' of the connection string.</summary>
        internal string DataSource
        {
            get
            {
                foreach (string part in connectionString.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0 && string.Equals(part.Substring(0, eq).Trim(), "data source", StringComparison.OrdinalIgnoreCase))
                        return part.Substring(eq + 1).Trim();
                }
                return "";
            }
        }

        public void Dispose() { }
    }

    public class OleDbDataAdapter : IDisposable
    {
        readonly string sql;
        readonly OleDbConnection connection;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            sql = selectCommandText;
            connection = selectConnection;
        }

        /// <summary>The rows of the query, read-only, into a new table srcTable of dataSet; the row count.</summary>
        public int Fill(DataSet dataSet, string srcTable)
        {
            Database db = new DBEngine().OpenDatabase(connection.DataSource, false, true, "");
            try
            {
                Recordset rs = db.OpenRecordset(sql);
                // If dataSet already holds a table named srcTable, Tables.Add throws here; the
                // real Fill adds the rows to that table.
                DataTable dt = dataSet.Tables.Add(srcTable);
                for (int c = 0; c < rs.Fields.Count; c++)
                    dt.Columns.Add(rs.Fields[c].Name, typeof(object));
                for (; !rs.EOF; rs.MoveNext())
                {
                    object[] values = new object[rs.Fields.Count];
                    for (int c = 0; c < values.Length; c++)
                        values[c] = rs.Fields[c].Value;
                    dt.Rows.Add(values);
                }
                rs.Close();
                return dt.Rows.Count;
            }
            finally
            {
                db.Close();
            }
        }

        public void Dispose() { }
    }
}
