using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using DbCommon;
using U8DRP.Data.DBCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The SQL Server stand-in that the test command starts (stubs/sqlserver.sh) and the databases the tests make on it.</summary>
static class Db
{
    /// <summary>
    /// The environment variable wins; otherwise a local server on port 14330 is used.
    /// </summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("BACKEND_SQL_SERVER") ?? "127.0.0.1,14330";
    public const string User = "backend";
    public const string Password = "backend";

    /// <summary>Writes DbConnection.config in the format of the dialog's OK button, with its encryption.</summary>
    public static void WriteConfig(string server, string database, string user, string password)
    {
        // The DataSet name and namespace set the XML root and namespace, so they must match what
        // the dialog's OK button writes.
        var ds = new DataSet("ConnectionString") { Namespace = "DbCommon" };
        var table = ds.Tables.Add("ConnectionString");
        foreach (var column in new[] { "ServerName", "DBName", "UserName", "PWD" })
            table.Columns.Add(column);
        // Calls the dialog's private EncryptPassword so the file holds the same encrypted form. If
        // that method is renamed or made non-static, GetMethod returns null and Invoke throws.
        var encrypt = typeof(ConnectionStringGenerater).GetMethod("EncryptPassword", BindingFlags.NonPublic | BindingFlags.Static);
        table.Rows.Add(server, database, user, encrypt.Invoke(null, new object[] { password }));
        ds.WriteXml("DbConnection.config");
    }

    /// <summary>Makes the database anew, runs the scripts in it and returns a connection to it.</summary>
    public static SqlConnection Create(string database, params string[] scripts)
    {
        using (var master = DBAccess.GetConnection(Server, "postgres", User, Password))
        {
            // "with (force)" ends open sessions, so a database left connected by an earlier run
            // can still be dropped. The name is spliced into the SQL, so it must be a plain
            // identifier.
            DBAccess.ExecuteNonQuery(master, "drop database if exists " + database + " with (force)");
            DBAccess.ExecuteNonQuery(master, "create database " + database);
        }
        var con = DBAccess.GetConnection(Server, database, User, Password);
        foreach (var script in scripts)
            new DBSqlScript { Con = con }.ExecScriptContent(script);
        // The caller owns the returned connection; callers needing only the database dispose it at
        // once.
        return con;
    }
}
