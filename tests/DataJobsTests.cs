/*
 * Each test builds a fresh shop database with Shop.Make, calls the page with its path and checks
 * the text that comes back; a failure comes back as text starting with '!'. The last test reaches
 * the running server over HTTP instead of calling the page directly.
 */
using System;
using System.IO;
using System.Net;
using QuasaNo;
using Xunit;

/// <summary>The data functions served by the page: GetXDX, getdatelist, getDBversion, checkLogFile, and the start.</summary>
public class DataJobsTests
{
    /// <summary>
    /// Seeds the rows that checkLogFile reads: LastPostingUID 41 marks the last posted log entry,
    /// and PbsDate is the database date the log is compared with.
    /// </summary>
    const string Info = "insert into Info (Name, PbsDate) values ('Demo Shop', '2026-12-14'); insert into PBSInfo (TaxRateG) values (15); insert into BusInfo (LastPostingUID) values (41);";

    [Fact]
    public void GetXDX_returns_the_rows_of_the_table_by_one_or_two_index_values()
    {
        string shop = Shop.Make("insert into Product (Part, Descr, Price1) values ('P1', 'Brake pad', 25.5), ('P2', 'Oil filter', 9.95), ('P3', 'Oil filter', 7);");
        var page = new PeachOnlineData();
        // A header row names the columns to return and is followed by a template row; rows are
        // split by '~|' and fields by '~_'. The reply has the same shape, with the row count
        // first.
        string ask = "1~_Descr~_Part~_Price1~|1~_x~_x~_0";
        // The index match ignores case, so 'OIL FILTER' finds both P2 and P3. A second index value
        // 'p3' narrows this to one row, and no match leaves only the header with a count of 0.
        Assert.Equal("2~_Descr~_Part~_Price1~|1~_Oil filter~_P2~_9.95~|2~_Oil filter~_P3~_7", page.GetXDX(ask, shop + "\\pbs.mdb", "Product", "OIL FILTER", ""));
        Assert.Equal("1~_Descr~_Part~_Price1~|1~_Oil filter~_P3~_7", page.GetXDX(ask, shop + "\\pbs.mdb", "Product", "Oil filter", "p3"));
        Assert.Equal("0~_Descr~_Part~_Price1", page.GetXDX(ask, shop + "\\pbs.mdb", "Product", "Wheel", ""));
        Assert.Equal("!Could not find file '" + shop + "\\none.mdb'.", page.GetXDX(ask, shop + "\\none.mdb", "Product", "P1", ""));
        Assert.StartsWith("!", page.GetXDX(ask, shop + "\\pbs.mdb", "NoTable", "P1", ""));
    }

    [Fact]
    public void Getdatelist_gives_the_first_date_one_every_maxItems_rows_and_the_last()
    {
        string shop = Shop.Make(@"insert into PBSTrans (ID, TrnDate, DueDate) values
            ('IE1', '2026-12-01', null), ('IE2', '2026-12-01', '2026-12-20'), ('IE3', '2026-12-05', '2026-12-21'), ('IE4', '2026-12-09', '2026-12-22'), ('IE5', '2026-12-12', '2026-12-23');");
        var page = new PeachOnlineData();
        // The sorted dates are 1, 1, 5, 9 and 12 Dec. With maxItems 2 the expected list matches
        // rows 0, 2 and 4, and 12 Dec, being both a step and the last row, appears only once.
        Assert.Equal("01/Dec/2026,05/Dec/2026,12/Dec/2026", page.getdatelist(shop + "\\pbs.mdb", "select TrnDate from PBSTrans order by TrnDate", 2));
        // The row without a due date gives no entry, and with maxItems 10 only the first and last
        // dates are listed.
        Assert.Equal("20/Dec/2026,23/Dec/2026", page.getdatelist(shop + "\\pbs.mdb", "select DueDate from PBSTrans order by DueDate", 10));
        Assert.Equal("", page.getdatelist(shop + "\\pbs.mdb", "select TrnDate from PBSTrans where ID = 'none'", 2));
        Assert.StartsWith("!getDateList:", page.getdatelist(shop + "\\nothere.mdb", "select TrnDate from PBSTrans", 2));
    }

    [Fact]
    public void GetDBversion_reads_the_version_of_the_file()
    {
        string shop = Shop.Make();
        var page = new PeachOnlineData();
        Assert.Matches(@"^3\.\d+\.\d+$", page.getDBversion(shop, "pbs.mdb"));
        Assert.Equal("!getDBVersion: Could not find file '" + shop + "\\pbsref.mdb'.", page.getDBversion(shop, "pbsref.mdb"));
    }

    [Fact]
    public void CheckLogFile_counts_the_entries_past_the_last_posting_and_checks_their_date()
    {
        string shop = Shop.Make(Info);
        var page = new PeachOnlineData();
        Assert.Equal(shop + "\\PBSPost.Log not found...", page.checkLogFile(shop));
        page.updatePBSPostLog(shop, "12/12/2026 09:30 FNX         41 FX         f=repriceproducts");
        page.updatePBSPostLog(shop, "13/12/2026 14:05 FNX         42 FX         f=repriceproducts");
        page.updatePBSPostLog(shop, "14/12/2026 11:45 FNX         43 FX         f=repriceproducts");
        // Entries 42 and 43 lie past LastPostingUID 41, so the count is 2 and the date shown is
        // that of entry 42.
        Assert.Equal(" 2,13/Dec/2026 14:05", page.checkLogFile(shop));
        Shop.Exec(shop + "/pbs.mdb", "update Info set PbsDate = '2026-12-22'");
        // PbsDate 22 Dec is nine days after the 13 Dec entry, which is more than the seven days
        // allowed.
        Assert.Equal("!Log File Transaction date is more than 7 days different than Database date... ", page.checkLogFile(shop));
    }

    [Fact]
    public void The_started_server_answers_a_post()
    {
        string shop = Shop.Make("insert into Product (Part, Descr) values ('P1', 'Brake pad');");
        using (var wc = new WebClient())
        {
            wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            // The port comes from HTTP_PORT and is 8080 when that variable is unset.
            string url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("HTTP_PORT") ?? "8080") + "/peachonline/peachonlineserver.aspx";
            string body = "f=GetXDX&dxData=" + WebUtility.UrlEncode("1~_Part~_Descr~|1~_x~_x") + "&db=" + WebUtility.UrlEncode(shop + "\\pbs.mdb") + "&TableName=Product&Index1=P1";
            Assert.Equal("1~_Part~_Descr~|1~_P1~_Brake pad", wc.UploadString(url, body));
            wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            Assert.Equal("!Function not defined: nothing", wc.UploadString(url, "f=nothing"));
        }
    }
}
