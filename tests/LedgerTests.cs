/*
 * Works one small set of books through posting, balances, opening balances and reposting. After
 * each step it reads GLTrans and GL back as one string each. In the expected entries, each posted
 * row debits the debtors code D with its total, credits the sales code with the total less tax,
 * and credits the GST code G with the tax.
 */
using QuasaNo;
using Xunit;

/// <summary>The general ledger (UpdateGL) through the page's six functions.</summary>
public class LedgerTests
{
    /// <summary>
    /// I1 and I2 are IE rows of 115 and 230 with 15 and 30 tax, and I2 names its own sales code S2.
    /// T1 is a negative TI, J1 is a JN with no tax, and the QU row is never posted.
    /// </summary>
    const string Books = @"
insert into BusInfo (DebtorsGL, SalesGL, GSTGL) values ('D', 'S', 'G');
insert into GL (GLCode) values ('D'), ('S'), ('S2'), ('G');
insert into PBSTrans (ID, TrnType, TrnDate, Total, SalesTax, GLCode) values
  ('I1', 'IE', '2026-04-01', 115, 15, ''), ('I2', 'IE', '2026-04-03', 230, 30, 'S2'), ('T1', 'TI', '2026-04-02', -23, -3, null),
  ('J1', 'JN', '2026-04-05', 10, 0, ''), ('Q1', 'QU', '2026-04-01', 999, 0, '');";

    static readonly PeachOnlineData Page = new PeachOnlineData();

    static string Sql(string shop, string sql) => System.Convert.ToString(Shop.Scalar(shop + "/pbs.mdb", sql));

    static string Balances(string shop) => Sql(shop, "select group_concat(GLCode || '=' || Balance, ' ') from (select * from GL order by GLCode)");

    static string Entries(string shop) => Sql(shop, "select group_concat(TrnID || ':' || GLCode || '=' || Amount, ' ') from (select * from GLTrans order by TrnDate, UID)");

    [Fact]
    public void UpdateGLPost_posts_the_one_id_or_the_first_ones_in_date_order_once()
    {
        string shop = Shop.Make(Books);
        Assert.Equal("Success", Page.UpdateGLPost(shop, "I2"));
        // For I2: D +230, S2 −(230 − 30) = −200, and G −30.
        Assert.Equal("I2:D=230.0 I2:S2=-200.0 I2:G=-30.0", Entries(shop));
        Assert.Equal("D=230.0 G=-30.0 S=0.0 S2=-200.0", Balances(shop));
        // With no id and a count of 2, the first two unposted rows by date are I1 (1 Apr) and T1
        // (2 Apr), because I2 is already posted.
        Assert.Equal("Success", Page.UpdateGLPost(shop, "", 2));
        Assert.Equal("I1,I2,T1", Sql(shop, "select group_concat(ID) from (select ID from PBSTrans where GLPosted order by ID)"));
        Assert.Equal("Success", Page.UpdateGLPost(shop));
        // The second call finds nothing left to post and still returns Success.
        Assert.Equal("Success", Page.UpdateGLPost(shop));
        Assert.Equal("I1:D=115.0 I1:S=-100.0 I1:G=-15.0 T1:D=-23.0 T1:S=20.0 T1:G=3.0 I2:D=230.0 I2:S2=-200.0 I2:G=-30.0 J1:D=10.0 J1:S=-10.0 J1:G=0.0", Entries(shop));
        // D = 115 − 23 + 230 + 10 = 332, G = −15 + 3 − 30 = −42, and S = −100 + 20 − 10 = −90.
        Assert.Equal("D=332.0 G=-42.0 S=-90.0 S2=-200.0", Balances(shop));
        Assert.StartsWith("!Could not find file", Page.UpdateGLPost(shop + "/none"));
    }

