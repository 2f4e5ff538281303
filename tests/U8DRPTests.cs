using System;
using System.Data;
using System.IO;
using System.Linq;
using U8DRP.Data.Base;
using U8DRP.Data.DBCommon;
using U8DRP.Data.DBCommon.CreateSql;
using Xunit;

public class U8DRPTests
{
    static SqlConnectionItem Item(string database, string password = Db.Password)
    {
        return new SqlConnectionItem { DBServer = Db.Server, DBName = database, UserID = Db.User, PassWord = password };
    }

    static int Count(System.Data.SqlClient.SqlConnection con, string table)
    {
        // count(*) comes back from PostgreSQL as a bigint, so it is converted rather than cast to
        // int.
        return Convert.ToInt32(DBAccess.GetTable(con, "select count(*) from " + table).Rows[0][0]);
    }

    [Fact]
    public void DBAccessReadsWritesAndRunsScripts()
    {
        var con = Db.Create("backend_access", "create table item (id int primary key, name varchar(20)); insert into item values (1, 'a'), (2, 'b');");
        Assert.Equal("", DBAccess.TestConnection(Item("backend_access")));
        // A wrong password gives the login failure text instead of the empty string returned on
        // success.
        Assert.Contains("Login failed for user 'backend'.", DBAccess.TestConnection(Item("backend_access", "wrong")));

        Assert.Equal(2, DBAccess.GetTable(con, "select * from item").Rows.Count);
        Assert.Equal("b", DBAccess.GetDataSet(con, "select name from item where id = 2").Tables[0].Rows[0][0]);
        var schema = DBAccess.GetTableSchema(con, "select id, name from item");
        Assert.Equal(typeof(int), schema.Columns["id"].DataType);
        Assert.Equal(20, schema.Columns["name"].MaxLength);
        // GetTableSchema also fills in the data: both rows of item come back along with the column
        // types and the 20 of varchar(20).
        Assert.Equal(2, schema.Rows.Count);

        Assert.Equal(1, DBAccess.ExecuteNonQuery(con, "update item set name = 'c' where id = 1"));
        con.Open();
        var tran = con.BeginTransaction();
        Assert.Equal(1, DBAccess.ExecuteNonQuery(con, tran, "insert into item values (3, 'x')"));
        tran.Rollback();
        // The insert of 3 'x' was rolled back, so item still has two rows.
        Assert.Equal(2, Count(con, "item"));

        // GO lines in either case split the script into three batches, so log ends with two rows.
        DBAccess.ExecSqlScript(con, "create table log (x int)\nGO\ninsert into log values (1)\ngo\ninsert into log values (2)\n");
        Assert.Equal(2, Count(con, "log"));

        // With a null transaction the insert is kept and the connection is closed afterwards,
        // making three rows.
        Assert.Equal(1, DBAccess.ExecuteNonQuery(con, null, "insert into item values (3, 'y')"));
        Assert.Equal(ConnectionState.Closed, con.State);
        Assert.Equal(3, Count(con, "item"));
    }

