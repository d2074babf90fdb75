using System;
using System.IO;

namespace PeachDataServer
{
    public partial class GenerateStatistics
    {
        private int AccessDB;

        /// <summary>12 when the marker dbVersion12.ini is in the application's base folder, else 4.</summary>
        private int accessVersion()
        {
            return File.Exists(AppDomain.CurrentDomain.BaseDirectory + "dbVersion12.ini") ? 12 : 4;
        }
    }
}
