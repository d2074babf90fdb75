/*
 * Wraps GetXDS so callers can pass and receive strings. The dxData string is turned into a
 * DataSet, GetXDS builds the result set from it, and that set is converted back to a string.
 */
using System.Data;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Data.Sql;



namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        internal string GetXDX(string dxData, string db, string TableName,  string Index1, string Index2)
            {
            DataSet CurrentDataSet;
            DataSet ClientDataSet = CreateDataSetFromDX(dxData);
            CurrentDataSet = GetXDS(ClientDataSet, db, TableName, Index1, Index2);
            return CreateDXFromDataSet(CurrentDataSet);
        }
    }

}
