/*
 * Posts customer orders for user u, who belongs to customer C1 and warehouse North. Each test then
 * reads back the PBSTrans header, the stktrans lines and the Product figures to check pricing, tax
 * and stock values. It also checks that the packing slip number moves on only when an order
 * succeeds.
 */
using System.IO;
using Microsoft.Office.Interop.Access.Dao;
using QuasaNo;
using Xunit;

/// <summary>Customer orders: POLXCreateCOfromSODX, UpdateCustomerOrderDX (UpdateInvoice) and its stock lookups.</summary>
public class OrderTests
{
    /// <summary>
    /// LastPackSlip 100 makes the first order CO101. Price level B takes Price2, and P2's zero
    /// Price2 leaves it at its Price1 of 20. The {0} placeholder sets GSTIncPrice.
    /// </summary>
    const string Rows = @"
insert into Info (Name, PbsDate, BOSystem) values ('Shop', '2026-12-14', 0);
insert into PBSInfo (TaxRateG, GSTIncPrice) values (15, {0});
insert into BusInfo (LastPackSlip) values (100);
insert into Customer (CustCode, Name, PriceLvl) values ('C1', 'Cust One', 'B');
insert into POLUsers (UserName, Password, CustCode, Warehouse) values ('u', 'p', 'C1', 'North');
insert into Product (Part, Descr, Price1, Price2, AveCost, TaxCode, CustOrdQty) values ('P1', 'Widget', 10, 8, 5, 'G', 1), ('P2', 'Gadget', 20, 0, 12, 'F', 0);
insert into ProdCsgn (Part, Area) values ('P1', 'North');";

    // Test folders hold a '.', which the POLX functions would turn into '\': pass them with '\' instead.
    static string Make(int gstIncPrice = 0) => Shop.Make(string.Format(Rows, gstIncPrice)).Replace('/', '\\');
    /// <summary>
    /// Turns the folder back to '/' so the same file can be opened for a direct query.
    /// </summary>
    static object Q(string folder, string sql) => Shop.Scalar(Path.Combine(folder.Replace('\\', '/'), "pbs.mdb"), sql);
    /// <summary>
    /// Builds an order from a header row, its values row and a line section whose column row starts
    /// with RecordCount; each line is added as a '~|'-led row.
    /// </summary>
    static string Order(string header, string values, string lines) =>
        header + "~|" + values + "~~RecordCount~_Part~_Description~_Ord~_Supp~_RefPrice~_Disc~_Price" + lines;

