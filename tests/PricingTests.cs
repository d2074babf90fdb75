using Microsoft.Office.Interop.Access.Dao;
using QuasaNo;
using Xunit;

public class PricingTests
{
    readonly PeachOnlineData page = new PeachOnlineData();
    readonly Database db = new DBEngine().OpenDatabase(Shop.Make(@"
insert into Info (Name, PbsDate) values ('T', '2026-12-14');
insert into Product (Part, Price1, Price2, Price3, Price4) values ('P1', 20, 18, 16, 0);
insert into CustPrce (CustCode, Part, ""Group"", GrpPrice, Disc, Price, QtyPrice, RefPrice, StartDate, EndDate) values
  ('A', '', 'G1', '', '10', 0, 0, 40, null, null), ('A', 'P1', '', '', '', 15, 0, 0, null, null),
  ('B', 'P1', '', '', '10', 0, 0, 0, null, null), ('B', '', 'G1', 'C', '5', 0, 0, 30, null, null), ('B', '', 'G1', 'x', '3', 0, 0, 0, null, null),
  ('D', 'P1', '', '', '', 10, 0, 0, null, '2026-12-10'), ('D', 'P1', '', '', '', 12, 0, 0, '2026-12-20', null), ('D', 'P1', '', '', '', 17, 0, 0, '2026-12-01', '2026-12-14'),
  ('E', 'P1', '', '', '', 11, 5, 0, null, null), ('E', 'P1', '', '', '', 9, 10, 0, null, null), ('E', '', 'G1', '', '20', 0, 0, 0, null, null);") + "\\PBS.Mdb", false, false, ";pwd=");
    Recordset Prod() { Recordset rs = db.OpenRecordset("Product"); rs.Index = "Part"; rs.Seek("=", "P1"); return rs; }

    double Spec(string cust, int qty = 1, string date = "")
    {
        Recordset rows = db.OpenRecordset("SELECT CustCode,Group,SubGroup,Disc,GrpPrice,Part,Price,QtyPrice,RefPrice,StartDate,EndDate,PromoCode,Brand FROM CustPrce where CustCode = '" + cust + "' order by UID");
        page.CRefPrice = 1; page.CustomerDisc = "?"; page.QtyPriceLevels = "";
        return page.SpecPriceArray("A", "20", db.OpenRecordset("Select PbsDate from Info"), Prod(), null, null, null, rows.GetRows(9), qty, rows.RecordCount, date, false);
    }

    [Fact]
    public void CalcTaxPrice_and_MURound_round_as_told()
    {
        Assert.Equal(90, page.CalcTaxPrice(100, "10", 0));
        Assert.Equal(17.49, page.CalcTaxPrice(19.99, "12.5", 0));
        Assert.Equal(19.99, page.CalcTaxPrice(19.99, "", 0));
        Assert.Equal(89.999, page.CalcTaxPrice(100, "10", 15), 9); // 78.26 without tax, tax put back
        Assert.Equal(12.35, page.MURound(12.345, ""));
        Assert.Equal(12.34, page.MURound(12.341, "N"));
        Assert.Equal(13, page.MURound(12.5, "d"));
        Assert.Equal(12.35, page.MURound(12.37, "5"));
        Assert.Equal(12, page.MURound(12.49, "100"));
        Assert.Equal(0.99, page.MURound(1, "3"));
    }

    [Fact]
    public void CalcPrice_takes_the_customer_level_of_the_product()
    {
        Recordset prod = Prod();
        Assert.Equal(18, page.CalcPrice("b", 20, null, prod, null, null, null, 1, "", false));
        Assert.Equal("B", page.CustomerPLvl);
        Assert.Equal(18, page.basePrice);
        Assert.Equal(16, page.CalcPrice(" Cx", 20, null, prod, null, null, null, 1, "", false));
        Assert.Equal(20, page.CalcPrice("H", 7, null, prod, null, null, null, 1, "", false));
        Assert.Equal("A", page.CustomerPLvl);
        Assert.Equal(7.35, page.CalcPrice("D", 7.349, null, prod, null, null, null, 1, "", false));
        Assert.Equal(7, page.CalcPrice("L", 7, null, prod, null, null, null, 1, "", false));
        Assert.Equal(7, page.CalcPrice("", 7, null, prod, null, null, null, 1, "", false));
        Assert.Equal(7, page.basePrice);
    }

    [Fact]
    public void SpecPriceArray_takes_the_lowest_row_with_its_ref_price_and_disc()
    {
        Assert.Equal(15, Spec("A"));                   // part price 15 below 20 less 10%
        Assert.Equal(1, page.CRefPrice);               // the ref price of a row not taken stays out
        Assert.Equal("", page.CustomerDisc);
        Assert.Equal(15.2, Spec("B"));                 // level C 16 less 5% below 20 less 10% and 20 less 3%
        Assert.Equal(30, page.CRefPrice);
        Assert.Equal("5", page.CustomerDisc);
        Assert.Equal(0, Spec("none"));
    }

    [Fact]
    public void SpecPriceArray_keeps_rows_of_the_pricing_date_and_quantity()
    {
        Assert.Equal(17, Spec("D"));
        Assert.Equal(10, Spec("D", 1, "05/12/2026"));
        Assert.Equal(16, Spec("E"));                   // 20 less 20%; the quantity rows wait
        Assert.Equal("5@11,10@9", page.QtyPriceLevels);
        Assert.Equal(11, Spec("E", 5));
        Assert.Equal(9, Spec("E", 12));
    }
}
