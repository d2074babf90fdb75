<%@ Page Language="C#" %><%-- Stand-in for the parts portal's sign-in service (f=getpolusercdx&u&pwd&usercookie): it looks the posted user and
     password up in its data file ($PORTAL_DATA, one line a user: UserName|Password|IPExternal|DataFolder|SSL) and
     answers that user's record as DX, or "" when there is none. --%><script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        Response.ContentType = "text/plain";
        string file = Environment.GetEnvironmentVariable("PORTAL_DATA") ?? "";
        if (!string.Equals(Request["f"], "getpolusercdx", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(file))
            return;
        foreach (string line in System.IO.File.ReadAllLines(file))
        {
            string[] v = line.Split('|');
            if (v.Length == 5 && string.Equals(v[0], Request["u"], StringComparison.OrdinalIgnoreCase) && v[1] == Request["pwd"])
            {
                Response.Write("1~_UserName~_IPExternal~_DataFolder~_SSL~|1~_" + v[0] + "~_" + v[2] + "~_" + v[3] + "~_" + v[4]);
                return;
            }
        }
    }
</script>