/*
 * Round-trips rows through an .xlsx sheet, and checks that failures come back as text starting
 * with "!" instead of throwing.
 */
using System.IO;
using QuasaNo;
using Xunit;

/// <summary>saveExcelFileDX and readExcelFileDX on .xlsx files.</summary>
public class SpreadsheetTests
{
    [Fact]
    public void SaveExcelFileDX_writes_the_rows_that_readExcelFileDX_reads_back()
    {
        string file = Path.Combine(Shop.Make(), "stock.xlsx");
        var page = new PeachOnlineData();
        // Rows are split by "~|" and cells by "~_"; the empty Descr and Part cells must come back
        // unchanged.
        Assert.Equal("Success", page.saveExcelFileDX("Part~_Descr~_Qty~|P1~_~_3~|~_Oil filter~_2", file, "Stock"));
        Assert.Equal("Part~_Descr~_Qty~|P1~_~_3~|~_Oil filter~_2", page.readExcelFileDX(file));
        // The sheet name is matched without regard to case, so "stock" finds "Stock".
        Assert.Equal("Part~_Descr~_Qty~|P1~_~_3~|~_Oil filter~_2", page.readExcelFileDX(file, "stock"));
        Assert.StartsWith("!", page.readExcelFileDX(file, "Prices"));
        Assert.Equal("!Could not find file '" + file + ".bak'.", page.readExcelFileDX(file + ".bak"));
    }
}
