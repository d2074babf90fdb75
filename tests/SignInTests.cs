/*
 * Checks four ways of signing in against a shop. getMobileUserPDX handles mobile, PDA and POL
 * sign-in, verifyUser and verifyv12User check users, and Getv12User looks up the admin row. Users
 * live in Userlist as name, field and value rows, with V12Global rows holding switches that apply
 * to every user, and Useropt holds each user's options. Mobile sign-in also needs the shop's
 * folder listed in PeachAPI\PeachAPIConn.txt, whose token leads each reply.
 */
using System;
using System.IO;
using QuasaNo;
using Xunit;

/// <summary>Signing in against the shop's data: getMobileUserPDX, verifyUser, verifyv12User, Getv12User.</summary>
public class SignInTests
{
    const string Token = "^[0-9a-f]{32}$";

    /// <summary>
    /// Bob has mobile access and three options, ann has only a password, and pol1 is an enabled POL
    /// user with mobile access.
    /// </summary>
    const string Users = @"
insert into Userlist (UserName, Field, ""Value"") values ('DEMO_bob', 'password', 'pw1'), ('DEMO_bob', 'mobile_access', 'true'), ('DEMO_ann', 'password', 'pw2'),
  ('V12Global', 'option_allowmobileaccess', 'true'), ('V12Global', 'option_allowpdaaccess', 'true'), ('V12Global', 'option_allowmobpolaccess', 'true');
insert into Useropt (UserName, Field, ""Value"") values ('DEMO_bob', 'showcost', 'true'), ('DEMO_bob', 'editprice', 'false'), ('DEMO_bob', 'areas', 'true');
insert into POLUsers (UserName, Password, CustCode, MobileAccess, DisableAccess) values ('pol1', 'pp', 'C1', 1, 0);";

    /// <summary>A shop with the users, its line in PeachAPI\PeachAPIConn.txt and the DEMO logo.</summary>
    static string MobileShop()
    {
        string shop = Shop.Make(Users);
        Directory.CreateDirectory(shop + "/PeachAPI");
        // Lines are token|folder. The shop's folder is written in upper case, yet the replies
        // below still find tok1, so the folder is matched without regard to case.
        File.WriteAllText(shop + "/PeachAPI/PeachAPIConn.txt", "other|/elsewhere\r\ntok1|" + shop.ToUpperInvariant() + "\r\n");
        Directory.CreateDirectory(shop + "/peachonline/logos");
        File.WriteAllText(shop + "/peachonline/logos/MobileLogo_DEMO.png", "");
        // The logo's write time becomes the ?v= version in the reply, written as year, month, day,
        // hour, minute and second digits.
        File.SetLastWriteTime(shop + "/peachonline/logos/MobileLogo_DEMO.png", new DateTime(2026, 3, 4, 5, 6, 7));
        return shop;
    }

    [Fact]
    public void GetMobileUserPDX_gives_the_token_the_logo_version_and_the_users_rows_by_type()
    {
        string shop = MobileShop();
        var page = new PeachOnlineData();
        // Name and password both match in any case; only options set to true come back, ordered by
        // field name.
        Assert.Equal("tok1~~?v=20260304050607~~2~_Field~_Value~|1~_areas~_true~|2~_showcost~_true", page.getMobileUserPDX(shop, "demo_BOB", "PW1"));
        // Ann lacks mobile_access, but PDA sign-in still works; she has no true options, so the
        // last section is empty.
        Assert.Equal("tok1~~?v=20260304050607~~", page.getMobileUserPDX(shop, "DEMO_ann", "pw2", "pda"));
        // A POL sign-in gives no logo version and returns the user's POLUsers row in place of
        // options.
        string pol = page.getMobileUserPDX(shop, "pol1", "pp", "POL");
        Assert.StartsWith("tok1~~~~1~_UID~_UserName~_Password~_CustCode~", pol);
        Assert.Contains("~|1~_1~_pol1~_pp~_C1~_", pol);
    }

    [Fact]
    public void GetMobileUserPDX_refuses_by_the_rules_and_reports_what_is_missing()
    {
        string shop = MobileShop(), pbs = shop + "/pbs.mdb";
        var page = new PeachOnlineData();
        // A blank password is refused like a wrong one.
        Assert.Equal("!Invalid Username and Password", page.getMobileUserPDX(shop, "DEMO_bob", " "));
        Assert.Equal("!Invalid Username and Password", page.getMobileUserPDX(shop, "DEMO_bob", "pw2"));
        Assert.Equal("!Invalid Username and Password", page.getMobileUserPDX(shop, "DEMO_ann", "pw1", "PDA"));
        Assert.Equal("!Invalid Username and Password", page.getMobileUserPDX(shop, "DEMO_bob", "pw2", "XYZ"));
        // The right password without a mobile_access row gives its own message.
        Assert.Equal("!Mobile Access not allowed for User", page.getMobileUserPDX(shop, "DEMO_ann", "pw2"));
        Assert.Equal("!Invalid Username and Password", page.getMobileUserPDX(shop, "pol1", "px", "POL"));
        Shop.Exec(pbs, "update POLUsers set DisableAccess = 1;");
        Assert.Equal("!PeachOnline Mobile Access disabled for User", page.getMobileUserPDX(shop, "pol1", "pp", "POL"));
        Shop.Exec(pbs, "update POLUsers set MobileAccess = 0;");
        // DisableAccess is still set here, yet the message is about MobileAccess, so that check
        // comes first.
        Assert.Equal("!PeachOnline Mobile Access not allowed for User", page.getMobileUserPDX(shop, "pol1", "pp", "POL"));
        Shop.Exec(pbs, "update Userlist set \"Value\" = 'false' where UserName = 'V12Global';");
        // With the V12Global switches off, each kind of sign-in is refused by its own switch, even
        // for users who otherwise qualify.
        Assert.Equal("!Mobile Access not allowed", page.getMobileUserPDX(shop, "DEMO_bob", "pw1"));
        Assert.Equal("!PDA Access not allowed", page.getMobileUserPDX(shop, "DEMO_bob", "pw1", "PDA"));
        Assert.Equal("!PeachOnline Mobile Access not allowed", page.getMobileUserPDX(shop, "pol1", "pp", "POL"));
        Shop.Exec(pbs, "update Userlist set \"Value\" = 'true' where UserName = 'V12Global';");
        File.WriteAllText(shop + "/PeachAPI/PeachAPIConn.txt", "tok1|" + shop + "x\r\n");
        // The connection file no longer lists this folder.
        Assert.Equal("!Error Validating: [ER107]", page.getMobileUserPDX(shop, "DEMO_bob", "pw1"));
        File.Delete(shop + "/PeachAPI/PeachAPIConn.txt");
        Assert.Equal("!Error Validating: [ER150]", page.getMobileUserPDX(shop, "DEMO_bob", "pw1"));
        Assert.Equal("!Error getting data: [ER000]", page.getMobileUserPDX(shop + "/none", "DEMO_bob", "pw1"));
    }

