/*
 * Page_Load turns one request into one method call. The lower-cased f picks the branch, and each
 * argument is read by its own key through Txt. Numbers pass through Conversion.Val and flags
 * through PBS.fnTrue, so a missing key arrives as "", 0 or false and never as an error. The called
 * methods mark failure with a leading "!" in the string they return, and this page passes that
 * string on unchanged.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace QuasaNo
{
    /// <summary>
    /// The page: a form post f=&lt;function&gt;&amp;&lt;key&gt;=&lt;value&gt;... calls the function
    /// that f names and writes its result back as plain text.
    /// </summary>
    public partial class PeachOnlineData : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // A missing f becomes "". No case matches it, so the reply is "!Function not defined:
            // " with nothing after it.
            string f = Request["f"] ?? "";
            string result;
            // Only the function name is matched without regard to case. Request[...] searches the
            // query string, the form, cookies and server variables in turn.
            switch (f.ToLowerInvariant())
            {
                case "getxdx": result = GetXDX(Txt("dxData"), Txt("db"), Txt("TableName"), Txt("Index1"), Txt("Index2")); break;
                case "getmobileuserpdx": result = getMobileUserPDX(Txt("DBLocation"), Txt("username"), Txt("pwd"), Txt("userType")); break;
                case "checklogfile": result = checkLogFile(Txt("dbLocation")); break;
                case "readexcelfiledx": result = readExcelFileDX(Txt("fileName"), Txt("sheetName")); break;
                case "getproductmatchesfromreferencedx": result = getProductMatchesFromReferenceDX(Txt("dbLocation"), Txt("PartList"), Txt("optionsDX")); break;
                // Val reads leading digits, so maxItems "12abc" gives 12 and "" gives 0; the cast
                // then drops any fraction.
                case "getdatelist": result = getdatelist(Txt("db"), Txt("strSQL"), (int)Conversion.Val(Txt("maxItems"))); break;
                case "getdbversion": result = getDBversion(Txt("dbLocation"), Txt("db")); break;
                // A flag is true only for true, -1, 1, yes or y in any case after trimming.
                // Anything else, including a missing key, is false.
                case "getv12user": result = Getv12User(Txt("username"), Txt("password"), PBS.fnTrue(Txt("internalServer")), PBS.fnTrue(Txt("ssl")), PBS.fnTrue(Txt("standbyServer"))); break;
                case "verifyv12user": result = verifyv12User(Txt("dbLocation"), Txt("db"), Txt("user"), Txt("pwd")); break;
                case "verifyuser": result = verifyUser(Txt("dbLocation"), Txt("db"), Txt("user"), Txt("pwd"), PBS.fnTrue(Txt("changeAdminUser"))); break;
                case "verifypoluser": result = VerifyPOLUser(Txt("username"), Txt("pwd"), Txt("dbLocation"), Txt("POLWebServer")); break;
                case "polxconnect": result = POLXConnect(Txt("username"), Txt("pwd"), Txt("userCookie"), Txt("dxFunction")); break;
                case "updateglbalance": result = UpdateGLBalance(Txt("DBLocation"), Txt("GLCode")); break;
                case "updateglpost": result = UpdateGLPost(Txt("DBLocation"), Txt("trnID"), (int)Conversion.Val(Txt("maxRecords"))); break;
                case "glrebuild": result = GLRebuild(Txt("DBLocation"), Txt("GLFromDate"), PBS.fnTrue(Txt("repostTrading")), Txt("GLToDate"), PBS.fnTrue(Txt("SalesOnly"))); break;
                case "glreposttrading": result = GLRePostTrading(Txt("DBLocation"), Txt("GLFromDate"), Txt("GLToDate")); break;
                case "createglob": result = CreateGLOB(Txt("DBLocation"), Txt("FromDate")); break;
                // calcGLBalance and updatePinCode do not return strings, so Conversions.ToString
                // turns their results into the reply text by Visual Basic rules.
                case "calcglbalance": result = Conversions.ToString(calcGLBalance(Txt("DBLocation"), Txt("GLCode"), Txt("GlDte"), PBS.fnTrue(Txt("IncludeDay")))); break;
                case "saveexcelfiledx": result = saveExcelFileDX(Txt("dx"), Txt("fileName"), Txt("sheetName")); break;
                case "updatev12licence": result = updatev12Licence(Txt("DBlocation"), Txt("strPinCode")); break;
                case "updatepincode": result = Conversions.ToString(updatePinCode(Txt("DBLocation"), Txt("pinCode"))); break;
                case "getpoluser": result = GetPOLUser(Txt("u"), Txt("pwd"), Txt("DB")); break;
                case "polxgetspecificproductdx": result = POLXGetSpecificProductDX(Txt("db"), Txt("up"), Txt("srchPartDX"), Txt("picURL")); break;
                case "polxcheckpadx": result = POLXCheckPADX(Txt("db"), Txt("up"), Txt("partListDX"), Txt("picURL")); break;
                case "polxcreatecofromsodx": result = POLXCreateCOfromSODX(Txt("db"), Txt("up"), Txt("dx")); break;
                case "polxgetinvoicedetails": result = POLXGetInvoiceDetails(Txt("db"), Txt("up"), Txt("invNo")); break;
                case "repriceproducts":
                    // price and cost arrive as text and become doubles through Val; "" gives 0.
                    // The other arguments pass as strings.
                    result = repriceProducts(Txt("dblocation"), Txt("grpcode"), Txt("plvlcode"), Txt("markupcode"), Txt("part"), Conversion.Val(Txt("price")), Conversion.Val(Txt("cost")), Txt("uidRange"), PBS.fnTrue(Txt("repriceRefFileYN")));
                    break;
                // The echoed name is f as sent, not its lower-case form.
                default: result = "!Function not defined: " + f; break;
            }
            // Every branch ends here with a text/plain body. The status code is never set, so
            // callers tell failure by a leading "!" in the body.
            Response.ContentType = "text/plain";
            Response.Write(result);
        }

        /// <summary>
        /// A missing key reads as "", so every called method gets a non-null string.
        /// </summary>
        private string Txt(string key)
        {
            return Request[key] ?? "";
        }
    }
}
