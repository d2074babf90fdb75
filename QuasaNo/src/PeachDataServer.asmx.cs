/*
 * Reads a password-protected Access database through DAO and the GetPBSDataDS/GetPBSDataDX
 * helpers, and returns every result as delimited text in which a leading "!" marks an error.
 * POLXGetInvoiceDetails checks the lock status, resolves the database folder and authenticates a
 * portal user before it returns one invoice's header and lines. getMobileUserPDX checks a user for
 * MOB, POL or PDA access, then looks up an access token in PeachAPIConn.txt and a logo version.
 * checkLogFile counts unposted PBSPost.log entries, and readExcelFileDX flattens a worksheet into
 * text. Every method catches its own exceptions, logs them through PBS.LogError and returns "!"
 * plus the message.
 */
using System;
using System.IO;
using System.Data;
using System.Web.Services;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Microsoft.Office.Interop.Access.Dao;
using System.Reflection;
using GemBox.Spreadsheet;
using System.IO.Compression;
using code = System.Convert;
using System.Web.UI.WebControls;
using System.Collections.Generic;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        /// <summary>
        /// Returns "header~~lines" for invoice InvNo, or a string starting with "!". Both queries
        /// are limited to the CustCode linked to the caller's portal login, so a user can only read
        /// their own customer's invoices.
        /// </summary>
        internal string POLXGetInvoiceDetails(string DBLocation, string POLCreditenials, string InvNo)
        {
            string functionReturnValue;
            string CustCode;
            Recordset Info, PBSInfo, Polusers;
            string tempSQL;

            // A lock status starting with "!" means the database may not be read, so it is
            // returned unchanged before any path work or database open.
            string S = getLockStatus(DBLocation, "READ", "");
            
            if ((Strings.Mid(S, 1, 1) == "!"))
            {
                return S;
            }
            Stopwatch Stopwatch = new Stopwatch();
            Stopwatch processingTime = new Stopwatch();
            Stopwatch processingTime2 = new Stopwatch();
            Stopwatch processingTime3 = new Stopwatch();
            Stopwatch.Start();
            processingTime.Start();
            processingTime2.Start();
            processingTime3.Start();
            CustCode = "";
            Boolean ViewSales = false;
            string headerDX, linesDX;

            // In the credentials, "^" stands for "&" and "`" stands for "<". They are restored
            // before the user and password are split.
            POLCreditenials = POLCreditenials.Replace("^", "&").Replace("`", "<");
            Database Database = null;
            try
            {
                // A "./" prefix is resolved against the application base folder and forward
                // slashes become backslashes, e.g. "./data/pbs" becomes base + "data\pbs".
                if (Strings.Left(DBLocation, 2) == "./")
                {
                    DBLocation = AppDomain.CurrentDomain.BaseDirectory + Strings.Mid(DBLocation, 3, Strings.Len(DBLocation) - 2);
                    DBLocation = DBLocation.Replace("/", Conversions.ToString('\\'));
                }

                // A non-empty location with no backslash is treated as dotted: every "." becomes
                // "\" and a name with no dot gets a leading "\". For example, "c.pbs" becomes
                // "c\pbs" and "pbs" becomes "\pbs".
                if (Operators.CompareString(DBLocation, "", false) > 0 & Strings.InStr(DBLocation, "\\", Microsoft.VisualBasic.CompareMethod.Binary) == 0)
                {
                    if (Strings.InStr(DBLocation, ".", Microsoft.VisualBasic.CompareMethod.Binary) == 0)
                        DBLocation = "\\" + DBLocation;

                    for (int i = 1, loopTo = Strings.Len(DBLocation); i <= loopTo; i++)
                    {
                        if (Operators.CompareString(Strings.Mid(DBLocation, i, 1), ".", false) == 0)
                            StringType.MidStmtStr(ref DBLocation, i, 1, "\\");
                    }
                }

                if (Operators.CompareString(DBLocation, "", false) == 0)
                    DBLocation = @"c:\pbsvb";

				string splitUP, splitLOW;
				string[] splitU;

				// Credentials are "user~|password". "~|" is swapped for PBS.splitRows and the
				// string is split on its first character. Input without a separator, or with an
				// empty half, is rejected before the database is opened.
				splitUP = POLCreditenials.Replace("~|", PBS.splitRows); //for loose non-protocol clients only
				splitU = splitUP.Split(Conversions.ToChar(PBS.splitRows));
				if (splitU.Length > 1)
				{
					splitUP = splitU[0];
					splitLOW = splitU[1];
				}
				else
				{
					splitUP = "";
					splitLOW = "";
				}

				if (splitUP == "" || splitLOW == "")
				{
					S = "!+Invalid User/Pwd";
					return S;
				}

				// Opens PBS.Mdb in the resolved folder, non-exclusive and read-only, using the
				// class's dbPwd.
				Database = DBEngine.OpenDatabase(DBLocation + @"\PBS.Mdb",false, true, ";pwd=" + this.dbPwd);

                Info = Database.OpenRecordset("Select Name, PbsDate, PriceLvl, PrntRetail, BaseCost, QtyPrice, PriceLvl2 from Info");
                PBSInfo = Database.OpenRecordset("Select TaxRateG, Pos, RefPriceB, GSTIncPrice, CurrentCostAsBase, PriceBySupplier, PriceDecimal,CustomerPart from PBSInfo");

                // Quotes in the user and password are doubled so they stay inside the SQL string
                // literals. A user row only counts if a customer row with the same custcode
                // exists.
                tempSQL = "Select c.CustCode,p.OrderAccess,p.CheckAvailable,p.Warehouse,p.MaxOrderStock,p.LocalStock,p.AvailableIncludesBO";
				tempSQL = tempSQL + ",p.PriceListOnly,p.FlaggedNotes,p.ViewSales,p.DisableAccess,p.DisablePeachService,p.Rebate,p.SuppressRefPrice ";
				tempSQL = tempSQL + "from customer as c inner join polusers as p " + "on c.custcode = p.custcode where p.username = '" + splitUP.Replace("'", "''") + "' and p.password = '" + splitLOW.Replace("'", "''") +"'";
				Polusers = Database.OpenRecordset(tempSQL);
				
				// If no row matches, CustCode stays "" and the check below throws "+Customer not
				// valid". Messages starting with "+" reach the caller as "!+...".
				if (Polusers.RecordCount > 0)
				{
					Polusers.MoveFirst();

					// Either disable flag ends the request before any invoice data is read.
					if (Operators.ConditionalCompareObjectEqual(Polusers.Fields["DisableAccess"].Value, true, false))
						throw new ApplicationException("+Online Portal currently disabled for this user...");
					if (Operators.ConditionalCompareObjectEqual(Polusers.Fields["DisablePeachService"].Value, true, false))
						throw new ApplicationException("+Peach Service currently disabled for this user...");

					CustCode = xTrim(RuntimeHelpers.GetObjectValue(Polusers.Fields["CustCode"].Value));
					ViewSales = xTrue(RuntimeHelpers.GetObjectValue(Polusers.Fields["ViewSales"].Value));
				}

				if (Operators.CompareString(CustCode, "", false) == 0)
                    throw new ApplicationException("+Customer not valid");

                if (!ViewSales)
                    throw new ApplicationException("+Viewing Sales is not enabled for this Customer");


				DateTime CurrentPBSDate;
				string sqlStringStk, sqlString;
				string DXString;
				DataSet ds;

				CurrentPBSDate = Conversions.ToDate(RuntimeHelpers.GetObjectValue(Operators.ConcatenateObject(Info.Fields["PbsDate"].Value, "")));

				DXString = "";
				ds = new DataSet();
				headerDX = "";
				linesDX = "";
				
				// Invoice ids are stored as "IE" plus the number, e.g. InvNo "1234" is matched as
				// 'IE1234'. A null InvNo is treated as "".
				sqlString = "Select custcode, freight from pbstrans where id = 'IE" + (InvNo ?? "").Replace("'", "''") + "' and CustCode = '" + CustCode.Replace("'", "''") + "' ";

				ds = GetPBSDataDS(sqlString, DBLocation);
				// GetPBSDataDS reports failure through a DataSetName starting with "!". It is
				// rethrown so the catch logs it and returns it with a "!" prefix.
				if (Strings.Mid(ds.DataSetName, 1, 1) == "!")
					throw new ApplicationException(ds.DataSetName);
				if (ds.Tables[0].Rows.Count == 0)
					throw new ApplicationException("+Invoice not found");
				
				headerDX = CreateDXFromDataSet(ds);

                // Lines are matched by the same id and by Reference equal to CustCode, and are
                // ordered by Lne so they keep invoice order.
                sqlStringStk = "Select part, supp, price from stktrans where id = 'IE" + (InvNo ?? "").Replace("'", "''") + "' and Reference = '" + CustCode.Replace("'", "''") + "' order by Lne";
				linesDX = GetPBSDataDX(sqlStringStk, DBLocation);

				DXString = headerDX + "~~" + linesDX;
				
				// Recordsets are closed before the database on success. On the error path only the
				// database is closed.
				Info.Close();
				PBSInfo.Close();
				Polusers.Close();
				Database.Close();
				
				Stopwatch.Stop();
				
				functionReturnValue = DXString;
			}
			catch (System.Exception ex)
			{
				Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
				// The invoice number is added to the logged message so a failure can be tied to
				// the request.
				PBS.LogError(this.GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message + " " + InvNo);
                if (Database != null)
                    Database.Close();
                functionReturnValue = "!" + ex.Message;
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            return functionReturnValue;
        }
		
       /// <summary>
       /// Returns "token~~logoVersion~~DX" when the user may log in as userType (MOB by default,
       /// compared in upper case), otherwise a "!" message. The checks stop at the first failing
       /// rule, so its message is the one the caller sees.
       /// </summary>
       internal string getMobileUserPDX(string DBLocation, string username, string pwd, string userType = "")
       {
            string errPath, accPortoken;
			Boolean validLogin, mobileClientAccess, pdaModuleAccess, userMobileAccess, mobilePolAccess;
			string logo, logoPrefix;
			List<string> fileContents;
			string[] parts;
			string DX;
			DataRow dr;
			DataSet dsTemp, dsT;
			string path;
			string logoVersion;
			FileInfo fInfo;
			string fPath;

			string result;
			
			if (Operators.CompareString(userType, "", false) == 0)
				userType = "MOB";
			userType = Strings.UCase(userType);

			errPath = "!Error Validating: ";


			string accDeniedMob, accDeniedMobUser, accDeniedPDA, invalidPwd;
			string polDenied, polUserDenied, polDisabled;

			accDeniedMob = "!Mobile Access not allowed";
			accDeniedMobUser = "!Mobile Access not allowed for User";
			accDeniedPDA = "!PDA Access not allowed";
			invalidPwd = "!Invalid Username and Password";

			polDenied = "!PeachOnline Mobile Access not allowed";
			polUserDenied = "!PeachOnline Mobile Access not allowed for User";
			polDisabled = "!PeachOnline Mobile Access disabled for User";
					
			// A blank username or password is rejected without touching the database.
			if (Strings.Trim(username)=="")
				result = invalidPwd;
			else if (Strings.Trim(pwd)=="")
				result = invalidPwd;
			else
			{
				try
				{
					string dbNamePBS = "pbs.mdb";

					dsTemp = new DataSet();
					dsT = new DataSet();

					string safeUser = username.Replace("'", "''");
					string safePwd = pwd.Replace("'", "''");

					// One query fetches three kinds of Userlist rows: the user's password row,
					// every V12Global row whose field matches the Access wildcard option_allow*,
					// and the user's mobile_access row.
					string tempSQL = "";
					tempSQL = "Select * from Userlist where ";
					tempSQL = tempSQL + "(UserName ='" + safeUser + "' and value ='" + safePwd + "' and field ='password')";
					tempSQL = tempSQL + " or ";
					tempSQL = tempSQL + "(UserName ='V12Global' and field like 'option_allow*')";
					tempSQL = tempSQL + " or ";
					tempSQL = tempSQL + "(UserName ='" + safeUser + "' and field='mobile_access')";

					dsTemp = GetPBSDataDS(tempSQL, DBLocation, dbNamePBS);

					if (Strings.Mid(dsTemp.DataSetName, 1, 1) == "!")
					{
						result = "!Error getting data: [ER000]";
						return result;
					}

					validLogin = false;
					mobilePolAccess = false;
					pdaModuleAccess = false;
					userMobileAccess = false;
					mobileClientAccess = false;

					// Each flag is set only by its matching row and stays false when that row is
					// absent. Names, fields and even the password are compared trimmed and
					// upper-cased, so the password match ignores case.
					for (int i = 0, loopTo = dsTemp.Tables[0].Rows.Count - 1; i <= loopTo; i++)
					{
						dr = dsTemp.Tables[0].Rows[i];

						if ((Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["Username"]))) ==
								Strings.UCase(username)))
						{
							if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["field"]))) ==
								"PASSWORD")
							{
								if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["Value"]))) ==
									Strings.UCase(pwd))
									validLogin = true;
							}
						}
						if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["Username"]))) ==
							Strings.UCase("V12GLOBAL"))
						{
							if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["field"]))) ==
								"OPTION_ALLOWMOBILEACCESS")
								mobileClientAccess = xTrue(RuntimeHelpers.GetObjectValue(dr["Value"]));
						}
						if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["Username"]))) ==
							Strings.UCase("V12GLOBAL"))
						{
							if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["field"]))) ==
								"OPTION_ALLOWPDAACCESS")
								pdaModuleAccess = xTrue(RuntimeHelpers.GetObjectValue(dr["Value"]));
						}
						if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["Username"]))) ==
							Strings.UCase("V12GLOBAL"))
						{
							if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["field"]))) ==
								"OPTION_ALLOWMOBPOLACCESS")
								mobilePolAccess = xTrue(RuntimeHelpers.GetObjectValue(dr["Value"]));
						}
						if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["Username"]))) ==
							Strings.UCase(username))
						{
							if (Strings.UCase(xTrim(RuntimeHelpers.GetObjectValue(dr["field"]))) ==
								"MOBILE_ACCESS")
								userMobileAccess = xTrue(RuntimeHelpers.GetObjectValue(dr["Value"]));
						}
					}

					//MOB|POL|PDA
					if (Operators.CompareString(userType, "MOB", false) == 0)
					{
						// MOB needs a valid Userlist login, the global mobile option and the
						// user's own mobile_access, checked in that order. The user's options
						// whose value is 'true' then become the DX part of the result.
						if (!validLogin)
						{
							result = invalidPwd;
							return result;
						}

						if (!mobileClientAccess)
						{
							result = accDeniedMob;
							return result;
						}

						if (!userMobileAccess)
						{
							result = accDeniedMobUser;
							return result;
						}

						tempSQL = "Select field, value from useropt where username ='" + safeUser + "' and value ='true' order by field";
						dsT = GetPBSDataDS(tempSQL, DBLocation, dbNamePBS);
						
						if (Strings.Mid(dsT.DataSetName, 1, 1) == "!")
						{
							result = errPath + "[ER-M140]";
							return result;
						}
					}

					if (Operators.CompareString(userType, "POL", false) == 0)
					{
						// POL skips the Userlist password and checks credentials against polusers
						// instead, after the global mobile POL option. The row must have
						// MobileAccess set and DisableAccess clear.
						if (!mobilePolAccess)
						{
							result = polDenied;
							return result;
						}
						
						tempSQL = "Select top 1 * from polusers where username ='" + safeUser + "' and password = '" + safePwd + "'";
						dsT = GetPBSDataDS(tempSQL, DBLocation, dbNamePBS);
						
						if (Strings.Mid(dsT.DataSetName, 1, 1) == "!")
						{
							result = errPath + "[ER-P140]";
							return result;
						}

						if (dsT.Tables[0].Rows.Count == 0)
						{
							result = invalidPwd;
							return result;
						}

						if (!xTrue(RuntimeHelpers.GetObjectValue(dsT.Tables[0].Rows[0]["MobileAccess"])))
						{
							result = polUserDenied;
							return result;
						}

						if (xTrue(RuntimeHelpers.GetObjectValue(dsT.Tables[0].Rows[0]["DisableAccess"])))
						{
							result = polDisabled;
							return result;
						}
					}

					if (Operators.CompareString(userType, "PDA", false) == 0)
					{
						// PDA needs only a valid login and the global PDA option, and it returns
						// an empty DX part.
						if (!validLogin)
						{
							result = invalidPwd;
							return result;
						}

						if (!pdaModuleAccess)
						{
							result = accDeniedPDA;
							return result;
						}

					}


					// Any other userType is reported as an invalid password, even though the
					// queries above have already run.
					if (Operators.CompareString(userType, "MOB", false) != 0 & Operators.CompareString(userType, "POL", false) != 0 & Operators.CompareString(userType, "PDA", false) != 0)
					{
						result = invalidPwd;
						return result;
					}

					// If DBLocation ends in "\", the joined path has a double backslash. The
					// replace collapses it, e.g. "c:\pbs\" gives
					// "c:\pbs\PeachAPI\PeachAPIConn.txt".
					path = DBLocation + "\\PeachAPI\\PeachAPIConn.txt";
					path = path.Replace(@"\\", "\\");

					if (!File.Exists(path))
					{
						result = errPath + "[ER150]";
						return result;

					}

					fileContents = new List<string>();
					// The file is opened with ReadWrite sharing so it can be read while another
					// process has it open. Lines are read until Peek reports no further character.
					using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
					using (var sr = new StreamReader(fs))
					{
						string line;
						try
						{
							while (sr.Peek() > 0)
							{
								line = sr.ReadLine();
								fileContents.Add(line);
							}
						}
						catch (Exception)
						{
							result = errPath + "[ER160]";
							return result;
						}
					}

					accPortoken = "";
					// Each line is "token|location". The first line whose location equals
					// DBLocation, ignoring case, supplies the token, e.g. "ABC|c:\pbs" matches
					// "C:\PBS" and gives "ABC". DBLocation is compared exactly as passed in. Lines
					// without "|" are skipped, which guarantees parts[1] exists.
					for (int i = 0, loopTo1 = fileContents.Count - 1; i <= loopTo1; i++)
					{
						if (Strings.InStr(fileContents[i], "|", Microsoft.VisualBasic.CompareMethod.Binary) > 0)
						{
							parts = fileContents[i].Split('|');
							if (System.Linq.Enumerable.Count(parts) > 0)
							{
								if (Strings.UCase(parts[1]) == Strings.UCase(DBLocation))
								{
									accPortoken = parts[0];
									break;
								}
							}
						}
					}

					if (Operators.CompareString(accPortoken, "", false) == 0)
					{
						result = errPath + "[ER107]";
						return result;
					}

					// The logo name comes from the username up to its first "_", e.g. "acme_john"
					// gives MobileLogo_acme.png. A "\testsystem" segment is removed (and the path
					// lower-cased), so "c:\pbs\testsystem" looks in "c:\pbs\peachonline\logos".
					logoPrefix = username.Split('_')[0];
					logo = "MobileLogo_" + logoPrefix + ".png";
					path = DBLocation;

					if (Strings.InStr(path, "\\testsystem", Microsoft.VisualBasic.CompareMethod.Binary) > 0)
						path = Strings.LCase(path).Replace("\\testsystem", "");

					fPath = path + @"\peachonline\logos\" + logo;
					logoVersion = "";
					if (File.Exists(fPath))
					{
						fInfo = new FileInfo(fPath);
						// The logo's last write time in yyyyMMddHHmmss form becomes a "?v="
						// suffix. It stays empty when no logo file exists.
						logoVersion = "?v=" + Strings.Format(fInfo.LastWriteTime, "yyyyMMddHHmmss");
					}


					DX = "";
					if (Operators.CompareString(userType, "MOB", false) == 0)
						DX = CreateDXFromDataSet(dsT);
					if (Operators.CompareString(userType, "PDA", false) == 0)
						DX = "";
					if (Operators.CompareString(userType, "POL", false) == 0)
						DX = CreateDXFromDataSet(dsT);

					result = accPortoken + "~~" + logoVersion + "~~" + DX;

				}
				catch (System.Exception ex)
				{
					PBS.LogError(this.GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
					result = "!getMobileUserPDX: " + ex.Message;
				}
			}
			return result;
        }

        /// <summary>
        /// Counts PBSPost.log entries whose posting UID is above Info's LastPostingUID and returns
        /// "count,date of the first such entry". A database error comes back with "!"; a missing
        /// log returns a plain message naming the path.
        /// </summary>
        internal string checkLogFile(string dbLocation)
        {
			DateTime LogDate = default;
			string functionReturnValue;
			DataSet ds;
			double nextPostingUID;
			DateTime PBSLocalDate;
			StreamReader file;
			bool testReaderOpen;
			string purpose, com, TransID, axisValues;
			double count = 0d;
			Boolean isContinuation = false;
			testReaderOpen = false;
			PBSLocalDate = new DateTime();
			TransID = "";
			com = "";
			purpose = "";
			axisValues = "";
			string logLine;
			double postingUID;
			nextPostingUID = 0d;

			// Info and Businfo are joined without a condition, and only the first row is read.
			ds = GetPBSDataDS("Select Name, PbsDate,LastPostingUID from Info,Businfo", dbLocation);

			if (Strings.Mid(ds.DataSetName, 1, 1) == "!")
				functionReturnValue = ds.DataSetName;
			else
			{
				if (!File.Exists(dbLocation + "\\pbspost.log"))
					functionReturnValue = dbLocation + "\\PBSPost.Log not found...";
				else
				{
					PBSLocalDate = Conversions.ToDate(ds.Tables[0].Rows[0]["PbsDate"]);
					// Val of an empty string is 0, so a null LastPostingUID makes the next
					// expected UID 1.
					nextPostingUID = Conversion.Val(RuntimeHelpers.GetObjectValue(Operators.ConcatenateObject(ds.Tables[0].Rows[0]["LastPostingUID"], ""))) + 1;
					file = null;
					try
					{
						file = File.OpenText(dbLocation + "\\PBSPost.log");
						testReaderOpen = true;
						while (file.Peek() >= 0)
						{
							logLine = file.ReadLine();
							isContinuation = false;
							// Log lines are fixed-width, with 1-based positions: 1-16 is the
							// transaction date/id, 18-20 the purpose, 22-31 the posting UID, 33-43
							// com and 44 onward the axis values.
							postingUID = Conversion.Val(Strings.Mid(logLine, 22, 10));
							
							// Lines with a UID below the next expected one were already posted, so
							// they are neither parsed nor counted.
							if (postingUID >= nextPostingUID)
							{
								Stopwatch processingTime = new Stopwatch();
								processingTime.Start();
								TransID = Strings.Trim(Strings.Mid(logLine, 1, 16));
								purpose = Strings.Trim(Strings.Mid(logLine, 18, 3));
								string strCount = Conversions.ToString(postingUID);
								com = Strings.Trim(Strings.Mid(logLine, 33, 11));
								axisValues = Strings.Trim(Strings.Mid(logLine, 44, Strings.Len(logLine) - 43));

								// A purpose starting with ":" marks a continuation line, whose
								// real purpose is the first two characters of com.
								if (Strings.Mid(purpose, 1, 1) == ":")
								{
									isContinuation = true;
									purpose = Strings.Mid(com, 1, 2);
								}
								
								count++;
								
								// Only the first counted entry is date-checked. If it is more than
								// 7 days from PbsDate in either direction (e.g. log day 1 against
								// database day 10), reading stops with an error.
								if (count == 1d)
								{
									LogDate = Conversions.ToDate(TransID);
									if ((System.Math.Abs(Microsoft.VisualBasic.DateAndTime.DateDiff(Microsoft.VisualBasic.DateInterval.Day, LogDate, PBSLocalDate, Microsoft.VisualBasic.FirstDayOfWeek.Sunday,
										Microsoft.VisualBasic.FirstWeekOfYear.Jan1)) > 7L))
									{
										file.Close();
										return "!Log File Transaction date is more than 7 days different than Database date... ";
									}
								}


							}
						}

						file.Close();

						// Conversion.Str puts a leading space before a positive count, e.g. "
						// 5,...". If no entry is counted, LogDate keeps DateTime's default value.
						functionReturnValue = Conversion.Str(count) + "," + LogDate.ToString("dd/MMM/yyyy HH:mm");

					}
					catch (System.Exception ex)
					{
						Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
						PBS.LogError(this.GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
						// The reader is closed only if File.OpenText succeeded, because file is
						// still null otherwise.
						if (testReaderOpen)
							file.Close();
						functionReturnValue = "!" + ex.Message;
						Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
					}
				}
			}

            return functionReturnValue;
        }


        /// <summary>
        /// Turns a location into a folder path ending in "\". Every "./" is replaced by the base
        /// folder and an empty value becomes the base folder. A dotted name without backslashes is
        /// converted, e.g. "pbs" becomes "\pbs\" and "a.b" becomes "a\b\".
        /// </summary>
        private string setDBLocation(string dbLocation)
        {
            if (Operators.CompareString(Strings.Left(dbLocation, 2), "./", false) == 0)
            {
                dbLocation = dbLocation.Replace("./", AppDomain.CurrentDomain.BaseDirectory);
                dbLocation = dbLocation.Replace("/", Conversions.ToString('\\'));
            }

            if (Operators.CompareString(dbLocation, "", false) == 0)
            {
                dbLocation = AppDomain.CurrentDomain.BaseDirectory;
            }

            if (Strings.InStr(dbLocation, "\\", Microsoft.VisualBasic.CompareMethod.Binary) == 0)
            {
                if (Strings.InStr(dbLocation, ".", Microsoft.VisualBasic.CompareMethod.Binary) == 0)
                    dbLocation = "\\" + dbLocation;
                dbLocation = dbLocation.Replace(".", "\\");
            }

            if (Operators.CompareString(Strings.Right(dbLocation, 1), "\\", false) != 0)
            {
                dbLocation = dbLocation + "\\";
            }

            return dbLocation;
        }

        
        /// <summary>
        /// Flattens one worksheet (the first when sheetName is empty) into text, joining cells with
        /// "~_" and rows with "~|". For example, rows [A,B] and [C] give "A~_B~|C".
        /// </summary>
        internal string readExcelFileDX(string fileName, string sheetName = "")
        {
            // The GemBox license is set on every call, before ExcelFile.Load is used.
            SpreadsheetInfo.SetLicense("YOUR-GEMBOX-LICENSE-KEY");
            string functionReturnValue;

            string sheetText, rowText;
			ExcelFile book = null;

			sheetText = "";
			rowText = "";

			try
			{
				book = ExcelFile.Load(fileName);
				ExcelWorksheet exlWorksheet;

				if (Operators.CompareString(sheetName, "", false) == 0)
				{
					exlWorksheet = book.Worksheets[0];
				}
				else
				{
					exlWorksheet = book.Worksheets[sheetName];
				}

				foreach (ExcelRow excelRow in exlWorksheet.Rows)
				{
					rowText = "";
					bool firstCell = true;

					// Only allocated cells are walked, so cells beyond a row's last allocated cell
					// add no separators. Null cells add nothing between their separators.
					foreach (ExcelCell excelCell in excelRow.AllocatedCells)
					{
						//first value in row
						if (!firstCell)
							rowText = rowText + "~_";
						firstCell = false;

						if (excelCell.ValueType != CellValueType.Null)
							rowText = Conversions.ToString(Operators.ConcatenateObject(rowText, excelCell.Value));
						else
						{
							rowText = rowText + "";
						}
					}
					//first row
					if (excelRow.Index > 0)
						sheetText = sheetText + "~|";

					sheetText = sheetText+ rowText;
				}

				functionReturnValue = sheetText;
			}
			catch (System.Exception ex)
			{
				Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                PBS.LogError(GetType().Name + " : " + System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                functionReturnValue = "!" + ex.Message;
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            return functionReturnValue;
        }
        

		
    }

}
