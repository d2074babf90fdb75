using System;
using System.IO;
using System.Reflection;
using QuasaNo;
using Xunit;

/// <summary>saveExcelFileDX and readExcelFileDX on .xlsx files; GenerateStatistics' database folder.</summary>
public class SpreadsheetTests
{
    [Fact]
    public void SaveExcelFileDX_writes_the_rows_that_readExcelFileDX_reads_back()
    {
        string file = Path.Combine(Shop.Make(), "stock.xlsx");
        var page = new PeachOnlineData();
        Assert.Equal("Success", page.saveExcelFileDX("Part~_Descr~_Qty~|P1~_~_3~|~_Oil filter~_2", file, "Stock"));
        Assert.Equal("Part~_Descr~_Qty~|P1~_~_3~|~_Oil filter~_2", page.readExcelFileDX(file));
        Assert.Equal("Part~_Descr~_Qty~|P1~_~_3~|~_Oil filter~_2", page.readExcelFileDX(file, "stock"));
        Assert.StartsWith("!", page.readExcelFileDX(file, "Prices"));
        Assert.Equal("!Could not find file '" + file + ".bak'.", page.readExcelFileDX(file + ".bak"));
    }

    [Fact]
    public void SetDBLcn_adds_the_12_folder_only_for_version_12_databases()
    {
        MethodInfo setDBLcn = typeof(PeachDataServer.GenerateStatistics).GetMethod("setDBLcn", BindingFlags.NonPublic | BindingFlags.Instance);
        string marker = AppDomain.CurrentDomain.BaseDirectory + "dbVersion12.ini";
        Assert.Equal("C:\\Data\\", setDBLcn.Invoke(new PeachDataServer.GenerateStatistics(), new object[] { "C:\\Data\\" }));
        File.WriteAllText(marker, "");
        try
        {
            var statistics = new PeachDataServer.GenerateStatistics();
            Assert.Equal("C:\\Data\\12\\", setDBLcn.Invoke(statistics, new object[] { "C:\\Data\\" }));
            Assert.Equal("C:\\Data\\12\\x", setDBLcn.Invoke(statistics, new object[] { "C:\\Data\\12\\x" }));
        }
        finally { File.Delete(marker); }
    }
}
