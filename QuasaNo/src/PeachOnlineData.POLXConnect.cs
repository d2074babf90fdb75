/*
 * Checks a user's credentials against a fixed lookup server, then either confirms the account on
 * the user's own server or runs one named operation for them. The first POST returns a table, read
 * by CreateDataTableFromDX, that gives the user's external host, data folder and SSL flag. An
 * empty dxFunction sends a second POST that checks the access flags. Otherwise dxFunction is split
 * into a name and a payload, then run locally when the name starts with "+" or posted to the
 * user's host. Every outcome is a string, with a leading "!" marking failure, and exceptions are
 * logged and turned into such a string.
 */
using System;
using System.Data;
using Microsoft.VisualBasic;
using QuasaNo;
using System.Text;
using System.Net;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {

        /// <summary>
        /// Returns "Success", the operation's reply, or a "!"-prefixed message, and it never throws
        /// because the whole body is wrapped in one try/catch.
        /// </summary>
        internal string POLXConnect(string username, string pwd, string userCookie, string dxFunction)
        {
            string sDataFolder;
            string sBaseURL;
            bool polGood = false;
            bool actGood = false;

            sDataFolder = "";
            sBaseURL = "";

            string s = "", postData, sResults, resURL;

            try
            {

                // If either value is empty, no request is made. The non-short-circuit "|"
                // evaluates both comparisons, which is harmless here.
                if (username == "" | pwd == "")
                {
                    s = "!Invalid User/Pwd";
                }
                else
                {
                    // The password arrives Base64-encoded. The decoded value is used in every
                    // later POST and inside sUserLogin.
                    pwd = PBS.Base64Decode(pwd);

                    sResults = "";

                    resURL = "partsportal.example";
                    resURL = "http://" + resURL + "/ipad/iPadServer.aspx";

                    // Each value is URL-encoded, so an "&" or "=" in a username or cookie cannot
                    // split or add form fields.
                    postData = "f=getpolusercdx" + "&u=" + WebUtility.UrlEncode(username) + "&pwd=" + WebUtility.UrlEncode(pwd) + "&usercookie=" + WebUtility.UrlEncode(userCookie);

                    using (var wc = new WebClient())
                    {
                        // A null Proxy makes WebClient connect directly and ignore any system
                        // proxy settings.
                        wc.Proxy = null;
                        wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                        wc.Headers.Add("User-Agent", "PBSWS");
                        // The body is pure ASCII after URL-encoding. The reply is also decoded as
                        // ASCII, so any non-ASCII byte in it becomes "?".
                        byte[] bytesData = Encoding.ASCII.GetBytes(postData);
                        byte[] rData = wc.UploadData(new Uri(resURL), "POST", bytesData);

                        sResults = Encoding.ASCII.GetString(rData);
                    }

                    // The short-circuit "&&" checks for an empty reply before Substring(0, 1)
                    // runs. A leading "!" means the server returned an error text instead of table
                    // data.
                    if (sResults != "" && !sResults.Substring(0, 1).Equals("!"))
                    {
                        DataTable dt = CreateDataTableFromDX(sResults);
                        if (dt.Rows.Count > 0)
                        {
                            polGood = true;
                            // Only the first row is read. A missing IPExternal, DataFolder or SSL
                            // column makes the DataRow indexer throw, and that ends in the catch
                            // below.
                            sBaseURL = xTrim(dt.Rows[0]["IPExternal"]);
                            sDataFolder = xTrim(dt.Rows[0]["DataFolder"]);
                            if (xTrue(dt.Rows[0]["SSL"])) sBaseURL = "https://" + sBaseURL;
                        }

                    }

                    // e0 means no usable lookup row, and e1 means a row came back with a blank
                    // host or folder.
                    if (!polGood)
                    {
                        s = "!User not valid(e0)";
                    }
                    else if (sBaseURL == "" | sDataFolder == "")
                    {
                        s = "!User not valid(e1)";
                    }
                    else if (dxFunction == "")
                    {
                        // With no function requested, the call only verifies that the account is
                        // usable on the user's own server.
                        resURL = sBaseURL;
                        resURL = setProtocol(resURL + "/peachonline/peachonlineserver.aspx");

                        postData = "f=GetPOLUser&u=" + WebUtility.UrlEncode(username) + "&pwd=" + WebUtility.UrlEncode(pwd) + "&DB=" + WebUtility.UrlEncode(sDataFolder);

                        using (var wc = new WebClient())
                        {
                            wc.Proxy = null;
                            wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                            wc.Headers.Add("User-Agent", "PBSWS");
                            byte[] bytesData = Encoding.ASCII.GetBytes(postData);
                            byte[] rData = wc.UploadData(new Uri(resURL), "POST", bytesData);

                            sResults = Encoding.ASCII.GetString(rData);
                        }

                        if (sResults != "")
                        {
                            if (!sResults.Substring(0, 1).Equals("!"))
                            {
                                DataTable dt = CreateDataTableFromDX(sResults);
                                if (dt.Rows.Count > 0)
                                {
                                    // DisableAccess is checked first, so a user with both flags
                                    // set gets the portal message, not the service message.
                                    if (!PBS.fnTrue(dt.Rows[0]["DisableAccess"]))
                                    {
                                        if (!PBS.fnTrue(dt.Rows[0]["DisablePeachService"])) actGood = true;
                                        else {
                                            s = "!Peach Service currently disabled for this user...";
                                        }
                                    }
                                    else
                                    {
                                        s = "!Online Portal currently disabled for this user...";
                                    }
                                }
                            }
                        }

                        if (actGood)
                        {
                            s = "Success";
                        }
                        else if (s == "")
                        {
                            s = "!User not valid(e2)";
                        }
                    }
                    else
                    {

                        // Strings.InStr is 1-based and returns 0 when "~~~" is absent, so a
                        // dxFunction without it falls through to e9.
                        if (Strings.InStr(dxFunction, "~~~") > 0)
                        {
                            string delimStr;
                            string dxF="", dxP="";
                            bool processDefined = true;

                            // After the replacement, splitting on the first character of
                            // splitTables gives the name at index 0 and the payload at index 1. A
                            // payload that itself contains that character is cut at it.
                            delimStr = PBS.splitTables;
                            dxFunction = dxFunction.Replace("~~~", delimStr);
                            dxF = dxFunction.Split(delimStr[0])[0];
                            dxP = dxFunction.Split(delimStr[0])[1];

                            string sUserLogin, sPicURL;
                            // The user and decoded password are joined with "~|" and sent as the
                            // "up" field or passed to the local handlers.
                            sUserLogin = username + "~|" + pwd;

                            // sPicURL is taken from the lookup host before the "+" branch clears
                            // sBaseURL.
                            sPicURL = setProtocol(sBaseURL);

                            postData = "";
                            sResults = "";

                            // A name starting with "+" runs the matching handler in-process
                            // against the fixed folder c:\pbsvb64 and makes no request. UCase
                            // makes the match case-insensitive, so "+getprod" also selects
                            // POLXGetSpecificProductDX.
                            if (Strings.Mid(Strings.UCase(dxF), 1, 1) == "+")
                            {
                                sBaseURL = "";
                                sDataFolder = "c:\\pbsvb64";

                                if (Strings.UCase(dxF) == "+GETPROD") sResults = POLXGetSpecificProductDX(sDataFolder, sUserLogin, dxP, sPicURL);
                                else if (Strings.UCase(dxF) == "+CHECKPA") sResults = POLXCheckPADX(sDataFolder, sUserLogin, dxP, sPicURL);
                                else if (Strings.UCase(dxF) == "+SUBMITORDER") sResults = POLXCreateCOfromSODX(sDataFolder, sUserLogin, dxP);
                                else if (Strings.UCase(dxF) == "+GETINVOICE") sResults = POLXGetInvoiceDetails(sDataFolder, sUserLogin, dxP);
                                else { s = "!Process not defined..."; processDefined = false; }

                            } else {
                                // These are separate ifs, but the names differ so at most one sets
                                // postData. An unknown name leaves postData empty.
                                if (Strings.UCase(dxF) == "GETPROD")
                                {
                                    string srchPartDX;
                                    srchPartDX = dxP;


                                    postData = "f=POLXGetSpecificProductDX" + "&db=" + WebUtility.UrlEncode(sDataFolder) + "&up=" + WebUtility.UrlEncode(sUserLogin) + "&srchPartDX=" + WebUtility.UrlEncode(srchPartDX) + "&picURL=" + WebUtility.UrlEncode(sPicURL);
                                }

                                if (Strings.UCase(dxF) == "CHECKPA")
                                {
                                    string partListDX;
                                    partListDX = dxP;


                                    postData = "f=POLXCheckPADX" + "&db=" + WebUtility.UrlEncode(sDataFolder) + "&up=" + WebUtility.UrlEncode(sUserLogin) + "&partListDX=" + WebUtility.UrlEncode(partListDX) + "&picURL=" + WebUtility.UrlEncode(sPicURL);
                                }

                                if (Strings.UCase(dxF) == "SUBMITORDER")
                                {
                                    string polDXOut;
                                    polDXOut = dxP;


                                    postData = "f=POLXCreateCOfromSODX" + "&db=" + WebUtility.UrlEncode(sDataFolder) + "&up=" + WebUtility.UrlEncode(sUserLogin) + "&dx=" + WebUtility.UrlEncode(polDXOut);
                                }

                                if (Strings.UCase(dxF) == "GETINVOICE")
                                {
                                    string invNo;
                                    invNo = dxP;

                                    postData = "f=POLXGetInvoiceDetails" + "&db=" + WebUtility.UrlEncode(sDataFolder) + "&up=" + WebUtility.UrlEncode(sUserLogin) + "&invNo=" + WebUtility.UrlEncode(invNo);
                                }

                                // An empty postData means the name matched none of the four
                                // operations, so no request is sent.
                                if (postData == "")
                                {
                                    s = "!Process not defined...";
                                    processDefined = false;
                                }
                                else
                                {
                                    resURL = sBaseURL;
                                    resURL = setProtocol(resURL + "/peachonline/peachonlineserver.aspx");

                                    using (var wc = new WebClient())
                                    {
                                        wc.Proxy = null;
                                        wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                                        wc.Headers.Add("User-Agent", "PBSWS");
                                        byte[] bytesData = Encoding.ASCII.GetBytes(postData);
                                        byte[] rData = wc.UploadData(new Uri(resURL), "POST", bytesData);

                                        sResults = Encoding.ASCII.GetString(rData);
                                    }
                                }
                            }

                            // When the process was not defined, s keeps its "!Process not
                            // defined..." message and sResults is ignored.
                            if (processDefined)
                            {
                                // Strings.Mid returns "" for an empty reply, so an empty result is
                                // passed back unchanged as an empty s.
                                if (Strings.Mid(sResults, 1, 1) == "!")
                                {
                                    // A reply starting with "!+" is kept, with its "!+" markers
                                    // turned into "!". Other error replies are lowercased and
                                    // matched against known phrases and reduced to a code. For
                                    // example, "!File is Currently Locked" becomes "!Error Code:
                                    // (302) ", and anything unmatched becomes 333, so raw server
                                    // text is returned only in the "!+" case.
                                    if (Strings.Mid(sResults, 1, 2) == "!+") sResults = sResults.Replace("!+", "!");
                                    else if (Strings.InStr(Strings.LCase(sResults), "read-only", Microsoft.VisualBasic.CompareMethod.Binary) > 0) sResults = "!Error Code: (301) ";
                                    else if (Strings.InStr(Strings.LCase(sResults), "currently locked", Microsoft.VisualBasic.CompareMethod.Binary) > 0) sResults = "!Error Code: (302) ";
                                    else if (Strings.InStr(Strings.LCase(sResults), "couldn't find file", Microsoft.VisualBasic.CompareMethod.Binary) > 0) sResults = "!Error Code: (303) ";
                                    else if (Strings.InStr(Strings.LCase(sResults), "could not lock file", Microsoft.VisualBasic.CompareMethod.Binary) > 0) sResults = "!Error Code: (304) ";
                                    else sResults = "!Error Code: (333)";
                                }

                                s = sResults;
                            }
                        }
                        else
                        {
                            s = "!User not valid(e9)";
                        }

                    }
                }


            }
            catch (Exception err)
            {

                // The error is logged with the class and method name. The caller gets the
                // exception message prefixed with "!POLXConnect: ", which keeps the "!" failure
                // convention.
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, err.Message);
                s = "!POLXConnect: " + err.Message;

            }

            return s;
        }
    }
}
