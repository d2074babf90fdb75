/*
 * Checks whether a string is 8 to 16 ASCII digits long, treating it as a barcode only then.
 */
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Net.Mail;

namespace PeachDataServer
{
    public partial class PeachOnlineData
    {
        private bool isBarcode(string s)
        {
            int i;
            bool result = false;
            // Null or a length outside 8 to 16 returns false; && binds looser than &, so the null
            // test guards both length checks.
            if (s != null && s.Length >= 8 & s.Length <= 16)
            {
                result = true;

                for (i = 1; i <= s.Length; i++)
                {
                    // An ordinal compare outside "0".."9" rejects the string, so "1234567A" fails
                    // at its eighth character.
                    if (string.CompareOrdinal(s.Substring(i - 1, 1), "0") < 0 | string.CompareOrdinal(s.Substring(i - 1, 1), "9") > 0)
                    {
                        result = false; break;
                    }
                }
            }
            return result;
        }
    }
}
