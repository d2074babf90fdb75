using System;

namespace PeachDataServer
{
    public partial class GenerateStatistics
    {
        private bool closeDB(Microsoft.Office.Interop.Access.Dao.Database db)
        {
            try
            {
                db.Close();
            }
            catch (Exception)
            {
            }
            return true;
        }
        private string setDBLcn(string dbLocation)
        {
            // Zero means not yet looked up; later calls reuse the cached version.
            if (AccessDB == 0) AccessDB = accessVersion();
            if (AccessDB == 12)
            {
                // Ordinal search for "\12" anywhere; a null path counts as lacking it and then
                // becomes "\12\".
                if ((dbLocation ?? string.Empty).IndexOf("\\12", StringComparison.Ordinal) < 0)
                {
                    dbLocation += "\\12\\";
                    // Appending "\12\" to "C:\Data\" yields "C:\Data\\12\"; one pass collapses it
                    // to "C:\Data\12\". The first two characters are kept, so a share path keeps its
                    // leading "\\".
                    dbLocation = dbLocation.Substring(0, 2) + dbLocation.Substring(2).Replace("\\\\", "\\");
                } 
                
            }
            return dbLocation;
        }
    }
}
