/*
 * Checks PeachOnlineData's portal sign-in, its POL user lookups and its licence updates against
 * shops that Shop.Make builds from the Users script. Portal tests first write the file named by
 * PORTAL_DATA, one user per line as name|password|server|folder|flag, so that each portal user
 * leads to a shop folder. Replies are compared as exact strings. A leading "!" marks a refusal.
 * Data comes back with "~~" between sections, "~|" between rows and "~_" between fields, and each
 * section opens with a count row of column names.
 */
using System;
using System.IO;
using System.Text;
using QuasaNo;
using Xunit;

/// <summary>Sign-in through the parts portal stand-in, the POL users, and the licence functions.</summary>
public class PortalLicenceTests
{
    /// <summary>
    /// Bob may view sales and eve is disabled, which gives the two sign-in outcomes; invoice IE7
    /// and its one stock line are what GETINVOICE~~~7 returns.
    /// </summary>
    const string Users = @"insert into Info (Name, PbsDate, LicDate) values ('Demo Shop', '2026-12-14', '2026-12-31'); insert into PBSInfo (TaxRateG, MaxUsers) values (15, 5);
insert into BusInfo (LastPostingUID, PBSCustCode) values (41, 'PB1'); insert into Customer (CustCode, Name) values ('C1', 'Acme');
insert into POLUsers (UserName, Password, CustCode, ViewSales, DisableAccess) values ('bob', 'pw', 'C1', 1, 0), ('eve', 'pw2', 'C1', 0, 1);
insert into PBSTrans (ID, TrnType, CustCode, Freight) values ('IE7', 'IE', 'C1', 12.5); insert into stktrans (ID, Lne, Reference, Part, Supp, Price) values ('IE7', 1, 'C1', 'P1', 2, 9.5);";

    /// <summary>
    /// Falls back to port 8080 when HTTP_PORT is unset; the result becomes the server field of
    /// every portal line.
    /// </summary>
    static string Server => "127.0.0.1:" + (Environment.GetEnvironmentVariable("HTTP_PORT") ?? "8080");
    /// <summary>
    /// POLXConnect receives the password as UTF-8 Base64, so each password passes through here.
    /// </summary>
    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void POLXConnect_signs_in_through_the_portal_and_relays_or_runs_the_functions()
    {
        string shop = Shop.Make(Users);
        // Makes a second copy of the shop in the pbsvb64 folder, deleting it first so files from
        // an earlier run cannot linger; the "+" request at the end still finds the stock line
        // after that line is deleted from the first shop.
        string local = Path.Combine(Shop.Root, "pbsvb64");
        if (Directory.Exists(local)) Directory.Delete(local, true);
        Shop.Make(Users, local);
        string folder = shop.Replace('/', '\\');
        File.WriteAllText(Environment.GetEnvironmentVariable("PORTAL_DATA"), "bob|pw|" + Server + "|" + folder + "|False\neve|pw2|" + Server + "|" + folder + "|False\n");
        var page = new PeachOnlineData();
        Assert.Equal("Success", page.POLXConnect("bob", B64("pw"), "c", ""));
        Assert.Equal("!Online Portal currently disabled for this user...", page.POLXConnect("eve", B64("pw2"), "c", ""));
        Assert.Equal("!User not valid(e0)", page.POLXConnect("bob", B64("wrong"), "c", ""));
        Assert.Equal("!Invalid User/Pwd", page.POLXConnect("", B64("pw"), "c", ""));
        // An unknown process name is refused, while GETINVOICE without its "~~~" number gives e9.
        Assert.Equal("!Process not defined...", page.POLXConnect("bob", B64("pw"), "c", "GETSTOCK~~~1"));
        Assert.Equal("!User not valid(e9)", page.POLXConnect("bob", B64("pw"), "c", "GETINVOICE"));
        // Number 7 is looked up as ID IE7, and the header section and the line section are joined
        // by "~~".
        Assert.Equal("1~_CustCode~_Freight~|1~_C1~_12.5~~1~_Part~_Supp~_Price~|1~_P1~_2~_9.5", page.POLXConnect("bob", B64("pw"), "c", "GETINVOICE~~~7"));
        Assert.Equal("!Invoice not found", page.POLXConnect("bob", B64("pw"), "c", "GETINVOICE~~~8"));
        Shop.Exec(shop + "/pbs.mdb", "delete from stktrans");
        Assert.Equal("1~_CustCode~_Freight~|1~_C1~_12.5~~1~_Part~_Supp~_Price~|1~_P1~_2~_9.5", page.POLXConnect("bob", B64("pw"), "c", "+GETINVOICE~~~7"));
    }