    [Fact]
    public void POLXCreateCOfromSODX_writes_a_priced_order_and_adds_the_ordered_quantities()
    {
        string folder = Make();
        var page = new PeachOnlineData();
        string dx = "RecordCount~_DueDate~_DelNme~_OrderNo~_Note~|1~_20/12/2026~_Deliv~_PO7~_Hello~~RecordCount~_Part~_Ord~|1~_P1~_3~|2~_P2~_2";
        Assert.Equal("Success:CO101", page.POLXCreateCOfromSODX(folder, "u~|p", dx));

        // SubTotal = 3 × 8 + 2 × 20 = 64, of which 24 is TaxG and 40 is TaxF. Tax is 15% of 24 =
        // 3.6, the total is 67.6, and COGS is 3 × 5 + 2 × 12 = 39.
        Assert.Equal("CO|101|2026-12-14|2026-12-20|Cust One|Deliv|PO7|Hello|North|64.0|3.6|3.6|24.0|40.0|67.6|67.6|39.0|2",
            Q(folder, "select TrnType||'|'||PackSlip||'|'||TrnDate||'|'||DueDate||'|'||Name||'|'||DelName||'|'||OrderNo||'|'||Message||'|'||Area||'|'||SubTotal||'|'||SalesTax||'|'||GST||'|'||TaxG||'|'||TaxF||'|'||Total||'|'||UnPaid||'|'||COGS||'|'||Items from PBSTrans where ID = 'CO101'"));
        Assert.Equal("1 P1 Widget 3.0 10.0 8.0 5.0 G C1 2026-12-20 North,2 P2 Gadget 2.0 20.0 20.0 12.0 F C1 2026-12-20 North",
            Q(folder, "select group_concat(Lne||' '||Part||' '||Descr||' '||Supp||' '||RefPrice||' '||Price||' '||Cost||' '||TaxCode||' '||Reference||' '||DueDate||' '||Area) from (select * from stktrans where ID = 'CO101' and TrnType = 'CO' order by Lne)"));
        string check = page.POLXCheckPADX(folder, "u~|p", "RecordCount~_part~|1~_P1~|2~_P2", "");
        string[] priced = check.Split(new[] { "~~" }, System.StringSplitOptions.None)[0].Split(new[] { "~|" }, System.StringSplitOptions.None);
        // The stored prices must equal the ones POLXCheckPADX quotes for the same parts.
        Assert.Equal(PBS.getO(priced, 1, "price") + " " + PBS.getO(priced, 2, "price"), Q(folder, "select group_concat(printf('%g', Price), ' ') from stktrans"));
        // P1's CustOrdQty goes from 1 + 3 = 4, valued at 3 × 8 = 24. LocalQty falls by the amount
        // ordered, and LocalVal equals LocalQty × AveCost: −3 × 5 = −15.
        Assert.Equal("4.0 24.0 -3.0 -15.0,2.0 40.0 -2.0 -24.0", Q(folder, "select group_concat(CustOrdQty||' '||CustOrdVal||' '||LocalQty||' '||LocalVal) from Product"));
        Assert.Equal(0.0, Q(folder, "select CustOrdQty from ProdCsgn"));
        Assert.Equal(101L, Q(folder, "select LastPackSlip from BusInfo"));

        // An unknown part fails the whole order and uses up no packing slip number, as the later
        // CO104 shows.
        Assert.Equal("!+Product: P9 not found...", page.POLXCreateCOfromSODX(folder, "u~|p", dx.Replace("P2", "P9")));

        // Each line is priced on its own: a special price (P1) or a promotion (P2) on an earlier line leaves P3 its supplier price.
        Shop.Exec(folder.Replace('\\', '/') + "/pbs.mdb", @"update Customer set PriceLvl = 'A', PrimarySupplierPriceF = 1; insert into CustPrce (CustCode, Part, Price) values ('C1', 'P1', 9);
            update Product set Promo1 = 15, ProstDate = '2026-12-01', ProFinDate = '2026-12-31' where Part = 'P2'; insert into Product (Part, Price1, Price6, PriceFRetail) values ('P3', 50, 40, 1), ('O''R1', 5, 0, 0);");
        // These orders are CO102 and CO103. P3 is 40 in both, whether the line before it had a
        // special price or a promotion.
        foreach (string first in new[] { "P1", "P2" })
        {
            page.POLXCreateCOfromSODX(folder, "u~|p", "RecordCount~_DueDate~|1~_20/12/2026~~RecordCount~_Part~_Ord~|1~_" + first + "~_1~|2~_P3~_1");
            string[] listed = page.POLXCheckPADX(folder, "u~|p", "RecordCount~_part~|1~_" + first + "~|2~_P3", "").Split(new[] { "~~" }, System.StringSplitOptions.None)[0].Split(new[] { "~|" }, System.StringSplitOptions.None);
            Assert.Equal("40", PBS.getO(listed, 2, "price"));
        }
        Assert.Equal("P1 9.0,P3 40.0,P2 15.0,P3 40.0", Q(folder, "select group_concat(Part||' '||Price) from (select * from stktrans where ID > 'CO101' order by ID, Lne)"));
        // A part code containing an apostrophe still posts.
        Assert.Equal("Success:CO104", page.POLXCreateCOfromSODX(folder, "u~|p", "RecordCount~_DueDate~|1~_20/12/2026~~RecordCount~_Part~_Ord~|1~_O'R1~_1"));
    }

    [Fact]
    public void UpdateCustomerOrderDX_replaces_an_existing_order_under_its_packing_slip()
    {
        string folder = Make();
        var page = new PeachOnlineData();
        const string header = "UID~_CustCode~_PackSlip~_DueDate~_Area";
        Shop.Exec(folder.Replace('\\', '/') + "/pbs.mdb", "update Product set LocalQty = 10");
        // A UID and packing slip of 0 create a new order, CO101.
        Assert.Equal("Success:CO101", page.UpdateCustomerOrderDX(Order(header, "0~_C1~_0~_20/12/2026~_North", "~|2~_P1~_W~_3~_3~_10~_~_8~|3~_P2~_G~_2~_2~_20~_~_20"), folder));
        long uid = (long)Q(folder, "select UID from PBSTrans");

        // The same UID with packing slip 101 replaces the order's lines: P1 goes from 3 to 1 and
        // P2 from 2 to 5.
        Assert.Equal("Success:CO101", page.UpdateCustomerOrderDX(Order(header, uid + "~_C1~_101~_20/12/2026~_North", "~|2~_P1~_W~_1~_1~_10~_~_8~|3~_P2~_G~_5~_5~_20~_~_20"), folder));
        // Only the new lines count. P1: CustOrdQty 1 + 1 = 2, value 8, LocalQty 10 − 1 = 9,
        // LocalVal 9 × 5 = 45. P2: 5, value 100, LocalQty 5, LocalVal 5 × 12 = 60.
        Assert.Equal("2.0 8.0 9.0 45.0,5.0 100.0 5.0 60.0", Q(folder, "select group_concat(CustOrdQty||' '||CustOrdVal||' '||LocalQty||' '||LocalVal) from Product"));
        Assert.Equal(0.0, Q(folder, "select CustOrdQty from ProdCsgn"));
        // One header remains, with SubTotal 1 × 8 + 5 × 20 = 108.
        Assert.Equal("CO101 108.0", Q(folder, "select group_concat(ID||' '||SubTotal) from PBSTrans"));
        Assert.Equal("P1 1.0,P2 5.0", Q(folder, "select group_concat(Part||' '||Ord) from stktrans"));
        Assert.Equal(101L, Q(folder, "select LastPackSlip from BusInfo"));

        Assert.Equal("!Packing Slip 999 not found. It may have just been deleted or invoiced.",
            page.UpdateCustomerOrderDX(Order(header, "7~_C1~_999~_20/12/2026", "~|2~_P1~_W~_1~_1~_10~_~_8"), folder));
    }

    [Fact]
    public void UpdateCustomerOrderDX_takes_tax_out_of_inclusive_prices_adds_freight_tax_and_honours_EXEMPT()
    {
        string folder = Make(1);
        var page = new PeachOnlineData();
        const string header = "UID~_CustCode~_PackSlip~_Freight~_TaxNumber~_PayDate~_DueDate~_Cartons";
        // Prices include 15% tax, so 2 × 11.5 = 23 is 20 plus 3 tax. The freight of 50 adds 7.5
        // tax, giving SalesTax 10.5 and a Total of 20 + 50 + 10.5 = 80.5.
        Assert.Equal("Success:CO101", page.UpdateCustomerOrderDX(Order(header, "0~_C1~_0~_50~_~_~_~_", "~|2~_P1~_W~_2~_2~_11.5~_~_11.5"), folder));
        // EXEMPT keeps 23 as the SubTotal and puts it in TaxF, leaving only the freight's 7.5 tax:
        // 23 + 50 + 7.5 = 80.5.
        Assert.Equal("Success:CO102", page.UpdateCustomerOrderDX(Order(header, "0~_C1~_0~_50~_EXEMPT~_~_~_", "~|2~_P1~_W~_2~_2~_11.5~_~_11.5"), folder));
        Assert.Equal("CO101 20.0 10.5 23.0 0.0 80.5,CO102 23.0 7.5 0.0 23.0 80.5",
            Q(folder, "select group_concat(ID||' '||SubTotal||' '||SalesTax||' '||TaxG||' '||TaxF||' '||Total) from (select * from PBSTrans order by ID)"));
    }

    [Fact]
    public void GetInStkQtyDAO_reads_the_product_one_area_or_all_counted_areas()
    {
        string folder = Shop.Make(@"insert into Product (Part, InStkQty) values ('P1', 12);
insert into ProdCsgn (Part, Area, InStkQty) values ('P1', 'North', 10), ('P1', 'South', 2), ('P1', 'West', 4), ('P1', 'N#1', 8), ('P1', 'East', 16), ('P2', 'North', 32);
insert into CsgnArea (Area, ""Exclude"") values ('North', 0), ('South', 1), ('West', 0), ('N#1', 0);");
        Database db = new DBEngine().OpenDatabase(folder + "\\PBS.Mdb", false, false, ";pwd=");
        var invoice = new UpdateInvoice { Prodset = db.OpenRecordset("Product"), CsgnSet = db.OpenRecordset("ProdCsgn"), CsgnAreaSet = db.OpenRecordset("CsgnArea") };
        invoice.Prodset.Index = "Part";
        invoice.CsgnSet.Index = "Part";
        invoice.CsgnAreaSet.Index = "Area";
        // With the last argument false, the product's own 12 comes back rather than North's 10.
        Assert.Equal(12f, invoice.getInStkQtyDAO("P1", "North", false));
        // A single area is read even when CsgnArea excludes it, and an area with no row gives 0.
        Assert.Equal(2f, invoice.getInStkQtyDAO("P1", "south", true));
        Assert.Equal(0f, invoice.getInStkQtyDAO("P1", "Zone", true));
        // 'all' sums North's 10 and West's 4. South is excluded, East has no CsgnArea row, N#1 is
        // not counted either, and the last row belongs to P2.
        Assert.Equal(14f, invoice.getInStkQtyDAO("P1", "all", true));
        Assert.Equal(0f, invoice.getInStkQtyDAO("P1", "", true));
        Assert.Equal(0f, invoice.getInStkQtyDAO("P3", "ALL", true));
    }
}