    [Fact]
    public void CalcGLBalance_starts_at_the_latest_opening_balance_and_takes_the_day_only_when_asked()
    {
        string shop = Shop.Make(@"insert into GLOB (GLCode, OBDate, Amount) values ('D', '2026-03-01', 5), ('D', '2026-04-03', 1000);
insert into GLTrans (GLCode, TrnDate, Amount) values ('D', '2026-04-01', 115), ('D', '2026-04-03 10:30:00', 230), ('D', '2026-04-05', 10), ('S', '2026-04-01', -7);");
        // The latest opening balance up to the date is 1000 on 3 Apr. Taking the day adds the 230
        // booked that morning, while leaving the day out gives just 1000.
        Assert.Equal(1230, Page.calcGLBalance(shop, "D", "03/Apr/2026", true));
        Assert.Equal(1000, Page.calcGLBalance(shop, "D", "03/Apr/2026", false));
        // The lowercase code still matches: 1000 + 230 + 10 = 1240, and the 115 dated before the
        // opening balance is ignored.
        Assert.Equal(1240, Page.calcGLBalance(shop, "d", "05/Apr/2026", true));
        Assert.Equal(5, Page.calcGLBalance(shop, "D", "01/Apr/2026", false));
        Assert.Equal(-7, Page.calcGLBalance(shop, "S", "01/Apr/2026", true));
        Assert.Equal(0, Page.calcGLBalance(shop, "X", "05/Apr/2026", true));
    }

    [Fact]
    public void UpdateGLBalance_sets_the_one_code_or_every_code()
    {
        string shop = Shop.Make(@"insert into GL (GLCode, Balance) values ('D', 1), ('S', 1);
insert into GLOB (GLCode, OBDate, Amount) values ('D', '2026-04-02', 50);
insert into GLTrans (GLCode, TrnDate, Amount) values ('D', '2026-04-01', 115), ('D', '2026-04-02', 3), ('D', '2027-01-01', 4), ('S', '2026-04-01', -7);");
        Assert.Equal("Success", Page.UpdateGLBalance(shop, "S"));
        Assert.Equal("D=1.0 S=-7.0", Balances(shop));
        Assert.Equal("Success", Page.UpdateGLBalance(shop, "ALL"));
        // D starts from its opening balance of 50 on 2 Apr and adds the 3 that day and the later
        // 4, giving 57. The call for 'S' alone had left D at 1.
        Assert.Equal("D=57.0 S=-7.0", Balances(shop));
    }

    [Fact]
    public void CreateGLOB_replaces_the_opening_balances_of_the_day_with_the_balance_before_it()
    {
        string shop = Shop.Make(@"insert into GL (GLCode) values ('D'), ('S');
insert into GLOB (GLCode, OBDate, Amount) values ('D', '2026-04-05', 99), ('D', '2026-03-01', 5);
insert into GLTrans (GLCode, TrnDate, Amount) values ('D', '2026-04-01', 115), ('D', '2026-04-05', 10), ('S', '2026-04-04', -7);");
        Assert.Equal("Success", Page.CreateGLOB(shop, "05/Apr/2026"));
        // D's old 99 for 5 Apr is replaced by the balance before that day, 5 + 115 = 120, and S
        // gets −7. The 1 Mar row stays.
        Assert.Equal("D 2026-03-01 5.0,D 2026-04-05 120.0,S 2026-04-05 -7.0",
            Sql(shop, "select group_concat(GLCode || ' ' || OBDate || ' ' || Amount) from (select * from GLOB order by GLCode, OBDate)"));
        Assert.StartsWith("!", Page.CreateGLOB(shop, ""));
    }

    [Fact]
    public void GLRebuild_reposts_the_range_of_sales_or_only_works_out_the_balances()
    {
        string shop = Shop.Make(Books);
        Page.UpdateGLPost(shop);
        Shop.Exec(shop + "/pbs.mdb", "update PBSTrans set Total = Total * 2, SalesTax = SalesTax * 2; update GL set Balance = 0;");
        Assert.Equal("Success", Page.GLRebuild(shop, "01/Apr/2026"));
        // The balances are worked out again from the GLTrans entries, not from the doubled
        // PBSTrans totals.
        Assert.Equal("D=332.0 G=-42.0 S=-90.0 S2=-200.0", Balances(shop));
        Assert.Equal("Success", Page.GLRebuild(shop, "02/Apr/2026", true, "04/Apr/2026", true));
        // Of the rows dated 2 to 4 Apr, only the sale I2 is reposted with doubled figures; T1
        // keeps its old entries.
        Assert.Equal("I1:D=115.0 I1:S=-100.0 I1:G=-15.0 T1:D=-23.0 T1:S=20.0 T1:G=3.0 I2:D=460.0 I2:S2=-400.0 I2:G=-60.0 J1:D=10.0 J1:S=-10.0 J1:G=0.0", Entries(shop));
        Assert.Equal("D=562.0 G=-72.0 S=-90.0 S2=-400.0", Balances(shop));
        Assert.StartsWith("!", Page.GLRebuild(shop, "", true));
    }

    [Fact]
    public void GLRePostTrading_reposts_every_trading_type_from_the_date_on()
    {
        string shop = Shop.Make(Books);
        Page.UpdateGLPost(shop);
        Shop.Exec(shop + "/pbs.mdb", "update PBSTrans set Total = Total * 2, SalesTax = SalesTax * 2;");
        Assert.Equal("Success", Page.GLRePostTrading(shop, "02/Apr/2026", ""));
        // From 2 Apr on, T1, I2 and J1 are reposted with doubled figures while I1 is kept, so D =
        // 115 − 46 + 460 + 20 = 549.
        Assert.Equal("I1:D=115.0 I1:S=-100.0 I1:G=-15.0 T1:D=-46.0 T1:S=40.0 T1:G=6.0 I2:D=460.0 I2:S2=-400.0 I2:G=-60.0 J1:D=20.0 J1:S=-20.0 J1:G=0.0", Entries(shop));
        Assert.Equal("D=549.0 G=-69.0 S=-80.0 S2=-400.0", Balances(shop));
    }
}
