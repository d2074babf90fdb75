/*
 * Returns true only for strings of 8 to 16 characters made entirely of the digits 0 to 9.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace QuasaNo
{
	public partial class PeachOnlineData
	{
		private bool isBarcode(string s)
		{
			bool result = false;
			// A null string has length 0 here, so it is rejected.
			if (Strings.Len(s) >= 8 & Strings.Len(s) <= 16)
			{
				result = true;
				int length = Strings.Len(s);
				// Mid counts positions from 1.
				for (int pos = 1; pos <= length; pos++)
				{
					if (Operators.CompareString(Strings.Mid(s, pos, 1), "0", false) < 0 | Operators.CompareString(Strings.Mid(s, pos, 1), "9", false) > 0)
					{
						result = false;
						break;
					}
				}
			}
			return result;
		}
	}
}
