/*
 * The DX readers swap the two-character markers for the single-character separators so that
 * string.Split can take one char. The number helpers read null and DBNull as empty text, and so as
 * 0 or false. errorMessage is a static field: the record helpers in PeachOnlineData set it on
 * failure and their callers read it right after. Because it is static, every request in the
 * process shares it.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace QuasaNo
{
    /// <summary>
    /// The shared routines module: DX separators and readers, value helpers, JSON quoting and the
    /// error log.
    /// </summary>
    public static class PBS
    {
        public static string errorMessage = "";
        /// <summary>
        /// getO and CreateDataSetFromDX replace "~~", "~|" and "~_" with these characters before
        /// splitting. Text that already holds one of these characters splits there as well.
        /// </summary>
        public static readonly string splitTables = Strings.Chr(149).ToString();
        public static readonly string splitRows = Strings.Chr(155).ToString();
        public static readonly string splitFields = Strings.Chr(151).ToString();

        /// <summary>
        /// The field called name (any case) of rows[i], found among the fields of rows[0]; "" when
        /// the name, the row or the field is missing.
        /// </summary>
        public static string getO(string[] rows, int i, string name)
        {
            if (rows == null || rows.Length == 0 || i < 0 || i >= rows.Length) return "";
            // Row 0 is the header. Names compare trimmed and without regard to case, but values
            // come back untrimmed. Example: rows[0] "2~_Code~_Name" and rows[1] "1~_A1~_Bolt" give
            // getO(rows, 1, "name") = "Bolt".
            string[] names = rows[0].Replace("~_", splitFields).Split(splitFields[0]);
            string[] values = (rows[i] ?? "").Replace("~_", splitFields).Split(splitFields[0]);
            for (int c = 0; c < names.Length; c++)
                if (string.Equals(names[c].Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return c < values.Length ? values[c] : "";
            return "";
        }

        public static string fnQ(string s)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added in front
            // of a quote is not doubled again. Newlines and other control characters pass through
            // as they are.
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public static string fnDlm(string s)
        {
            double d;
            // Text that parses as an invariant-culture number, such as "1.5" or "-2e3", comes back
            // bare. Anything else is single-quoted with inner quotes backslash-escaped, so null
            // gives ''.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                return s;
            return "'" + (s ?? "").Replace("'", "\\'") + "'";
        }

        public static string xTrim(object v)
        {
            if (v == null || v is DBNull) return "";
            // Conversions.ToString follows Visual Basic rules, so a Boolean true becomes "True"
            // and fnTrue accepts it.
            return Strings.Trim(Conversions.ToString(v));
        }

        public static bool fnTrue(object v)
        {
            string s = xTrim(v).ToLowerInvariant();
            // -1 is the Visual Basic value of True, so both the number and its text count as true.
            return s == "true" || s == "-1" || s == "1" || s == "yes" || s == "y";
        }

        public static bool xTrue(object v)
        {
            return fnTrue(v);
        }

        public static double xVal(object v)
        {
            // Val stops at the first character it cannot read, so "12.5kg" gives 12.5 and "" gives
            // 0.
            return Conversion.Val(xTrim(v));
        }

        public static double fnVal(object v)
        {
            return xVal(v);
        }

        /// <summary>The nearest multiple of step, halves away from zero.</summary>
        public static double Rounding(double value, double step)
        {
            // Rounding the step and the quotient to 6 places absorbs binary error. A step that
            // rounds to 0 returns the value unchanged. Example: 10.25 with step 0.05 gives
            // quotient 205 and returns 10.25. Example: 0.125 with step 0.25 gives 0.5, which
            // rounds away to 1 and returns 0.25.
            step = Math.Round(step, 6);
            if (step == 0) return value;
            double n = Math.Round(Math.Round(value / step, 6), MidpointRounding.AwayFromZero);
            return Math.Round(n * step, 10);
        }

        public static string getCompressedPart(string part)
        {
            // Only letters and digits are kept, upper-cased, so "ab-12 c" gives "AB12C".
            StringBuilder sb = new StringBuilder();
            foreach (char ch in part ?? "")
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
            return sb.ToString();
        }

        public static string Base64Decode(string s)
        {
            // Text that is not valid base64 throws FormatException; the decoded bytes are read as
            // UTF-8.
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        public static void LogError(string source, string message)
        {
            try
            {
                // The log file sits in the application's base directory. Any failure to write is
                // swallowed, so logging never raises an error to the caller.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt"),
                    DateTime.Now.ToString("dd/MMM/yyyy HH:mm:ss") + " " + source + " : " + message + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
