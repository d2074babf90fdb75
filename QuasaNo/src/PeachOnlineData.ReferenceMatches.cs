/*
 * Matches each part number in a delimited list against a reference Access database and returns one
 * delimited result row per part. getProductMatchesFromReferenceDX opens the shop database pbs.mdb
 * and the reference database pbsref.mdb. It reads cost, barcode and brand for each part from the
 * Product table. It then tries a fixed series of lookups through the indexes of the refpart table,
 * with follow-up filtering queries built by openReferenceQuery, and the first lookup that succeeds
 * sets the match status and the reference columns of that row. The recordsets are opened once and
 * repositioned with Seek for every part, so each lookup step sets the index it needs before
 * seeking.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace QuasaNo
{
    public partial class PeachOnlineData
    {
        /// <summary>
        /// Returns a header row followed by one row per entry of PartList, with fields joined by
        /// "~_" and rows joined by "~|". On any exception it returns "!" followed by the exception
        /// message instead. optionsDX carries two options read through PBS.getO:
        /// UpdatePartCostWithin, a cost tolerance in percent, and MatchUsingOEM, which enables
        /// lookups on the OEM index when nonzero. A blank entry in PartList still yields a row,
        /// with status "X:None".
        /// </summary>
        private string getProductMatchesFromReferenceDX(string dbLocation, string PartList, string optionsDX)
        {
            string getProductMatchesFromReferenceDXRet = default;
            // Declared outside the try and set to null so the catch can tell which databases were
            // opened before the failure and close only those.
            Microsoft.Office.Interop.Access.Dao.Database PADB = null;
            Microsoft.Office.Interop.Access.Dao.Recordset PARs;
            Microsoft.Office.Interop.Access.Dao.Database refDb = null;
            Microsoft.Office.Interop.Access.Dao.Recordset PBSrsp;
            Microsoft.Office.Interop.Access.Dao.Recordset relRef;
            Microsoft.Office.Interop.Access.Dao.Recordset relValues;
            string refFmt;
            string sql;
            string ret;
            int rocnt;
            string roDlmA;
            string roDlmC;
            string roOut;
            string[] roS;
            string roSplit;
            double sCost;
            // The cost step (status 5) runs only when this value is above zero. Conversion.Val
            // reads the leading number of the text, so a non-numeric value gives 0 and turns that
            // step off.
            double UsePF = default;
            // When nonzero, this enables the fallback lookups on the OEM index in steps 4, 5 and
            // 6. It is read with Conversion.Val in the same way, so non-numeric text leaves it at
            // 0.
            double matchUsingOEM = default;
            int rc;
            int tmp;
            string BarCode = "";     // PBS Product BarCode
            string Brand = "";       // PBS Product Brand
            // Set only when the part is found in Product and read only inside that branch, so a
            // value left from an earlier part is never used for a later one.
            string compressedPart = "";
            string pasuppPart;       // PBS AAPI supplier part
            string pbsaltPart;
            string pbsAltBarCode;
            string reAapi;           // Reference AAPI
            string rePart;           // Found Reference Part
            string relDesc;          // Reference description
            string reBarcode;        // Reference barcode
            string reBrand;          // Reference brand
            string reMfgCode;        // Reference manufacturer code
            string matchStatus;      // Match status
            string rUID;             // Reference UID
            string rePriA;           // Reference PriA
            string sModel;
            string Searchfor;

            try
            {
                // Both databases are opened with the same password from dbPwd. The three shop
                // recordsets come from pbs.mdb; the reference recordset and every filtering query
                // come from pbsref.mdb.
                PADB = DBEngine.OpenDatabase(dbLocation + @"\pbs.mdb", false, false, @";pwd=" + dbPwd);
                refDb = DBEngine.OpenDatabase(dbLocation + @"\pbsref.mdb", false, false, @";pwd=" + dbPwd);
                // Turns "^" into "&" and "`" into "<" in every part number before any lookup, so
                // the seeks and the echoed part column use those characters.
                PartList = PartList.Replace("^", "&").Replace("`", "<");
                // Product Alt (part source for PBS)
                PBSrsp = PADB.OpenRecordset("ProdAlt");
                // Seek works only on a table-type recordset with an index set, so each recordset
                // gets one here. The index of relRef is changed again inside each lookup step
                // before its Seek.
                PBSrsp.Index = "ProdSupp";

                // refpart (Reference Database)
                relRef = refDb.OpenRecordset("refpart");
                relRef.Index = "MfgPart";

                // Product (Source for PBS Part cost, barcode and brand)
                PARs = PADB.OpenRecordset("Product");
                PARs.Index = "Part";

                // Delimiters to identify fields and groups
                roDlmA = PBS.splitTables;
                // The three separators come from PBS. The "~~", "~_" and "~|" markers in the
                // inputs are replaced by them, and only the first character of each is used for
                // splitting.
                roSplit = PBS.splitFields;
                roDlmC = PBS.splitRows;
                // Only the "~_" marker is converted in PartList, so its entries are separated by
                // the first character of splitFields.
                PartList = PartList.Replace("~_", roSplit);

                // Options DX
                roOut = optionsDX;
                roOut = roOut.Replace("~~", roDlmA);
                roOut = roOut.Replace("~_", roSplit);
                roOut = roOut.Replace("~|", roDlmC);
                // Splits the options into rows on the first character of splitRows; this array is
                // then passed to PBS.getO with each option name.
                roS = roOut.Split(roDlmC[0]);
                // Both options are read from this array before roS is reused below for the part
                // list.
                UsePF = Conversion.Val(PBS.getO(roS, 1, "UpdatePartCostWithin"));

                // filtering
                matchUsingOEM = Conversion.Val(PBS.getO(roS, 1, "MatchUsingOEM"));

                // Count # of parts to be returned
                rocnt = PartList.Split(roSplit[0]).Count();
                ret = "";

                // Set up output string
                string[] roH;
                // rocnt counts the PartList entries, split the same way as roS below. The array
                // therefore has one slot for the header plus one for each part, and row rc is
                // stored at rc + 1.
                roH = new string[rocnt + 1];
                string[] roHa;
                // The header starts with the part count, trimmed because Conversion.Str puts a
                // leading space before positive numbers. The 13 column names follow in the order
                // in which each data row fills roHa[1] to roHa[13]. The same array is reused as
                // the buffer for every data row.
                roHa = new[] { Strings.Trim(Conversion.Str(rocnt)), "status", "part", "altpart", "altbcode", "refuid", "refpart", "refdescr", "refbarcode", "refbrand", "refprice1", "refaapi", "altaapi", "refmfgcode" };
                // The output joins with the literal "~_" and "~|" markers, not with the PBS
                // separators used to split the input.
                roH[0] = string.Join("~_", roHa);
                roS = PartList.Split(roSplit[0]);

                // Column list shared by every filtering query; each caller appends its own
                // PARAMETERS prefix and where clause. Desc is in brackets because DESC is a
                // reserved word in Access SQL.
                refFmt = "Select UID,Part,Barcode,[Desc],PriceA,Cost,Brand,AAPI,MFGCode from Refpart ";

                // Build Element list
                var loopTo = roS.Count() - 1;
                // One pass per PartList entry. Every per-row variable is reset at the top of the
                // pass, so no value from the previous part carries into this row.
                for (rc = 0, tmp = loopTo; rc <= tmp; rc++)
                {
                    var loopTo1 = roHa.Length - 1;
                    for (int e = 0, tmp1 = loopTo1; e <= tmp1; e++)
                        roHa[e] = "";  // clear the element (array)
                    matchStatus = "";
                    rUID = "";
                    rePart = "";
                    relDesc = "";
                    reBarcode = "";
                    reBrand = "";
                    rePriA = "";
                    reAapi = "";
                    reMfgCode = "";
                    pbsaltPart = "";
                    pbsAltBarCode = "";
                    pasuppPart = "";
                    sModel = "";
                    BarCode = "";
                    Brand = "";
                    sCost = 0;
                    sModel = roS[rc];
                    // A blank entry skips all lookups. Its row still goes out, numbered, with
                    // status "X:None" and an empty part column.
                    if (Operators.CompareString(sModel, "", false) > 0) // leave a blank line with no request.
                    {
                        // try to get cost & barcode & brand

                        PARs.Seek("=", sModel);
                        // Only parts found in the Product table are matched at all. A part missing
                        // there gets "X:None" even if the reference database has it.
                        if (PARs.NoMatch == false) // there is a part in the Custom Data Base
                        {
                            BarCode = xTrim(PARs.Fields["Barcode"].Value);
                            Brand = xTrim(PARs.Fields["Brand"].Value);
                            // Cost falls back from CurrCost to LastCost to AveCost and takes the
                            // first nonzero value. If all three are 0, the cost step (status 5) is
                            // skipped.
                            sCost = xVal(PARs.Fields["CurrCost"].Value);
                            if (sCost == 0d)
                                sCost = xVal(PARs.Fields["LastCost"].Value);
                            if (sCost == 0d)
                                sCost = xVal(PARs.Fields["AveCost"].Value);
                            // After each exact-part seek, the compressed form is tried as a second
                            // key. This happens only when it differs from the part as given, so no
                            // seek is repeated with the same key.
                            compressedPart = PBS.getCompressedPart(sModel);
                            PBSrsp.Index = "ProdSupp";
                            // The seek passes the part and the supplier code together as the two
                            // keys of ProdSupp. A found row gives the supplier part used for the
                            // AAPI lookup, which is also echoed in the altaapi column.
                            PBSrsp.Seek("=", sModel, "#AAPI");
                            if (PBSrsp.NoMatch == false)
                            {
                                pasuppPart = xTrim(PBSrsp.Fields["SuppPart"].Value);
                            }

                            // Each step runs only while matchStatus is still empty, so the first
                            // step that succeeds decides the row. The status prefixes 1 to 6
                            // record that order.
                            if (Operators.CompareString(pasuppPart, "", false) > 0) // if an AAPI item then try to confirm via AAPI
                            {
                                // Step 1 looks up the supplier part in the reference AAPI index.
                                relRef.Index = "AAPI";
                                relRef.Seek("=", pasuppPart);
                                if (relRef.NoMatch == false)
                                {
                                    rePart = xTrim(relRef.Fields["Part"].Value);
                                    relDesc = xTrim(relRef.Fields["Desc"].Value);
                                    rUID = Conversions.ToString(xVal(relRef.Fields["UID"].Value));
                                    rePriA = Conversions.ToString(xVal(relRef.Fields["PriceA"].Value));
                                    reBarcode = xTrim(relRef.Fields["Barcode"].Value);
                                    reBrand = xTrim(relRef.Fields["Brand"].Value);
                                    reAapi = xTrim(relRef.Fields["AAPI"].Value);
                                    reMfgCode = xTrim(relRef.Fields["MFGCode"].Value);
                                    matchStatus = "1:AAPI";
                                }
                            }

                            if (Operators.CompareString(matchStatus, "", false) == 0) // try by UPC & check UPC
                            {
                                if (Operators.CompareString(BarCode, "", false) > 0)
                                {
                                    // Steps 2 and 3 look for a reference row with the same
                                    // barcode. The seek leaves relRef on that row, which step 3
                                    // reads if the brand-filtered query finds nothing.
                                    relRef.Index = "Barcode";
                                    relRef.Seek("=", BarCode);
                                    if (relRef.NoMatch == false)
                                    {
                                        // With a brand, a query looks for a reference row that
                                        // matches both barcode and brand. The query opens a
                                        // separate recordset, so relRef stays on the row the
                                        // barcode seek found.
                                        if (Operators.CompareString(Brand, "", false) > 0) // direct Brand & UPC Match
                                        {
                                            sql = "PARAMETERS pBarcode Text ( 255 ), pBrand Text ( 255 ); " + refFmt + "where Barcode = pBarcode and brand = pBrand";
                                            // Barcode and Brand fill pBarcode and pBrand in the
                                            // order the PARAMETERS clause declares them.
                                            relValues = openReferenceQuery(refDb, sql, BarCode, Brand);
                                            if (relValues.RecordCount > 0) // direct Brand & UPC Match
                                            {
                                                relValues.MoveFirst();
                                                rePart = xTrim(relValues.Fields["Part"].Value);
                                                relDesc = xTrim(relValues.Fields["Desc"].Value);
                                                rUID = Conversions.ToString(xVal(relValues.Fields["UID"].Value));
                                                rePriA = Conversions.ToString(xVal(relValues.Fields["PriceA"].Value));
                                                reBarcode = xTrim(relValues.Fields["Barcode"].Value);
                                                reBrand = xTrim(relValues.Fields["Brand"].Value);
                                                reAapi = xTrim(relValues.Fields["AAPI"].Value);
                                                reMfgCode = xTrim(relValues.Fields["MFGCode"].Value);
                                                matchStatus = "2:BarcodeBrand";
                                            }

                                            relValues.Close();
                                        }

                                        // Reached when the brand is empty or no row matched both
                                        // barcode and brand. The row found by the barcode seek is
                                        // then taken as it stands.
                                        if (Operators.CompareString(matchStatus, "", false) == 0) // brand not exact match
                                        {
                                            rePart = xTrim(relRef.Fields["Part"].Value);
                                            relDesc = xTrim(relRef.Fields["Desc"].Value);
                                            rUID = Conversions.ToString(xVal(relRef.Fields["UID"].Value));
                                            rePriA = Conversions.ToString(xVal(relRef.Fields["PriceA"].Value));
                                            reBarcode = xTrim(relRef.Fields["Barcode"].Value);
                                            reBrand = xTrim(relRef.Fields["Brand"].Value);
                                            reAapi = xTrim(relRef.Fields["AAPI"].Value);
                                            reMfgCode = xTrim(relRef.Fields["MFGCode"].Value);
                                            matchStatus = "3:Barcode";
                                        }
                                    }
                                }
                            }

                            if (Operators.CompareString(matchStatus, "", false) == 0) // didn't find by barcode and brand so look by part and brand
                            {
                                // Step 4 needs a brand. With an empty brand, the code goes
                                // straight to the cost and part steps.
                                if (Operators.CompareString(Brand, "", false) > 0) // Look by Part then by Brand
                                {
                                    // exact match by part and brand
                                    relRef.Index = "PartBrand";
                                    relRef.Seek("=", sModel, Brand);
                                    // The compressed part is tried with the same brand only when
                                    // the exact part and brand found nothing.
                                    if (relRef.NoMatch && Operators.CompareString(compressedPart, sModel, false) != 0) // not found try compressed part
                                        relRef.Seek("=", compressedPart, Brand);
                                    if (relRef.NoMatch == false) // exact match by part
                                    {
                                        rePart = xTrim(relRef.Fields["Part"].Value);
                                        relDesc = xTrim(relRef.Fields["Desc"].Value);
                                        rUID = Conversions.ToString(xVal(relRef.Fields["UID"].Value));
                                        rePriA = Conversions.ToString(xVal(relRef.Fields["PriceA"].Value));
                                        reBarcode = xTrim(relRef.Fields["Barcode"].Value);
                                        reBrand = xTrim(relRef.Fields["Brand"].Value);
                                        reAapi = xTrim(relRef.Fields["AAPI"].Value);
                                        reMfgCode = xTrim(relRef.Fields["MFGCode"].Value);
                                        matchStatus = "4:PartBrand";
                                    }
                                    else if (relRef.NoMatch && matchUsingOEM != 0d) // Use OEM - search by OEM and then try by OEM & exact brand match
                                    {
                                        // The OEM fallback seeks the OEM index with the part, then
                                        // with the compressed part. Searchfor keeps whichever key
                                        // found a row, so the query below filters on the same
                                        // value. A row found by OEM alone does not set a status:
                                        // only an OEM row that also has the brand does, and
                                        // otherwise the later steps run.
                                        Searchfor = sModel;
                                        relRef.Index = "OEM";
                                        relRef.Seek("=", Searchfor);
                                        if (relRef.NoMatch && Operators.CompareString(compressedPart, Searchfor, false) != 0)
                                        {
                                            Searchfor = compressedPart;
                                            relRef.Seek("=", Searchfor);
                                        }

                                        if (relRef.NoMatch == false)
                                        {
                                            // exact match by OEM and Brand
                                            sql = "PARAMETERS pSearch Text ( 255 ), pBrand Text ( 255 ); " + refFmt;
                                            sql = sql + "where OEM = pSearch and brand = pBrand";
                                            // A match by OEM and brand is reported with the same
                                            // "4:PartBrand" status as a match by part and brand.
                                            relValues = openReferenceQuery(refDb, sql, Searchfor, Brand);
                                            if (relValues.RecordCount > 0) // exact match by OEM and Brand
                                            {
                                                relValues.MoveFirst();
                                                rePart = xTrim(relValues.Fields["Part"].Value);
                                                relDesc = xTrim(relValues.Fields["Desc"].Value);
                                                rUID = Conversions.ToString(xVal(relValues.Fields["UID"].Value));
                                                rePriA = Conversions.ToString(xVal(relValues.Fields["PriceA"].Value));
                                                reBarcode = xTrim(relValues.Fields["Barcode"].Value);
                                                reBrand = xTrim(relValues.Fields["Brand"].Value);
                                                reAapi = xTrim(relValues.Fields["AAPI"].Value);
                                                reMfgCode = xTrim(relValues.Fields["MFGCode"].Value);
                                                matchStatus = "4:PartBrand";
                                            }

                                            relValues.Close();
                                        }
                                    }
                                }
                            }

                            // Step 5 runs only when no earlier step matched, the shop part has a
                            // cost and a tolerance is set. For example, with no brand, cost 10 and
                            // UpdatePartCostWithin 5, a reference Cost of 11 is about 9.52 percent
                            // off and fails, so the row falls through to step 6.
                            if (Operators.CompareString(matchStatus, "", false) == 0 && sCost > 0d && UsePF > 0d) // Cost match - if nothing so far and we have a cost we can try this
                            {
                                relRef.Index = "Part";
                                Searchfor = sModel;
                                relRef.Seek("=", Searchfor);
                                // Key order is part, then compressed part, then OEM. When the
                                // compressed part differs and was already tried, the OEM seek uses
                                // it as Searchfor, so the OEM index is searched only by the
                                // compressed part and the retry below is skipped.
                                if (relRef.NoMatch && Operators.CompareString(compressedPart, Searchfor, false) != 0) // part & compressed part
                                {
                                    Searchfor = compressedPart;
                                    relRef.Seek("=", Searchfor);
                                }
                                if (relRef.NoMatch && matchUsingOEM != 0d)
                                {
                                    relRef.Index = "OEM";
                                    relRef.Seek("=", Searchfor);
                                    if (relRef.NoMatch && Operators.CompareString(compressedPart, Searchfor, false) != 0)
                                    {
                                        Searchfor = compressedPart;
                                        relRef.Seek("=", Searchfor);
                                    }
                                }

                                // match by part or OEM with cost within the tolerance
                                if (relRef.NoMatch == false)
                                {
                                    sql = "PARAMETERS pSearch Text ( 255 ); " + refFmt;
                                    // relRef.Index is "OEM" only when the Part seeks failed and
                                    // the OEM fallback found the row. The where clause therefore
                                    // filters the same column the seek matched.
                                    if (Operators.CompareString(relRef.Index, "OEM", false) == 0)
                                        sql = sql + "where OEM = pSearch ";
                                    else
                                        sql = sql + "where Part = pSearch ";
                                    // The tolerance is the percentage difference against the mean
                                    // of both costs. For example, with shop cost 10 and reference
                                    // Cost 11: abs(11-10) / ((11+10)/2) * 100 = 1 / 10.5 * 100 ≈
                                    // 9.52, so the row matches when UsePF is 9.52 or more.
                                    // val(Cost &'') turns a null Cost into 0 instead of null. The
                                    // numbers are put into the SQL as text, in the invariant culture's
                                    // form, which the Access query parser reads on any machine.
                                    sql = sql + " and abs((val(Cost &'')- " + sCost.ToString(CultureInfo.InvariantCulture) + ") / ((Cost+ " + sCost.ToString(CultureInfo.InvariantCulture) + ")/2) * 100) <= " + UsePF.ToString(CultureInfo.InvariantCulture);
                                    // Only Searchfor is passed, because the costs and the
                                    // tolerance are already part of the SQL text and pSearch is
                                    // the only declared parameter.
                                    relValues = openReferenceQuery(refDb, sql, Searchfor);
                                    if (relValues.RecordCount > 0) // exact match by Cost
                                    {
                                        // When several reference rows pass the filter, the first
                                        // row the query returns is taken.
                                        relValues.MoveFirst();
                                        rePart = xTrim(relValues.Fields["Part"].Value);
                                        relDesc = xTrim(relValues.Fields["Desc"].Value);
                                        rUID = Conversions.ToString(xVal(relValues.Fields["UID"].Value));
                                        rePriA = Conversions.ToString(xVal(relValues.Fields["PriceA"].Value));
                                        reBarcode = xTrim(relValues.Fields["Barcode"].Value);
                                        reBrand = xTrim(relValues.Fields["Brand"].Value);
                                        reAapi = xTrim(relValues.Fields["AAPI"].Value);
                                        reMfgCode = xTrim(relValues.Fields["MFGCode"].Value);
                                        matchStatus = "5:PartCost";
                                    }

                                    relValues.Close();
                                }
                            }

                            // Step 6 repeats the seek sequence of step 5 without the cost check
                            // and takes the row the seek lands on. It also runs when step 5 found
                            // a row but none passed the cost filter.
                            if (Operators.CompareString(matchStatus, "", false) == 0) // direct part match
                            {
                                relRef.Index = "Part";
                                Searchfor = sModel;
                                relRef.Seek("=", Searchfor);
                                if (relRef.NoMatch && Operators.CompareString(compressedPart, Searchfor, false) != 0) // part & compressed part
                                {
                                    Searchfor = compressedPart;
                                    relRef.Seek("=", Searchfor);
                                }
                                if (relRef.NoMatch && matchUsingOEM != 0d)
                                {
                                    relRef.Index = "OEM";
                                    relRef.Seek("=", Searchfor);
                                    if (relRef.NoMatch && Operators.CompareString(compressedPart, Searchfor, false) != 0)
                                    {
                                        Searchfor = compressedPart;
                                        relRef.Seek("=", Searchfor);
                                    }
                                }

                                // If these seeks also fail, every reference field stays empty and
                                // the row ends as "X:None".
                                if (relRef.NoMatch == false)
                                {
                                    rePart = xTrim(relRef.Fields["Part"].Value);
                                    relDesc = xTrim(relRef.Fields["Desc"].Value);
                                    rUID = Conversions.ToString(xVal(relRef.Fields["UID"].Value));
                                    rePriA = Conversions.ToString(xVal(relRef.Fields["PriceA"].Value));
                                    reBarcode = xTrim(relRef.Fields["Barcode"].Value);
                                    reBrand = xTrim(relRef.Fields["Brand"].Value);
                                    reAapi = xTrim(relRef.Fields["AAPI"].Value);
                                    reMfgCode = xTrim(relRef.Fields["MFGCode"].Value);
                                    matchStatus = "6:Part";
                                }
                            }
                        }
                    }

                    // clear out ones with no barcode or no aapi
                    if (Operators.CompareString(reAapi, "", false) == 0 && Operators.CompareString(reBarcode, "", false) == 0)
                        matchStatus = "";
                    // A match whose reference row has neither an AAPI code nor a barcode was
                    // cleared just above. It is reported as "X:None", while its other reference
                    // fields, such as refpart and refdescr, stay in the row.
                    if (Operators.CompareString(matchStatus, "", false) == 0)
                        matchStatus = "X:None";
                    // Row numbers start at 1 so they line up with roH, where slot 0 holds the
                    // header.
                    roHa[0] = Conversions.ToString(rc + 1);
                    roHa[1] = matchStatus;
                    roHa[2] = sModel;
                    roHa[3] = pbsaltPart;
                    roHa[4] = pbsAltBarCode;
                    roHa[5] = rUID;
                    roHa[6] = rePart;
                    roHa[7] = relDesc;
                    roHa[8] = reBarcode;
                    roHa[9] = reBrand;
                    roHa[10] = rePriA;
                    roHa[11] = reAapi;
                    roHa[12] = pasuppPart;
                    roHa[13] = reMfgCode;
                    // roHa is reused for every part, so it is joined into a string here before the
                    // next pass clears it.
                    roH[rc + 1] = string.Join("~_", roHa);
                }

                // write the build array back as a delimited string
                ret = string.Join("~|", roH);
                // The recordsets are closed before their databases. On an exception the catch
                // closes the databases, and their recordsets with them.
                PARs.Close();
                PBSrsp.Close();
                relRef.Close();
                refDb.Close();
                PADB.Close();
                getProductMatchesFromReferenceDXRet = ret;
            }
            catch (Exception ex)
            {
                // Logs the class and method name with the message, then closes whichever databases
                // were opened.
                PBS.LogError(this.GetType().Name + " : " + MethodBase.GetCurrentMethod().Name, ex.Message);
                if (refDb != null)
                    refDb.Close();
                if (PADB != null)
                    PADB.Close();
                // The leading "!" marks the result as an error message, since a normal result
                // starts with the part count.
                getProductMatchesFromReferenceDXRet = "!" + ex.Message;
            }

            return getProductMatchesFromReferenceDXRet;
        }

        /// <summary>
        /// Runs a parameterized query against db and returns its open recordset, which the caller
        /// closes. The entries of values fill the declared parameters by position, in the order of
        /// the PARAMETERS clause, so each caller passes them in that order.
        /// </summary>
        private static Microsoft.Office.Interop.Access.Dao.Recordset openReferenceQuery(Microsoft.Office.Interop.Access.Dao.Database db, string sql, params string[] values)
        {
            // An empty name makes a temporary QueryDef that DAO does not save in the database.
            Microsoft.Office.Interop.Access.Dao.QueryDef qd = db.CreateQueryDef("", sql);
            // Entry i of values goes to the i-th declared parameter.
            for (int i = 0; i < values.Length; i++)
                qd.Parameters[i].Value = values[i];
            return qd.OpenRecordset();
        }
    }
}
