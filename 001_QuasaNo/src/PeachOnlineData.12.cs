using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Access.Dao;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        internal double CalcTaxPrice(double price, string disc, float taxRate) { throw new NotImplementedException("issue 5"); }
        internal double MURound(double value, string roundTo) { throw new NotImplementedException("issue 5"); }
        internal double CalcPrice(string priceLvl, double price, Recordset info, Recordset prod, Recordset cust, Recordset pbsInfo, Recordset busInfo, float qty, string priceDate, bool flag) { throw new NotImplementedException("issue 5"); }
        internal double SpecPriceArray(string priceLvl, string price, Recordset info, Recordset prod, Recordset cust, Recordset pbsInfo, Recordset busInfo, object rows, int qty, int rowCount, string priceDate, bool flag) { throw new NotImplementedException("issue 5"); }
        internal string createJSONFromRecordSet(ref Recordset rs, bool x) { throw new NotImplementedException("issue 5"); }
        internal string UpdateCustomerOrderDX(string dx, string DBLocation) { throw new NotImplementedException("issue 6"); }
        internal string recoverDatabases(string dbLocation) { throw new NotImplementedException("issue 8"); }
        internal string getRemotePbsDataDX(string sql, string dbPath, string dbName, string server) { throw new NotImplementedException("issue 8"); }
        internal string updateRemoteSQL(string sql, string dbPath, string dbName, string server) { throw new NotImplementedException("issue 8"); }
    }
}
