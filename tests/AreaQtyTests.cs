/*
 * Checks createAreaQtyDRV on hand-built tables. Given an area name and area row views, it returns
 * a bracketed list of each area with its stock and available quantity. Given an empty name and no
 * views, it lists the product row's four totals instead.
 */
using System.Data;
using QuasaNo;
using Xunit;

public class AreaQtyTests
{
    [Fact]
    public void CreateAreaQtyDRV_lists_each_area_or_the_product_totals()
    {
        var page = new PeachOnlineData();
        var product = new DataTable();
        foreach (var c in new[] { "Instkqty", "CustOrdQty", "BkOrdQty", "SuppOrdQty" }) product.Columns.Add(c, typeof(double));
        product.Rows.Add(12, 3, 1, 4.5);
        var areas = new DataTable();
        areas.Columns.Add("Area"); areas.Columns.Add("Instkqty", typeof(double)); areas.Columns.Add("CustOrdQty", typeof(double)); areas.Columns.Add("JCOrdQty", typeof(double));
        areas.Rows.Add("North", 10, 3, 2.5);
        areas.Rows.Add("South", 2, 0, 0);

        // Avail is Instkqty less CustOrdQty and JCOrdQty: North gives 10 − 3 − 2.5 = 4.5 and South
        // gives 2 − 0 − 0 = 2.
        string withAreas = page.createAreaQtyDRV("North", product.Rows[0], new[] { areas.DefaultView[0], areas.DefaultView[1] });
        Assert.Equal("[['Area','In Stk','Avail'],['North',10,4.5],['South',2,2]]", withAreas);

        string totals = page.createAreaQtyDRV("", product.Rows[0], new DataRowView[0]);
        Assert.Equal("[['In Stk',12],['C/Ord',3],['BkOrd',1],['S/Ord',4.5]]", totals);
    }
}
