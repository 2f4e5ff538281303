/*
 * Static helpers that run SQL text on a caller-supplied SqlConnection and build connections from
 * server, database and credential values. GetTable, GetDataSet and GetTableSchema fill ADO.NET
 * containers through SqlDataAdapter, while the ExecuteNonQuery overloads open the connection
 * themselves and close it in finally. ExecSqlScript splits a GO-separated script and hands each
 * batch to the non-transactional ExecuteNonQuery. GetConnection and TestConnection share one rule:
 * SQL Server authentication when both user ID and password are non-empty, Windows integrated
 * security otherwise.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace U8DRP.Data.DBCommon
{
    /// <summary>
    /// 数据库访问类
    /// </summary>
    public class DBAccess
    {

        public DBAccess()
            : base()
        { }




        /// <summary>
        /// 建立物理表
        /// </summary>
        /// <param name="sqlCon">数据库连接</param>
        /// <param name="sql">sql语句</param>
        /// <returns>建立的物理表</returns>
        public static DataTable GetTable(SqlConnection sqlCon, String sql)
        {
            DataTable dt = new DataTable();
            try
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = sql;
                // 3600 seconds is one hour, for long-running queries.
                myCommand.CommandTimeout = 3600;
                myCommand.Connection = sqlCon;

                SqlDataAdapter sqlDa = new SqlDataAdapter(myCommand);
                // Fill opens a closed connection and closes it again afterwards, leaving an
                // already open one open, so callers may pass either state; only the first result
                // set is loaded into the table.
                sqlDa.Fill(dt);


                // Never returns null: the result is the filled table, possibly with zero rows, or
                // the exception reaches the caller.
                return dt;
            }
            catch (Exception ex)
            {
                dt = null;
                throw ex;
            }
            finally
            {
            }
        }

        /// <summary>
        /// 建立数据集
        /// </summary>
        /// <param name="sqlCon">数据库连接</param>
        /// <param name="sql">sql语句</param>
        /// <returns>建立的数据集</returns>
        public static DataSet GetDataSet(SqlConnection sqlCon, String sql)
        {
            DataSet ds = new DataSet();
            try
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.CommandText = sql;
                myCommand.CommandTimeout = 3600;
                myCommand.Connection = sqlCon;

                SqlDataAdapter sqlDa = new SqlDataAdapter(myCommand);
                // A DataSet receives every result set of the batch, named Table, Table1 and so on.
                sqlDa.Fill(ds);


                return ds;
            }
            catch (Exception ex)
            {
                ds = null;
                throw ex;
            }
            finally
            {
            }
        }
        /// <summary>
        /// 建立带架构的表
        /// </summary>
        /// <param name="sqlCon">数据库连接</param>
        /// <param name="sql">sql语句</param>
        /// <returns>建立的表</returns>
        public static DataTable GetTableSchema(SqlConnection sqlCon, String sql)
        {
            DataTable dt = new DataTable();
            try
            {
                // This adapter keeps SqlCommand's default timeout, not the 3600 seconds set in the
                // other methods.
                SqlDataAdapter sqlDa = new SqlDataAdapter(sql, sqlCon);

                // Loading the schema first gives the table its column types, lengths and primary
                // key before rows arrive; with a key present, Fill matches incoming rows on it.
                sqlDa.FillSchema(dt, SchemaType.Mapped);
                sqlDa.Fill(dt);


                return dt;
            }
            catch (Exception ex)
            {
                dt = null;
                throw ex;
            }
            finally
            {
            }
        }

        /// <summary>
        /// 执行SQL过程
        /// </summary>
        /// <param name="sqlCon">数据库连接</param>
        /// <param name="sql">SQL执行语句</param>
        /// <returns>返回差数</returns>
        public static int ExecuteNonQuery(SqlConnection sqlCon,string sql)
        {
            int excuted = -1;
            try
            {
                //建立连接
                if (sqlCon.State == ConnectionState.Closed)
                    sqlCon.Open();

                SqlCommand cmd = new SqlCommand(sql, sqlCon);
                cmd.CommandTimeout = 3600;
                // Returns the rows affected by INSERT, UPDATE or DELETE, and -1 for other
                // statements.
                excuted = cmd.ExecuteNonQuery();


                return excuted;

            }
            catch (Exception ex)
            {
                excuted = -1;
                throw ex;
            }
            finally
            {
                // The connection is closed on every exit, even when the caller had opened it, so
                // each call leaves it closed.
                if (sqlCon != null)
                    sqlCon.Close();
            }

        }
        /// <summary>
        /// 执行以GO分隔的SQL脚本
        /// </summary>
        /// <param name="sqlCon">数据库连接</param>
        /// <param name="sql">SQL脚本</param>
        /// <returns>-1</returns>
        public static int ExecSqlScript(SqlConnection sqlCon, string sql)
        {
            SqlConnection cnn = null;
            int excuted = -1;
            string[] scripts = null;
            //解析脚本
            try
            {
                // The pattern is NewLine + GO + NewLine, case-insensitive, so GO must stand alone
                // on its line with no trailing spaces; a GO at the very start or end of the text
                // is not a separator.
                Regex regexSplit = new Regex(System.Environment.NewLine + "GO" + System.Environment.NewLine, RegexOptions.IgnoreCase);
                scripts = regexSplit.Split(sql);
                foreach (string script in scripts)
                {
                    // Empty pieces and pieces that are only GO are skipped; e.g. "A\r\nGO\r\nB"
                    // yields batches A and B.
                    if (script == "" || script.Trim().ToLower() == "go")
                        continue;
                    // Each batch runs outside any transaction, and the connection is opened and
                    // closed per batch; if one throws, earlier batches stay applied and later ones
                    // never run.
                    ExecuteNonQuery(sqlCon,script);
                }

                // Returns -1 on completion; success is shown by the absence of an exception.
                return excuted;

            }
            catch (Exception ex)
            {
                excuted = -1;
                throw ex;
            }
            finally
            {
                if (cnn != null)
                    cnn.Close();
            }
        }
        /// <summary>
        /// 在事务中执行SQL过程
        /// </summary>
        /// <param name="sqlCon">数据库连接</param>
        /// <param name="sqltran">事务</param>
        /// <param name="sql">SQL执行语句</param>
        /// <returns>返回差数</returns>
        public static int ExecuteNonQuery(SqlConnection sqlCon,SqlTransaction sqltran, string sql)
        {
            int excuted = -1;
            SqlTransaction localTran = null;
            try
            {
                //建立连接
                if (sqlCon.State == ConnectionState.Closed)
                    sqlCon.Open();
                // With no transaction supplied, a local one is begun and committed after the
                // command, so the statement runs on its own; a supplied transaction is left for
                // the caller to commit or roll back.
                if(sqltran==null)
                    localTran=sqlCon.BeginTransaction();

                // The command is enlisted in whichever transaction is active, as SqlCommand
                // rejects a command on a connection with a pending transaction unless it is
                // enlisted.
                SqlCommand cmd = new SqlCommand(sql, sqlCon,sqltran ?? localTran);
                cmd.CommandTimeout = 3600;
                excuted = cmd.ExecuteNonQuery();
                if (localTran != null)
                    localTran.Commit();


                return excuted;

            }
            catch (Exception ex)
            {
                excuted = -1;
                throw ex;
            }
            finally
            {
                // The connection is closed only when this call owned the transaction, so a
                // caller's transaction keeps its connection open across several calls.
                if (sqltran == null && sqlCon != null)
                    sqlCon.Close();
            }

        }

        /// <summary>
        /// 获取数据库连接
        /// </summary>
        /// <param name="sci">连接信息</param>
        /// <returns>数据库连接</returns>
        public static SqlConnection GetConnection(U8DRP.Data.Base.SqlConnectionItem sci)
        {
            SqlConnection con = new SqlConnection();
            // Both UserID and PassWord must be non-empty for SQL Server authentication; a user ID
            // with an empty password falls to integrated security.
            if (sci.UserID != null && sci.UserID != "" && sci.PassWord != null && sci.PassWord != "")
            {
                con.ConnectionString = string.Format("Server={0};DataBase={1};Uid={2};Pwd={3};Connection Timeout=60;Connection Lifetime=1800;Load Balance Timeout=60;",
                    sci.DBServer, sci.DBName, sci.UserID, sci.PassWord);
            }
            else
            {
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
                sb.ConnectTimeout = 60;
                sb.DataSource = sci.DBServer;
                sb.InitialCatalog = sci.DBName;
                sb.IntegratedSecurity = true;
                sb.LoadBalanceTimeout = 60;
                con.ConnectionString = sb.ConnectionString;
            }
            // The connection is returned unopened; the DBAccess methods or the caller open it.
            return con;
        }

        /// <summary>
        /// 获取数据库连接
        /// </summary>
        /// <param name="Server">服务器</param>
        /// <param name="DBName">数据库</param>
        /// <param name="UserID">数据库ID</param>
        /// <param name="PassWord">密码</param>
        /// <returns>数据库连接</returns>
        public static SqlConnection GetConnection(string Server,string DBName,string UserID,string PassWord)
        {
            U8DRP.Data.Base.SqlConnectionItem sci = new U8DRP.Data.Base.SqlConnectionItem();
            sci.DBServer = Server;
            sci.DBName = DBName;
            sci.UserID =UserID;
            sci.PassWord = PassWord;
            // Builds a connection item from the four values and applies the same authentication
            // rule.
            return GetConnection(sci);

        }

        /// <summary>
        /// 测试连接
        /// </summary>
        /// <returns>连接成功返回空串，否则返回错误信息</returns>
        public static string TestConnection(U8DRP.Data.Base.SqlConnectionItem sci)
        {
            SqlConnection con = new SqlConnection();
            try
            {
                if (sci.UserID != null && sci.UserID != "" && sci.PassWord != null && sci.PassWord != "")
                {
                    // Same settings as GetConnection but with a 5-second connect timeout, so an
                    // unreachable server is reported quickly.
                    con.ConnectionString = string.Format("Server={0};DataBase={1};Uid={2};Pwd={3};Connection Timeout=5;Connection Lifetime=1800;Load Balance Timeout=60;",
                        sci.DBServer, sci.DBName, sci.UserID, sci.PassWord);
                    
                }
                else
                {
                    SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
                    sb.ConnectTimeout = 5;
                    sb.DataSource = sci.DBServer;
                    sb.InitialCatalog = sci.DBName;
                    sb.IntegratedSecurity = true;
                    sb.LoadBalanceTimeout = 60;
                    con.ConnectionString = sb.ConnectionString;
                }
                con.Open();
                
                // An empty string means the open succeeded; on any failure the exception message
                // is returned instead of thrown.
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
            finally
            {
                // Disposing closes the connection, so the test connection does not stay open.
                if (con != null)
                    con.Dispose();
                    
            }

        }

    }
}
