/*
 * Checks PeachOnlineData's product, pricing, invoice and repricing functions, plus the reference
 * matcher reached over HTTP. Each test seeds a fresh shop with Shop.Make and passes the folder in
 * backslash form. Rows and Fields take the DX reply apart, and Q and P read back what a call
 * wrote. Level and group prices, specials, promotions, markups, tax and rounding all show up as
 * exact numbers traced from the seed values.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using QuasaNo;
using Xunit;

public class ProductJobsTests
{
    /// <summary>
    /// C1 buys at level B, with a group G1 row and a P1 special from quantity 5. Bob sees warehouse
    /// North, plo is price-list-only and dis is disabled. P1 has 10 in stock with 2 on order
    /// overall, and 4 with 1 on order in North.
    /// </summary>
    const string Portal = @"
insert into Info (Name, PbsDate) values ('Test Motors', '2026-12-14');
insert into PBSInfo (TaxRateG) values (15);
insert into BusInfo (LastPostingUID) values (7);
insert into Customer (CustCode, PriceLvl) values ('C1', 'B'), ('C2', '');
insert into POLUsers (UserName, Password, CustCode, Warehouse, FlaggedNotes, ViewSales, PriceListOnly, DisableAccess) values
  ('bob', 'pw', 'C1', 'North', 1, 1, 0, 0), ('plo', 'pw', 'C2', '', 0, 0, 1, 0), ('dis', 'pw', 'C2', '', 0, 0, 0, 1);
insert into CsgnArea (Area) values ('North');
insert into Product (Part, Descr, Barcode, OEM, GrpCode, Notes, PriceList, Price1, Price2, Price3, InStkQty, CustOrdQty) values
  ('P1', 'Filter', '9400000000012', 'OE1', 'G1', 'see *urgent* note', 1, 20, 18, 16, 10, 2);
insert into Product (Part) values ('P9');
insert into ProdCsgn (Part, Area, InStkQty, CustOrdQty) values ('P1', 'North', 4, 1);
insert into ProdAlt (SuppProd, SuppCode, SuppPart) values ('P1', '#AAPI', 'AA1');
insert into CustPrce (CustCode, ""Group"", GrpPrice, Disc, Part, Price, QtyPrice, RefPrice) values ('C1', 'G1', 'C', '10', '', 0, 0, 25), ('C1', '', '', '', 'P1', 12, 5, 0);
insert into PBSTrans (ID, CustCode, Freight) values ('IE100', 'C1', 5.5), ('IE101', 'C2', 1);
insert into stktrans (ID, Reference, Part, Supp, Price, Lne) values ('IE100', 'C1', 'P2', 1, 3, 2), ('IE100', 'C1', 'P1', 2, 18, 1);";
    /// <summary>
    /// A one-row search table whose columns are part, aapi, barcode and supppart; callers append
    /// the four values.
    /// </summary>
    const string Find = "1~_part~_aapi~_barcode~_supppart~|1~_";

    readonly PeachOnlineData page = new PeachOnlineData();
    static string W(string folder) => folder.Replace('/', '\\'); // a location with a "\" is taken as it is
    /// <summary>
    /// StringSplitOptions.None keeps empty fields, so each field keeps its position even when
    /// blank.
    /// </summary>
    static string[] Rows(string dx) => dx.Split(new[] { "~|" }, StringSplitOptions.None);
    static string[] Fields(string row) => row.Split(new[] { "~_" }, StringSplitOptions.None);
    /// <summary>
    /// Adding "" turns a null scalar into an empty string; the pattern drops ".0" only when no
    /// digit follows, so 12.0 reads as 12 while 1.05 stays whole.
    /// </summary>
    static string Q(string shop, string sql, string db = "pbs") => Regex.Replace(Shop.Scalar(shop + "/" + db + ".mdb", sql) + "", @"\.0(?!\d)", "");
    /// <summary>
    /// Joins the listed columns with "|" in SQL: "Price1,Price2" becomes Price1 || '|' || Price2,
    /// so a single scalar carries them all.
    /// </summary>
    static string P(string shop, string cols, string part = "A") => Q(shop, "select " + cols.Replace(",", " || '|' || ") + " from Product where Part = '" + part + "'");
    string Product(string shop, string search, string user = "bob~|pw") => page.POLXGetSpecificProductDX(W(shop), user, Find + search, "");
    /// <summary>
    /// Fields 10 and 11 of P1's data row hold the 25 from RefPrice and the customer's price, as the
    /// first test shows.
    /// </summary>
    string Price(string shop, string sql) { Shop.Exec(shop + "/pbs.mdb", sql); var r = Fields(Rows(Product(shop, "P1~_~_~_"))[1]); return r[10] + "/" + r[11]; }

    [Fact]
    public void GetSpecificProduct_answers_stock_prices_and_the_user()
    {
        string row = Rows(Product(Shop.Make(Portal), "p1~_~_~_"))[1];
        // Stock 10 less 2 on order gives 8, and North's 4 less 1 gives 3; the group row takes
        // level C's 16 less 10% to 14.4, and 5@12 is the quantity price.
        Assert.StartsWith("1~_P1~_OE1~_Filter~_9400000000012~_10~_8~_4~_3~_~_25~_14.4~_5@12~_[{\"area\":\"North\",\"instkqty\":4,\"available\":3}]~_{\"CustCode\":\"C1\",\"OrderAccess\":false,", row);
        Assert.Contains(",\"Warehouse\":\"North\",", row);
        // The row ends with the flagged note word taken from between asterisks, the shop name, and
        // how the part was matched.
        Assert.EndsWith("}~_urgent~_Test Motors~_Part", row);
    }

    [Fact]
    public void GetSpecificProduct_finds_by_alternative_barcode_or_supplier_part_and_checks_the_user()
    {
        string shop = Shop.Make(Portal);
        // The last field of the last row names the search column that produced the match.
        Func<string, string> by = s => Rows(Product(shop, s)).Select(r => Fields(r).Last()).Last();
        Assert.Equal("AAPI", by("X~_aa1~_~_"));
        Assert.Equal("Barcode", by("X~_~_9400000000012~_"));
        Assert.Equal("SuppPart", by("X~_~_~_P1"));
        // A partial barcode finds nothing, leaving only the column row.
        Assert.Single(Rows(Product(shop, "X~_~_940000~_")));
        Assert.Equal("!+Customer not valid", Product(shop, "P1~_~_~_", "bob~|wrong"));
        Assert.Equal("!+Online Portal currently disabled for this user...", Product(shop, "P1~_~_~_", "dis~|pw"));
        // P9 is not on the price list, so the price-list-only user gets no data row for it.
        Assert.Single(Rows(Product(shop, "P9~_~_~_", "plo~|pw")));
    }

    [Fact]
    public void GetSpecificProduct_applies_promotions_supplier_price_markup_future_and_gst()
    {
        string shop = Shop.Make(Portal);
        Func<string, string> price = sql => Price(shop, sql);
        // The promotion ends the day before the pricing date, so 14.4 stands.
        Assert.Equal("25/14.4", price("update Product set Promo2 = 12, ProstDate = '2026-12-01', ProFinDate = '2026-12-13'"));
        Assert.Equal("25/12", price("update Product set ProFinDate = '2026-12-14'"));
        // With the supplier price enforced, Price6 is both the reference price and the customer
        // price.
        Assert.Equal("11/11", price("update Product set Price6 = 11, PriceFRetail = 1; update Customer set PrimarySupplierPriceF = 1, EnforcePriceF = 1"));
        Directory.CreateDirectory(shop + "/POLData");
        // The expected 13.2 is 10% over the promotion's 12; the POLData folder is created just
        // before this step.
        Assert.Equal("25/13.2", price("update Product set Markup = '10', PriceLvl = 'N'; update Customer set PrimarySupplierPriceF = 0"));
        Assert.Equal("30/30", price("update Product set Future1 = 30; update Customer set Cycle = 1"));
        // With prices including GST at 15% and tax code G, both prices come out without tax: 25 /
        // 1.15 = 21.74 and 13.2 / 1.15 = 11.48.
        Assert.Equal("21.74/11.48", price("update Product set Future1 = 0, TaxCode = 'G'; update PBSInfo set GSTIncPrice = 1"));
        Assert.Equal("25/13.2", price("update Product set TaxCode = 'F'"));
    }

    [Fact]
    public void Special_prices_take_the_lowest_row_of_the_pricing_date_and_ordered_quantity()
    {
        string shop = Shop.Make(Portal); // C1 at level B (18): group G1 at C (16) less 10% = 14.4 ref 25; P1 12 from 5 on
        // Only the 25% row falls on the pricing date: 18 less 25% = 13.5, lower than 14.4. The
        // rows that end before or start after that date are ignored, and the 12 needs quantity 5.
        Assert.Equal("20/13.5", Price(shop, @"insert into CustPrce (CustCode, Part, Price, Disc, StartDate, EndDate) values
  ('C1', 'P1', 10, '', null, '2026-12-13'), ('C1', 'P1', 11, '', '2026-12-15', null), ('C1', 'P1', 0, '25', '2026-12-14', '2026-12-14')"));
        // Level B's 18 less 30% = 12.6, which now beats the dated 13.5.
        Assert.Equal("25/12.6", Price(shop, "update CustPrce set GrpPrice = '', Disc = '30' where \"Group\" = 'G1'"));
        page.POLXCreateCOfromSODX(W(shop), "bob~|pw", "RecordCount~_DueDate~|1~_20/12/2026~~RecordCount~_Part~_Ord~|1~_P1~_5");
        // Ordering 5 brings in the 12 quantity price, which is below 12.6.
        Assert.Equal("12", Q(shop, "select Price from stktrans where TrnType = 'CO'"));
    }

    [Fact]
    public void CheckPADX_lists_each_part_found_or_not_then_the_user()
    {
        // Two search rows go in; the reply holds the part table, then "~~", then the user's JSON.
        string[] dx = page.POLXCheckPADX(W(Shop.Make(Portal)), "bob~|pw", "2~_part~_aapi~_barcode~_supppart~|1~_P1~_~_~_~|2~_NOPE~_~_~_", "").Split(new[] { "~~" }, StringSplitOptions.None);
        string[] rows = Rows(dx[0]);
        Assert.StartsWith("2~_part~_supppart~_descr", rows[0]);
        Assert.StartsWith("2~_P1~_P1~_Filter~_9400000000012~_10~_8~_4~_3~_~_25~_14.4~_5@12~_", rows[1]);
        Assert.Equal("3~_NOPE~_~_Not found~_~_X~_~_~_~_~_~_~_~_", rows[2]);
        Assert.StartsWith("{\"CustCode\":\"C1\",", dx[1]);
    }

    [Fact]
    public void GetInvoiceDetails_gives_the_customers_invoice_and_its_lines()
    {
        string shop = W(Shop.Make(Portal));
        Assert.Equal("1~_CustCode~_Freight~|1~_C1~_5.5~~2~_Part~_Supp~_Price~|1~_P1~_2~_18~|2~_P2~_1~_3", page.POLXGetInvoiceDetails(shop, "bob~|pw", "100"));
        Assert.Equal("!+Invoice not found", page.POLXGetInvoiceDetails(shop, "bob~|pw", "101"));
        Assert.Equal("!+Viewing Sales is not enabled for this Customer", page.POLXGetInvoiceDetails(shop, "plo~|pw", "100"));
    }

    /// <summary>
    /// Group G1 takes 10% and 25% off Price1. Level L1 has a general row and a row for supplier S1.
    /// M1 rounds to 5 cents and M2 to dollars. A has no preferred supplier, B's is S1, and F has a
    /// fixed price.
    /// </summary>
    const string Prices = @"
insert into Info (Name, PbsDate, MultiPlvl) values ('T', '2026-12-14', 1);
insert into PBSInfo (TaxRateG) values (15);
insert into BusInfo (LastPostingUID) values (7);
insert into ""Group"" (Code, PriceDisc1, PriceDisc3) values ('G1', 10, 25);
insert into PriceLvl (SuppCode, Code, PriceDisc1, CostDisc) values ('', 'L1', '10', '41'), ('S1', 'L1', '49.995', '');
insert into Markup (Code, RoundTo, Pc1, Pc2) values ('M1', '5', 50, 20), ('M2', 'D', 55, 22);
insert into Product (Part, GrpCode, PriceLvl, Markup, PrefSupp, TaxCode, Price1, Price2, Price3, Price4, LastCost, AveCost, CurrCost, FixPrice) values
  ('A', 'G1', 'L1', 'M1', '', 'G', 100, 1, 2, 3, 10, 12, 11, 0), ('B', 'G1', 'L1', 'M1', 'S1', '', 100, 1, 2, 3, 10, 0, 0, 0), ('F', '', '', 'M1', '', '', 9, 8, 0, 0, 10, 0, 0, 1);";

    [Fact]
    public void RepriceProducts_answers_one_part_then_writes_each_branch_and_logs_the_runs()
    {
        string shop = Shop.Make(Prices);
        Shop.Database(shop, "pbsref", "insert into RefPart (Part, Markup, Cost, PriceA, PriceB) values ('R1', 'M1', 10, 1, 2), ('R2', 'M1', 0, 1, 2);");
        // Group G1 on part B gives 100 less 10% = 90 for Price2 and 100 less 25% = 75 for Price4,
        // with Price3 untouched; naming a part only answers, as the check below shows.
        Assert.Equal("1~_Part~_GrpCode~_Price1~_Price2~_Price3~_Price4~_Price5~_Price6~|1~_B~_G1~_100~_90~_2~_75~_0~_0", page.repriceProducts(W(shop), "G1", "", "", "B"));
        // B prefers S1, so the S1 row applies: 100 less 49.995% = 50.005, which becomes 50.01.
        Assert.Equal("1~_B~_L1~_100~_50.01~_2~_3~_0~_0~_ 0", Rows(page.repriceProducts(W(shop), "", "L1", "", "B"))[1]); // PriceLvl S1/L1 by PrefSupp
        // Cost 20.07 with M1: 150% gives 30.105, which becomes 30.1 at 5 cents, and 120% gives
        // 24.084, which becomes 24.08 to the cent.
        Assert.Equal("1~_B~_M1~_30.1~_24.08~_2~_3~_0~_0~_0", Rows(page.repriceProducts(W(shop), "", "", "M1", "B", 0, 20.07))[1]); // 5c, then cents
        // Reference part R1 costs 10 and M2 rounds to dollars: 155% gives 15.5, then 16, and 122%
        // gives 12.2, then 12.
        Assert.Equal("1~_R1~_M2~_16~_12~_0~_0~_0~_0~_10", Rows(page.repriceProducts(W(shop), "", "", "M2", "R1", repriceRefFileYN: true))[1]); // dollars
        Assert.Equal("100|1", P(shop, "Price1,Price2", "B"));
        Assert.Equal("Success", page.repriceProducts(W(shop), "", "", "M1"));
        // A's new prices follow its AveCost of 12: 150% = 18 and 120% = 14.4. The old prices and
        // the pricing date are kept, and fixed-price F stays at 9.
        Assert.Equal("18|14.4|100|1|2026-12-14|9", P(shop, "Price1,Price2,OldPrice1,OldPrice2,PriceUpdated,(select Price1 from Product where Part = 'F')"));
        Assert.Equal("Success", page.repriceProducts(W(shop), "(ALL)", "", ""));
        Assert.Equal("18|16.2|2|13.5", P(shop, "Price1,Price2,Price3,Price4"));
        Assert.Equal("Success", page.repriceProducts(W(shop), "", "L1", ""));
        Assert.Equal("16.2|10.61", P(shop, "Price2,CurrCost")); // 18 less 41% = 10.62: 9.23 without tax, tax put back, to the cent
        Assert.Equal("Success", page.repriceProducts(W(shop), "", "", "(ALL)", repriceRefFileYN: true));
        // R1 with cost 10 gets 15 and 12 and keeps its old PriceA; R2 with no cost is left as it
        // was.
        Assert.Equal("R1 15 12 1 2026-12-14,R2 1 2 0 ", Q(shop, "select group_concat(Part || ' ' || PriceA || ' ' || PriceB || ' ' || OldPriceA || ' ' || ifnull(DateUpdated, ''), ',') from RefPart", "pbsref"));
        // Eight calls in all, the answer-only ones included, took the posting UID from 7 to 15,
        // and each logged one line.
        Assert.Equal("15", P(shop, "(select LastPostingUID from BusInfo)"));
        string[] log = File.ReadAllLines(shop + "/PBSPost.log");
        Assert.Equal(8, log.Length);
        Assert.Matches(@" FNX {9}15 FX {9}f=repriceproducts&dblocation=.*&grpcode=&plvlcode=&markupcode=\(ALL\)&part=&price=0&cost=0&uidRange=&repriceRefFileYN=True$", log[7]);
        shop = Shop.Make(Prices);
        Assert.Equal("Success", page.repriceProducts(W(shop), "G1", "", "", UIDRange: "2-3"));
        // A lies outside the range and keeps Price2 at 1, while B gets 100 less 10% = 90.
        Assert.Equal("1|90", Q(shop, "select group_concat(Price2, '|') from Product where Part in ('A', 'B')")); // UIDs 2 to 3 only
    }

    [Fact]
    public void ProductMatchesFromReference_tries_the_six_steps_in_order()
    {
        string shop = Shop.Make(@"insert into Product (Part, Barcode, Brand, CurrCost) values
  ('P1', '', '', 0), ('P2', '111', 'BX', 0), ('P3', '222', 'BX', 0), ('P4', '', 'BX', 0), ('P-5', '', '', 10), ('P6', '', '', 0), ('P7', '', '', 0), ('P8', '', 'BX', 0);
insert into ProdAlt (SuppProd, SuppCode, SuppPart) values ('P1', '#AAPI', 'AA1');");
        Shop.Database(shop, "pbsref", @"insert into RefPart (Part, Barcode, Brand, AAPI, OEM, Cost) values ('R1', '', '', 'AA1', '', 0), ('R2a', '111', 'ZZ', 'A2', '', 0),
  ('R2', '111', 'BX', 'A2', '', 0), ('R3', '222', 'ZZ', '', '', 0), ('P4', '', 'BX', 'A4', '', 0), ('P5', '', '', 'A5', '', 20), ('P5', '', '', 'A5', '', 10.5),
  ('P6', '', '', 'A6', '', 0), ('P7', '', '', '', '', 0), ('R8', '', 'BX', 'A8', 'P8', 0);");
        string url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("HTTP_PORT") ?? "8080") + "/peachonline/peachonlineserver.aspx";
        // Posts a form to the server page, so the function is reached as a client reaches it; the
        // reply is split into rows.
        Func<string, string, string[]> post = (list, options) => Rows(Encoding.UTF8.GetString(new WebClient().UploadValues(url,
            new NameValueCollection { { "f", "getProductMatchesFromReferenceDX" }, { "dbLocation", shop }, { "PartList", list }, { "optionsDX", options } })));
        string[] rows = post("P1~_P2~_P3~_P4~_P-5~_~_P6~_P7~_P8~_NONE", "1~_UpdatePartCostWithin~_MatchUsingOEM~|1~_10~_1");
        Assert.Equal("10~_status~_part~_altpart", rows[0].Substring(0, 25));
        // P1 matches through its AAPI alternative. P2 matches through barcode and brand, skipping
        // R2a, whose brand differs. P3 matches through barcode alone. P-5 reaches P5 with the 10.5
        // cost, which is within 10% of 10 where 20 is not. P8 reaches R8 through OEM.
        Assert.Equal(new[] { "1:AAPI R1", "2:BarcodeBrand R2", "3:Barcode R3", "4:PartBrand P4", "5:PartCost P5", "X:None ", "6:Part P6", "X:None P7", "4:PartBrand R8", "X:None " },
            rows.Skip(1).Select(r => Fields(r)[1] + " " + Fields(r)[6]));
        Assert.Equal("7", Fields(rows[5])[5]);
        // Without options, P-5 falls back to step 6 and P8 finds no OEM match.
        Assert.Equal(new[] { "6:Part 6", "X:None " }, post("P-5~_P8", "").Skip(1).Select(r => Fields(r)[1] + " " + Fields(r)[5]));
        var match = typeof(PeachOnlineData).GetMethod("getProductMatchesFromReferenceDX", BindingFlags.NonPublic | BindingFlags.Instance);
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // Under a culture with a decimal comma, the option 10.5 must still read as ten and a half
        // for P-5 to match by cost; the finally block restores the culture for later tests.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE"); // a decimal comma
        try { Assert.Contains("~|1~_5:PartCost~_", (string)match.Invoke(page, new object[] { shop, "P-5", "1~_UpdatePartCostWithin~|1~_10.5" })); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }
}