    [Fact]
    public void VerifyPOLUser_gives_a_token_to_a_local_user_else_the_portal_decides()
    {
        string shop = Shop.Make(Users);
        File.WriteAllText(Environment.GetEnvironmentVariable("PORTAL_DATA"), "ann|pw3|" + Server + "|" + shop + "|False\namp|p&q+r|" + Server + "|" + shop + "|False\n");
        var page = new PeachOnlineData();
        // The name matches in any case; the reply is a one-row POLUsers table with its count
        // first.
        Assert.StartsWith("1~_UID~_UserName~_Password~_CustCode~", page.GetPOLUser("BOB", "pw", shop));
        // A wrong password still returns the column row, with a count of 0.
        Assert.Matches("^0~_UID", page.GetPOLUser("bob", "pw2", shop));
        Assert.Matches("^[0-9a-f]{32}$", page.VerifyPOLUser("bob", "pw", shop, "partsportal.example"));
        // A successful verify stamps today's date into LastLoginDate.
        Assert.Equal(DateTime.Today, ((DateTime)Convert.ChangeType(Shop.Scalar(shop + "/pbs.mdb", "select LastLoginDate from POLUsers where UserName = 'bob'"), typeof(DateTime))).Date);
        // Ann and amp exist only in the portal file, not in POLUsers; amp's password holds "&" and
        // "+", which carry meaning in form-encoded text.
        Assert.Matches("^[0-9a-f]{32}$", page.VerifyPOLUser("ann", "pw3", shop, "partsportal.example"));
        Assert.Matches("^[0-9a-f]{32}$", page.VerifyPOLUser("amp", "p&q+r", shop, "partsportal.example"));
        // A name known nowhere gives an empty string, not a "!" message.
        Assert.Equal("", page.VerifyPOLUser("zed", "pw", shop, "partsportal.example"));
        File.WriteAllText(shop + "/Lock.PBS", "Month end\n");
        // Only the first line of Lock.PBS is quoted.
        Assert.Equal("!Database is currently locked: Month end", page.VerifyPOLUser("bob", "pw", shop, "partsportal.example"));
    }

    [Fact]
    public void UpdatePinCode_refuses_a_pin_of_the_wrong_form_a_wrong_pin_and_a_past_month()
    {
        string shop = Shop.Make(Users);
        var page = new PeachOnlineData();
        // With an X where the dash should be, the format check refuses before the PIN itself is
        // tested.
        Assert.Equal("!Incorrect PIN Code format", page.updatePinCode(shop, "1228X12345678"));
        Assert.Equal("Invalid Pin Code...", page.updatePinCode(shop, "1228-12345678"));
        Assert.Equal("!Licence has expired. Please contact MelviZo", page.updatev12Licence(shop, "1126-12345678"));
        // None of the refused attempts changes LicDate from its seeded value.
        Assert.Equal(new DateTime(2026, 12, 31), Shop.Scalar(shop + "/pbs.mdb", "select LicDate from Info"));
    }

    [Fact]
    public void UpdateV12Licence_asks_the_licence_server_which_refuses()
    {
        string shop = Shop.Make(Users);
        var page = new PeachOnlineData();
        string refused = "!Not Updated: Please contact melviZo to enable automatic licence renewals in future.";
        Assert.Equal(refused, page.updatev12Licence(shop, ""));
        // The licence server's refusal is also written to Licence.PBS in the shop folder.
        Assert.Equal(refused, File.ReadAllText(shop + "/Licence.PBS").Trim());
        // A failed remote query comes back as a "!" message rather than an exception.
        Assert.StartsWith("!", page.getRemotePbsDataDX("Select PbsDate from Info", "p:\\PeachAcc", "pbs.mdb", "licensing.example:82"));
    }
}
