/*
 * Turns an incoming DX string into a DataSet, passes it with the database, table and two index
 * values to GetXDS, and converts the returned DataSet back to DX.
 */
using GemBox.Spreadsheet;
using System.Data;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Web;
using System.Web.Services;


namespace PeachDataServer
{
	public partial class PeachOnlineData : QuasaNo.PeachOnlineData
	{
        internal string GetXDX(string dxData, string db,
          string TableName, string Index1, string Index2)
        {
            DataSet ds2;
            DataSet dsData = CreateDataSetFromDX(dxData);
            // The caller gets back whatever DataSet GetXDS produces, not the parsed input set.
            ds2 = GetXDS(dsData, db, TableName, Index1, Index2);
            return CreateDXFromDataSet(ds2);
        }
    }
}