    [Fact]
    public void VerifyUser_gives_a_token_keeps_the_admin_password_and_stops_at_a_lock()
    {
        string shop = Shop.Make(Users), pbs = shop + "/pbs.mdb";
        var page = new PeachOnlineData();
        Assert.Matches(Token, page.verifyUser(shop, "pbs.mdb", "DEMO_bob", "pw1"));
        Assert.Equal("!Invalid Username and password ...", page.verifyUser(shop, "pbs.mdb", "DEMO_bob", "pw2"));
        Assert.Equal("!Invalid Username and password ...", page.verifyUser(shop, "pbs.mdb", "DEMO_admin", "a1"));
        // Only the exact shop-prefixed name signs in, so bob without DEMO_ is refused.
        Assert.Equal("!Invalid Username and password ...", page.verifyUser(shop, "pbs.mdb", "bob", "pw1"));
        // With the last argument true, the admin may sign in with a new password, which replaces
        // the stored one; the check below finds a single row holding a2.
        Assert.Matches(Token, page.verifyUser(shop, "pbs.mdb", "DEMO_admin", "a1", true));
        Assert.Matches(Token, page.verifyUser(shop, "pbs.mdb", "DEMO_admin", "a2", true));
        Assert.Equal("a2", Shop.Scalar(pbs, "select group_concat(\"Value\") from Userlist where UserName = 'DEMO_admin' and Field = 'password'"));
        File.WriteAllText(shop + "/Lock.PBS", "Optimising\r\nsince 9pm\r\n");
        // Only the first line of Lock.PBS is quoted, without its line break.
        Assert.Equal("!Database is currently locked: Optimising", page.verifyUser(shop, "pbs.mdb", "DEMO_bob", "pw1"));
    }

    [Fact]
    public void Verifyv12User_restores_a_database_an_optimise_left_as_bak()
    {
        string shop = Shop.Make(Users);
        var page = new PeachOnlineData();
        File.Move(shop + "/pbs.mdb", shop + "/pbs.bak");
        // An optimise left only pbs.bak; the first sign-in restores pbs.mdb and reports that, and
        // the second signs in normally.
        Assert.StartsWith("!Database recovered from incompleted optimise.", page.verifyv12User(shop, "pbs.mdb", "DEMO_bob", "pw1"));
        Assert.Matches(Token, page.verifyv12User(shop, "pbs.mdb", "DEMO_bob", "pw1"));
        File.Delete(shop + "/pbs.mdb");
        File.Delete(shop + "/pbs.bak");
        Assert.Equal("!Database not found: pbs.mdb", page.verifyv12User(shop, "pbs.mdb", "DEMO_bob", "pw1"));
    }

    [Fact]
    public void Getv12User_gives_the_shops_admin_row_from_pbsusers_with_the_password_masked()
    {
        // Getv12User reads pbsusers.mdb from the application folder, which is rebuilt here so
        // earlier runs leave no rows.
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        File.Delete(Path.Combine(bin, "pbsusers.mdb"));
        Shop.Database(bin, "pbsusers", @"insert into Users (Username, Password, DataPath, InternalServerIP, ExternalServerIP, StandbyInternalServerIP, StandbyExternalServerIP)
            values ('DEMO_ADMIN', 'apw', 'd:\data\demo', '10.0.0.5', 'demo.example', '10.0.0.6', 'standby.example'), ('SHOP_ADMIN', 'spw', 'd:\data\shop', '', '', '', '');");
        var page = new PeachOnlineData();
        string row = "1~_UID~_Username~_Password~_DataPath~_InternalServerIP~_ExternalServerIP~_StandbyInternalServerIP~_StandbyExternalServerIP~_Beta~_Dev"
            + "~|1~_1~_DEMO_ADMIN~_******~_d:\\data\\demo~_10.0.0.5~_demo.example~_10.0.0.6~_standby.example~_";
        // The name's prefix before the underscore picks the admin row, so demo_bob gets
        // DEMO_ADMIN, with the password shown as asterisks.
        Assert.StartsWith(row, page.Getv12User("demo_bob", "", false, false));
        // With the flags set, the admin's own password is accepted.
        Assert.StartsWith(row, page.Getv12User("DEMO_admin", "apw", true, true, true));
        // SHOP_ADMIN's password does not open DEMO's row.
        Assert.Equal("!Invalid Username and Password", page.Getv12User("DEMO_admin", "spw", false, false));
        Assert.Equal("!Invalid Username and Password", page.Getv12User("OTHER_bob", "", false, false));
    }
}
