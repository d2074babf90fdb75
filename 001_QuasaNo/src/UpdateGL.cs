using System;

namespace QuasaNo
{
    /// <summary>The general ledger: posting trading transactions, balances and opening balances.</summary>
    public class UpdateGL
    {
        public string dbLocation = "";

        public string UpdateGLBalance(string DBLocation, string GLCode) { throw new NotImplementedException("issue 7"); }
        public string GLPost(string DBLocation, string trnID, int maxRecords) { throw new NotImplementedException("issue 7"); }
        public string GLReBuild(string DBLocation, string fromDate, bool repostTrading, string toDate, bool salesOnly) { throw new NotImplementedException("issue 7"); }
        public string GLRepostTrading(string DBLocation, string fromDate, string toDate) { throw new NotImplementedException("issue 7"); }
        public string CreateGLOB(string DBLocation, string fromDate, string codes) { throw new NotImplementedException("issue 7"); }
        public double calcGLBalance(string DBLocation, string GLCode, string date, bool includeDay) { throw new NotImplementedException("issue 7"); }
    }
}
