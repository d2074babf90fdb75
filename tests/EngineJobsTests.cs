/*
 * Opens each fresh shop database through the DAO engine and positions Product on a part with Seek.
 * It then checks the text or number that the page or UpdateInvoice builds from that part's
 * ProdCsgn rows and the CsgnArea settings.
 */
using Microsoft.Office.Interop.Access.Dao;
using QuasaNo;
using Xunit;

/// <summary>The first commit's functions that need nothing but the Access engine.</summary>
public class EngineJobsTests
{
    /// <summary>
    /// P1 has four named areas plus one with an empty name, and P2 has one area. In CsgnArea, South
    /// is excluded and West is disabled, and only North and South use transit areas.
    /// </summary>
    const string Areas = @"
insert into Product (Part, InStkQty, CustOrdQty, BkOrdQty, SuppOrdQty) values ('P1', 12, 3, 1, 4.5), ('P2', 1, 0, 0, 0);
insert into ProdCsgn (Part, Area, InStkQty, CustOrdQty, JCOrdQty) values
  ('P2', 'North', 7, 0, 0), ('P1', 'South', 2, 0, 0), ('P1', '', 5, 0, 0), ('P1', 'West', 1, 0, 0), ('P1', 'North', 10, 3, 2.5);
insert into CsgnArea (Area, ""Exclude"", DisableArea, UseTransitArea) values ('North', 0, 0, 1), ('South', 1, 0, 1), ('West', 0, 1, 0);";

    static Database Open(string folder) => new DBEngine().OpenDatabase(folder + "\\PBS.Mdb", false, false, ";pwd=");

    /// <summary>
    /// Seek needs an index to be set, so each table is opened with the index it is searched by.
    /// </summary>
    static Recordset Table(Database db, string name, string index)
    {
        Recordset rs = db.OpenRecordset(name);
        rs.Index = index;
        return rs;
    }

    [Fact]
    public void GetProdAltCount_counts_distinct_alternatives()
    {
        Database db = Open(Shop.Make(@"insert into ProdAlt (SuppProd, SuppCode, SuppPart) values
            ('P1', 'S1', 'X1'), ('P1', 'S1', 'X1'), ('p1', 'S2', 'X1'), ('P1', 'S1', 'P1'), ('P2', 'S1', 'X9');"));
        var page = new PeachOnlineData();
        // P1 has four rows, one of them a duplicate and one spelled 'p1', and the part is passed
        // with spaces around it. A blank or unknown part counts 0.
        Assert.Equal(2, page.getProdAltCount(" P1 ", db));
        Assert.Equal(3, page.getProdAltCount("P1", db, false));
        Assert.Equal(0, page.getProdAltCount("  ", db));
        Assert.Equal(0, page.getProdAltCount("P3", db));
    }

    [Fact]
    public void CreateAreaQty_lists_the_named_areas_of_the_product_or_its_totals()
    {
        Database db = Open(Shop.Make(Areas));
        Recordset product = Table(db, "Product", "Part"), csgn = Table(db, "ProdCsgn", "Part");
        product.Seek("=", "P1");
        var page = new PeachOnlineData();
        // Available is InStkQty − CustOrdQty − JCOrdQty, so North gives 10 − 3 − 2.5 = 4.5. The
        // area with an empty name is not listed, and an empty area argument lists the product
        // totals instead.
        Assert.Equal("[['Area','In Stk','Avail'],['North',10,4.5],['South',2,2],['West',1,1]]", page.createAreaQty("ALL", ref product, ref csgn));
        Assert.Equal("[['In Stk',12],['C/Ord',3],['BkOrd',1],['S/Ord',4.5]]", page.createAreaQty("", ref product, ref csgn));
        product.Seek("=", "P2");
        Assert.Equal("[['Area','In Stk','Avail'],['North',7,7]]", page.createAreaQty("ALL", ref product, ref csgn));
    }

    [Fact]
    public void CreateAreaQtyNonExclJSON_leaves_out_excluded_and_disabled_areas()
    {
        Database db = Open(Shop.Make(Areas + "insert into Product (Part) values ('P3'); insert into ProdCsgn (Part, Area, InStkQty) values ('P3', 'South', 4);"));
        Recordset product = Table(db, "Product", "Part"), csgn = Table(db, "ProdCsgn", "Part"), areas = Table(db, "CsgnArea", "Area");
        var page = new PeachOnlineData();
        product.Seek("=", "P1");
        // Only North is left, because South is excluded and West is disabled. An empty area gives
        // empty text, and so does P3, whose only area is excluded.
        Assert.Equal("[{\"area\":\"North\",\"instkqty\":10,\"available\":4.5}]", page.createAreaQtyNonExclJSON("ALL", ref product, ref csgn, areas));
        Assert.Equal("", page.createAreaQtyNonExclJSON("", ref product, ref csgn, areas));
        product.Seek("=", "P3");
        Assert.Equal("", page.createAreaQtyNonExclJSON("ALL", ref product, ref csgn, areas));
    }

    [Fact]
    public void CreateAreaDetails_gives_the_one_area_in_any_case()
    {
        Database db = Open(Shop.Make(Areas));
        Recordset product = Table(db, "Product", "Part"), csgn = Table(db, "ProdCsgn", "Part");
        product.Seek("=", "P1");
        var page = new PeachOnlineData();
        // The name is trimmed and matched in any case, so ' north' finds North, with Available 10
        // − 3 − 2.5 = 4.5. An unknown area gives empty text.
        string details = page.createAreaDetails(" north", ref product, ref csgn);
        Assert.StartsWith("{\"Area\":\"North\",\"InStkQty\":10,\"CustOrdQty\":3,", details);
        Assert.Contains("\"Available\":4.5,", details);
        Assert.EndsWith("}", details);
        Assert.Equal("", page.createAreaDetails("East", ref product, ref csgn));
    }

    [Fact]
    public void IsTransitAreaDAO_needs_both_areas_to_be_transit_areas()
    {
        Database db = Open(Shop.Make(Areas));
        var invoice = new UpdateInvoice { CsgnAreaSet = Table(db, "CsgnArea", "Area") };
        // North and South both use transit areas and give −1. West does not use one and East has
        // no CsgnArea row, so both of those give 0.
        Assert.Equal(-1, invoice.isTransitAreaDAO("north", "SOUTH"));
        Assert.Equal(0, invoice.isTransitAreaDAO("North", "West"));
        Assert.Equal(0, invoice.isTransitAreaDAO("North", "East"));
    }
}
