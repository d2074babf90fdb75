using System;
using System.IO;
using Mono.Data.Sqlite;

/// <summary>Makes shop folders for the tests: databases from the schema in QuasaNo/App_Data plus test rows.</summary>
static class Shop
{
    public static readonly string Site = FindSite();
    public static readonly string Root = Environment.GetEnvironmentVariable("WINPATH_ROOT") ?? Path.GetTempPath();

    static string FindSite()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "QuasaNo"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return Path.Combine(dir, "QuasaNo");
    }

    /// <summary>A new shop folder whose pbs.mdb holds the schema and the given rows.</summary>
    public static string Make(string rows = "", string folder = null)
    {
        folder = folder ?? Path.Combine(Root, "shops", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Database(folder, "pbs", rows);
        File.WriteAllText(Path.Combine(folder, "pbo.mdb"), "");
        return folder;
    }

    /// <summary>Makes folder/name.mdb from App_Data/name.sql and runs sql on it.</summary>
    public static void Database(string folder, string name, string sql = "")
    {
        Exec(Path.Combine(folder, name + ".mdb"), File.ReadAllText(Path.Combine(Site, "App_Data", name + ".sql")) + sql);
    }

    public static void Exec(string file, string sql)
    {
        using (var cn = new SqliteConnection("Data Source=" + file + ";Version=3;"))
        {
            cn.Open();
            using (var cmd = new SqliteCommand(sql, cn)) cmd.ExecuteNonQuery();
        }
    }

    public static object Scalar(string file, string sql)
    {
        using (var cn = new SqliteConnection("Data Source=" + file + ";Version=3;"))
        {
            cn.Open();
            using (var cmd = new SqliteCommand(sql, cn)) return cmd.ExecuteScalar();
        }
    }
}