    [Fact]
    public void ScriptFileRunsEachBatchAndStopsAtReturnedText()
    {
        Db.Create("backend_script").Dispose();
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "create table t (x int)\ngo\ninsert into t values (1)\ngo\nselect 'version too old'\ngo\ninsert into t values (2)\n");
        var script = new DBSqlScript { Sci = Item("backend_script") };
        // The script file stays open for writing, so ExecScript has to read it while allowing
        // another writer.
        using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.Read))
        {
            // A batch that returns text stops the script, and that text becomes the exception
            // message; only the insert of 1 ran before it, so t has one row.
            var e = Assert.Throws<ApplicationException>(() => script.ExecScript(file));
            Assert.Equal("version too old", e.Message);
        }
        Assert.Equal(1, Count(script.Con, "t"));
    }

    [Fact]
    public void ExportsDropAndCreateScriptOfEachKindOfObject()
    {
        Db.Create("backend_export", @"
create table t (x int);
create view v_t as select x from t;
create function f_double(n int) returns int language sql as $$ select n * 2 $$;
create procedure p_add(n int) language sql as $$ insert into t values (n) $$;
create function trg_fn() returns trigger language plpgsql as $$ begin return new; end $$;
create trigger trg_t before insert on t for each row execute function trg_fn();").Dispose();
        var item = Item("backend_export");

        string view = new DBView { ConInfo = { ConItem = item } }.ExportSql("v_t");
        Assert.StartsWith("if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[v_t]') and OBJECTPROPERTY(id, N'IsView') = 1)\ndrop view [dbo].[v_t]\n\nGO\n\nCREATE VIEW v_t AS", view);
        Assert.Contains("FROM t", view);
        Assert.Contains("CREATE OR REPLACE FUNCTION public.f_double(n integer)", new DBFunction { ConInfo = { ConItem = item } }.ExportSql("f_double"));
        Assert.Contains("drop procedure [dbo].[p_add]\n\nGO\n\nCREATE OR REPLACE PROCEDURE public.p_add", new DBProcedure { ConInfo = { ConItem = item } }.ExportSql("p_add"));
        Assert.Contains("drop TRIGGER [dbo].[trg_t]\n\nGO\n\nCREATE TRIGGER trg_t BEFORE INSERT ON public.t", new DBTrigger { ConInfo = { ConItem = item } }.ExportSql("trg_t"));

        Assert.Equal("", new DBView { ConInfo = { ConItem = item } }.ExportSql("f_double"));
        Assert.Equal("", new DBFunction { ConInfo = { ConItem = item } }.ExportSql("trg_fn"));
    }

    [Fact]
    public void CatalogueListsDatabasesAndViews()
    {
        Db.Create("u8drp_database", File.ReadAllText("U8DRP_DataBase.sql"), @"
insert into CustomerServer values (1, 'srvA', 'sa', 'pw', 1), (2, 'srvB', 'sb', 'pw2', 0);
insert into Sys_UserDataBase values
 (1, 'srvA', 'biz1', 'u', 'p', 'o1', 'c1', 1, 0),
 (1, 'srvA', 'biz1', 'u', 'p', 'o2', 'c2', 1, 0),
 (1, 'srvA', 'ent1', 'u', 'p', 'o1', 'c1', 2, 1),
 (1, 'srvA', 'other', 'u', 'p', 'o1', 'c1', 2, 0),
 (2, 'srvX', 'lost', 'u', 'p', 'o1', 'c1', 1, 1);").Dispose();
        Assert.Equal(2, U8DRPCommon.GetAppTable(Db.Server, Db.User, Db.Password).Rows.Count);
        var ent = U8DRPCommon.GetAppEntTable(Db.Server, Db.User, Db.Password);
        Assert.Equal(new[] { "biz1", "ent1" }, ent.Rows.Cast<DataRow>().Select(r => (string)r["fchrDatabaseName"]).OrderBy(n => n));
        var model = U8DRPCommon.GetModelTable(Db.Server, Db.User, Db.Password);
        Assert.Equal(2, model.Rows.Count);
        Assert.Equal("sa", model.Select("fchrServerName = 'srvA'")[0]["fchrDBuserName"]);

        var con = Db.Create("backend_model", File.ReadAllText("U8DRP_Model.sql"), @"
insert into ReceiptView values ('v1', 'db', 'select 1', '', 'r1'), ('v2', 'db', 'select 2', '', 'r2'), ('o''x', 'db', 'select 3', '', 'r3');
insert into User_ViewProperty values ('v1'), ('v2'), ('o''x');
insert into User_ReceiptView values ('u1', 'db', 'select 4', '', 'r4');");
        Assert.Equal(3, U8DRPCommon.GetTempViewTable(con, Db.Server).Rows.Count);
        // The list mixes a quoted name, a blank one and a name with a raw quote; the quoted and
        // raw names both match, and the result is o'x and v2.
        var some = U8DRPCommon.GetTempViewTable(con, Db.Server, new[] { "'v2'", " ", "o'x" });
        Assert.Equal(new[] { "o'x", "v2" }, some.Rows.Cast<DataRow>().Select(r => (string)r["fchrViewID"]).OrderBy(n => n, StringComparer.Ordinal));
        // User_ReceiptView's one view is added to ReceiptView's three, giving four.
        Assert.Equal(4, U8DRPCommon.GetTempViewTable_User(con, Db.Server).Rows.Count);
    }
}
