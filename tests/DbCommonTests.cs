/*
 * Tests clsDbCommon and clsSystemObjects against a database that Setup makes: customers and orders
 * with two rows each, two procedures, and systemobjects and systemcolumns rows describing orders.
 * Setup then points DbConnection.config at that database.
 */
using System.Data;
using System.Data.SqlClient;
using System.IO;
using DbCommon;
using Xunit;

public class DbCommonTests
{
    static readonly object Ready = Setup();

    static object Setup()
    {
        Db.Create("backend_dbcommon", File.ReadAllText("systemtables.sql"), @"
create table customers (id int primary key, name varchar(50));
create table orders (id serial primary key, custid int, qty int, price int, companycode varchar(10));
insert into customers values (1, 'Acme'), (2, 'Bolt');
insert into orders (custid, qty, price, companycode) values (1, 2, 5, 'A'), (2, 1, 7, 'B');
create procedure new_order(customer int, inout new_id int) language plpgsql as $$
begin insert into orders (custid, qty, price) values (customer, 1, 1) returning id into new_id; end $$;
create procedure set_price(order_id int, new_price int) language plpgsql as $$
begin update orders set price = new_price where id = order_id; end $$;
insert into systemobjects values (1, '订单', 'orders', 'orders', 'id', true), (2, '订单2', 'orders', 'orders', 'id', false);
insert into systemcolumns (ID, objectID, columnName, groupTag, orderNO, datatype, length, scale, securityLevel, status,
    foreignKey, foreignField, foreignTable, tableAlias, joinString, expression, CNName, CNGroup) values
 (10, 1, 'amount', 2, 1, 'N', 10, 0, 1, 1, '', '', '', '', '', 'orders.qty*orders.price', '金额', '数量'),
 (11, 1, 'custid', 1, 2, 'C', 50, 0, 1, 1, 'custid', 'name', 'customers', 'c', 'c.id=orders.custid', '', '客户', '基本'),
 (12, 1, 'id', 1, 1, 'N', 10, 0, 1, 1, '', '', '', '', '', '', '编号', '基本'),
 (13, 1, 'qty', 1, 3, 'N', 10, 0, 9, 1, '', '', '', '', '', '', '数量', '基本'),
 (14, 1, 'price', 1, 4, 'N', 10, 0, 1, 0, '', '', '', '', '', '', '单价', '基本'),
 (20, 2, 'id', 1, 1, 'N', 10, 0, 1, 1, '', '', '', '', '', '', '编号', '基本');
update systemcolumns set canBeNull = true, settled = false where ID = 11;");
        Db.WriteConfig(Db.Server, "backend_dbcommon", Db.User, Db.Password);
        return new object();
    }

    [Fact]
    public void DataAccessRunsQueriesStatementsAndProcedures()
    {
        var db = new clsDbCommon();
        Assert.Equal(2, db.GetCachedDataset("select * from orders").Tables[0].Rows.Count);
        var report = new DataSet();
        db.GetReportDataSource("select name from customers order by id", report);
        Assert.Equal("Bolt", report.Tables[0].Rows[1]["name"]);
        using (var reader = db.GetNonCachedDataset("select name from customers where id = 1"))
        {
            Assert.True(reader.Read());
            Assert.Equal("Acme", reader["name"]);
        }

        Assert.Equal(0, db.ExecuteNonQuery("update customers set name = 'Apex' where id = 1"));
        Assert.Equal("Apex", db.GetCachedDataset("select name from customers where id = 1").Tables[0].Rows[0][0]);
        Assert.Equal(208, db.ExecuteNonQuery("update nosuchtable set x = 1"));

        var newId = new SqlParameter("@new_id", SqlDbType.Int) { Direction = ParameterDirection.Output };
        // new_order inserts an order and hands its id back through the output parameter; orders 1
        // and 2 already took the serial's first values, so the new id is 3.
        int id = db.GetNewID("new_order", new[] { new SqlParameter("@customer", 2), newId });
        Assert.Equal(3, id);
        Assert.Equal(0, db.ExecProc("[dbo].[set_price]", new[] { new SqlParameter("@order_id", id), new SqlParameter("@new_price", 42) }));
        Assert.Equal(42, db.GetCachedDataset("select price from orders where id = 3").Tables[0].Rows[0][0]);
    }

    [Fact]
    public void SystemObjectLoadsVisibleColumnsInGroupOrder()
    {
        var obj = new clsSystemObjects(1, "CN", 5, "('A')");
        Assert.Equal("订单", obj.ObjectName);
        Assert.Equal("orders", obj.TableName);
        Assert.True(obj.HaveCompanyCode);
        // Of object 1's five columns, qty (security level 9, above the 5 passed in) and price
        // (status 0) are left out. The rest sort by group tag then order number: id (1,1), custid
        // (1,2), amount (2,1).
        Assert.Equal(new[] { "id", "custid", "amount" }, System.Array.ConvertAll(obj.Columns, c => c.columnName));
        Assert.Equal("客户", obj.Columns[1].Name);
        Assert.Equal(CustomDataType.String, obj.Columns[1].dataType);
        Assert.True(obj.Columns[1].canBeNull);
        Assert.False(obj.Columns[1].settled);
    }

    [Fact]
    public void SelectClauseJoinsForeignKeysAndUsesExpressions()
    {
        var obj = new clsSystemObjects(1, "CN", 5, "");
        string sql = obj.GenerateSelectClause();
        // custid has a foreign table, so it shows as c.name through a left join on its join
        // string; amount shows as its expression, and each column is named by its CN name.
        Assert.Equal("select orders.id as 编号,c.name as 客户,orders.qty*orders.price as 金额 from orders left join customers c on c.id=orders.custid", sql);
        var rows = obj.GetCachedDataset(sql + " order by 1").Tables[0];
        Assert.Equal("Acme", rows.Rows[0]["客户"]);
        // Order 1 has qty 2 and price 5, so its amount is 2*5 = 10.
        Assert.Equal(10, rows.Rows[0]["金额"]);
    }

    [Fact]
    public void ReportFiltersByCompanyOnlyWhenTheObjectHasCompanyCode()
    {
        var withCode = new clsSystemObjects(1, "CN", 5, "('A')");
        // Object 1 has a company code, so only orders whose companycode is in ('A') are kept,
        // which is order 1.
        Assert.Single(withCode.GetCachedDataset(withCode.GetReportSQL()).Tables[0].Rows);
        var withoutCode = new clsSystemObjects(2, "CN", 5, "('A')");
        // Object 2 has no company code, so no filter is added and only its one column, id, is
        // selected.
        Assert.Equal("select id as id from orders", withoutCode.GetReportSQL());
    }
}
