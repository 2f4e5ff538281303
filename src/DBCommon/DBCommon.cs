/*
 * Runs SQL text and stored procedures against one SQL Server database, using a connection string
 * built from DbConnection.config, the file the ConnectionStringGenerater dialog writes. The string
 * sits in a static field that the static constructor sets once, showing the dialog when no usable
 * settings exist, and every instance opens its own SqlConnection from it. Each query method opens
 * the connection through InitDbConnection when needed and closes it after the call, except
 * GetNonCachedDataset, whose reader closes the connection itself. Failures come back as null, 0 or
 * a SQL error number rather than as exceptions.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Windows.Forms;

namespace DbCommon
{
    /// <summary>
    /// A record of public fields describing one column's settings; it has no logic of its own.
    /// </summary>
    public class clsSystemColumn
    {
        public int ID;
        public string columnName;
        public int objectID;
        public int groupTag;
        public int orderNO;
        public CustomDataType dataType;
        public int length;
        public int scale;
        public bool canBeNull;
        public bool isFilterKey;
        public string samplingString;
        public int securityLevel;
        public bool accessControl;
        public bool settled;
        public bool status;
        public bool isKey;                                  //是否关键字段
        public bool editable;                                  //是否可修改
        public string foreignKey;                            //外键
        public string foreignField;                          //外键显示字段
        public string fieldAlias;                            //字段名称
        public string foreignTable;
        public string tableAlias;                            //表名称
        public string joinString;                            //外连接表
        public string parentKey;                             //是否建立父子关系
        public int typeID;                                   //数据类型ID
        public string expression;                             //表达式
        public string rules;                                 //规则
        public string Name;                                  //显示名称
        public string Group;                                 //分组
        public int GridColumnWidth;
    }
    public class clsDbCommon
    {
        /// <summary>
        /// Shared by all instances. The static constructor, GenerateConnectionString,
        /// InitDbConnection and the string constructor all overwrite it, so a change made through
        /// one instance affects every later connection.
        /// </summary>
        protected static string sqlConnectionString;
        /// <summary>
        /// Returns "" when the file can't be read or holds no rows, and otherwise assigns the
        /// static field as well as returning it. For example, server srv, database db1, user sa and
        /// an empty PWD give "Persist Security Info=False;Data Source=srv; Initial Catalog=db1;
        /// User ID=sa". The lowercase names still find the ServerName, DBName, UserName and PWD
        /// columns because DataRow lookup by name falls back to a case-insensitive match.
        /// </summary>
        private static string GenerateConnectionString()
        {
            string ConnectionString = "";
            DataSet ds = new DataSet();
            try
            {
                ds.ReadXml("DbConnection.config");
            }
            catch
            {
                return "";
            }
            if (ds == null)
                return "";
            if (ds.Tables[0].Rows.Count == 0)
                return "";
            sqlConnectionString = "Persist Security Info=False;Data Source=" + ds.Tables[0].Rows[0]["servername"].ToString() +
                                    "; Initial Catalog=" + ds.Tables[0].Rows[0]["dbname"].ToString() + "; User ID=" + ds.Tables[0].Rows[0]["username"].ToString();
            if (ds.Tables[0].Rows[0]["pwd"].ToString() != "")
            {
                sqlConnectionString = sqlConnectionString + "; Password=" + DecryptPassword(ds.Tables[0].Rows[0]["pwd"].ToString());
            }
            return sqlConnectionString;
        }
        /// <summary>
        /// Each instance owns its own connection; only the connection string is shared.
        /// </summary>
        protected SqlConnection cn = new SqlConnection();
        /// <summary>
        /// Runs once, before the class is first used. If no settings can be read, the dialog is
        /// shown modally and the file is read again. If the string is still "", the first
        /// InitDbConnection fails to open and shows the dialog once more.
        /// </summary>
        static clsDbCommon()
        {
            sqlConnectionString = GenerateConnectionString();
            if (sqlConnectionString == "")
            {
                ConnectionStringGenerater cs = new ConnectionStringGenerater();
                cs.ShowDialog();
                sqlConnectionString = GenerateConnectionString();
            }
        }
        public clsDbCommon()
        {
        }
        /// <summary>
        /// Replaces the shared string for every instance, not just this one.
        /// </summary>
        public clsDbCommon(string ConnectionString)
        {
            sqlConnectionString = ConnectionString;
        }
        /// <summary>
        /// 初始化连接，返回连接是否成功打开
        /// </summary>
        /// <returns>bool</returns>
        public bool InitDbConnection()
        {
            // An already open connection is kept and true is returned. Otherwise one open is
            // tried. If it fails, the settings dialog is shown, the string is rebuilt from the
            // file and a second open is tried, returning false if that also fails.
            if (cn.State != ConnectionState.Open)
            {
                // Close comes first because ConnectionString can be set only on a closed
                // connection, and a broken connection is not Open.
                cn.Close();
                cn.ConnectionString = sqlConnectionString;
                try
                {
                    cn.Open();
                }
                catch
                {
                    ConnectionStringGenerater cs = new ConnectionStringGenerater();
                    cs.ShowDialog();
                    sqlConnectionString = GenerateConnectionString();
                    try
                    {
                        cn.Close();
                        cn.ConnectionString = sqlConnectionString;
                        cn.Open();
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// 填充数据集
        /// </summary>
        public void GetReportDataSource(string sql, object ds)
        {
            // Fills the caller's object, which must be a DataSet. A failed cast, like any failure
            // of Fill, makes the method return with no sign to the caller.
            SqlCommand cmdTemp = new SqlCommand();
            SqlDataAdapter d = new SqlDataAdapter();
            cmdTemp.Connection = cn;
            cmdTemp.CommandText = sql;
            // CommandTimeout is in seconds, so this allows 60000 seconds, against 600 in
            // GetCachedDataset and 900 in ExecuteNonQuery.
            cmdTemp.CommandTimeout = 60000;
            d.SelectCommand = cmdTemp;
            if (cn.State != ConnectionState.Open)
                this.InitDbConnection();
            try
            {
                d.Fill((DataSet)ds);
            }
            catch
            {
                cmdTemp.Parameters.Clear();
                cmdTemp.Dispose();
                d.Dispose();
                cmdTemp = null;
                d = null;
                if (ds != null)
                {
                    ds = null;
                }
                return;
            }
            // Fill leaves an already open connection open, so it is closed here.
            if (cn.State == ConnectionState.Open)
                cn.Close();
            cmdTemp.Parameters.Clear();
            cmdTemp.Dispose();
            d.Dispose();
            cmdTemp = null;
            d = null;
        }
        //获取无缓存数据集(读取完毕后关闭读取器即关闭连接)
        public SqlDataReader GetNonCachedDataset(string sql)
        {
            // Returns an open reader, or null on failure. With CommandBehavior.CloseConnection,
            // closing the reader closes cn, so the caller has to close the reader.
            SqlCommand cmdTemp = new SqlCommand();

            cmdTemp.Connection = cn;
            cmdTemp.CommandText = sql;
            SqlDataReader dr;
            if (cn.State != ConnectionState.Open)
                this.InitDbConnection();
            try
            {
                dr = cmdTemp.ExecuteReader(CommandBehavior.CloseConnection);

            }
            catch
            {
                return null;
            }
            cmdTemp.Parameters.Clear();
            cmdTemp.Dispose();

            return (dr);
        }
        //获取本地数据集
        //说明		: 获取存在本地内存里的数据集合(可以有效的防止二次查询)
        public DataSet GetCachedDataset(string sql)
        {
            // Follows the same flow as GetReportDataSource, but builds and returns a new DataSet,
            // or returns null after disposing it when Fill fails.
            SqlCommand cmdTemp = new SqlCommand();
            SqlDataAdapter myDataAdapter = new SqlDataAdapter();
            cmdTemp.Connection = cn;
            cmdTemp.CommandTimeout = 600;
            cmdTemp.CommandText = sql;
            DataSet ds = new DataSet();
            myDataAdapter.SelectCommand = cmdTemp;
            if (cn.State != ConnectionState.Open)
                InitDbConnection();
            try
            {
                myDataAdapter.Fill(ds);
            }
            catch
            {
                cmdTemp.Parameters.Clear();
                cmdTemp.Dispose();
                myDataAdapter.Dispose();
                cmdTemp = null;
                myDataAdapter = null;
                if (ds != null)
                {
                    ds.Dispose();
                    ds = null;
                }
                return null;
            }
            cmdTemp.Parameters.Clear();
            cmdTemp.Dispose();
            myDataAdapter.Dispose();
            cmdTemp = null;
            myDataAdapter = null;
            if (cn.State == ConnectionState.Open)
                cn.Close();

            return ds;
        }

        //执行通用非查询语句
        public int ExecuteNonQuery(string sql)
        {
            // Returns 0 on success and the SqlException number on a SQL error, closing cn on both
            // paths. Other exception types pass through to the caller.
            SqlCommand cmdTemp = new SqlCommand();

            cmdTemp.CommandTimeout = 900;
            cmdTemp.CommandText = sql;
            cmdTemp.Connection = cn;
            if (cn.State != ConnectionState.Open)
                this.InitDbConnection();
            try
            {
                cmdTemp.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                cn.Close();
                cmdTemp.Dispose();
                cmdTemp = null;
                return (e.Number);
            }
            cn.Close();
            cmdTemp.Dispose();
            cmdTemp = null;
            return (0);
        }
        ////////////////////////////////////////////////////////////////////////	
        //说明		: 通过存储过程生成新ID
        //参数		: procName 存储过程名称, pars 参数列表(最后一个参数返回ID)
        //返回		: 成功返回ID,失败返回零
        public int GetNewID(string procName, SqlParameter[] pars)
        {
            // Returns 0 when the procedure raises a SqlException, so callers can't tell 0 as a
            // failure apart from an ID of 0.
            int newID = 0;
            string strError;

            if (cn.State != ConnectionState.Open)
                this.InitDbConnection();

            SqlCommand cmdTemp = new SqlCommand();
            cmdTemp.CommandText = procName;
            cmdTemp.CommandType = CommandType.StoredProcedure;
            cmdTemp.Connection = cn;
            // A SqlParameter can belong to only one parameter collection, and these stay attached
            // to the command, so each call needs fresh parameter objects.
            foreach (SqlParameter par in pars)
            {
                cmdTemp.Parameters.Add(par);
            }
            try
            {
                cmdTemp.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                strError = e.Message;
                cn.Close();
                cmdTemp.Dispose();
                cmdTemp = null;
                return (0);
            }
            cn.Close();
            // The new ID is read from the last element of pars, so that parameter must be an
            // output or return parameter holding an int; a DBNull there makes the cast throw.
            newID = (int)cmdTemp.Parameters[cmdTemp.Parameters.Count - 1].Value;
            cmdTemp.Dispose();
            cmdTemp = null;
            return (newID);
        }
        //执行存储过程
        //procName 存储过程名称
        //pars 参数列表
        public int ExecProc(string procName, SqlParameter[] pars)
        {
            // Follows the same pattern as ExecuteNonQuery for a stored procedure: 0 on success,
            // SqlException.Number on a SQL failure, and cn closed afterwards.
            SqlCommand cmdTemp;
            if (cn.State != ConnectionState.Open)
                this.InitDbConnection();

            cmdTemp = new SqlCommand();
            cmdTemp.CommandText = procName;
            cmdTemp.CommandType = CommandType.StoredProcedure;
            cmdTemp.Connection = cn;
            foreach (SqlParameter par in pars)
            {
                cmdTemp.Parameters.Add(par);
            }
            try
            {
                cmdTemp.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                cn.Close();
                cmdTemp.Dispose();
                cmdTemp = null;
                return (e.Number);
            }
            cn.Close();
            cmdTemp.Dispose();
            cmdTemp = null;
            return (0);
        }

        /// <summary>
        /// Identical to the dialog's DecryptPassword, including the key walk that wraps after index
        /// 24. The key table must stay the same as in that file's EncryptPassword, or stored
        /// passwords will not decode.
        /// </summary>
        private static string DecryptPassword(string pwdEncrypted)
        {
            byte[] bKey = new byte[26];
            int bytesCount, Iterator;
            string pwd;
            ASCIIEncoding strConvertor = new ASCIIEncoding();
            bytesCount = strConvertor.GetByteCount(pwdEncrypted);
            byte[] bEncrypted = new byte[bytesCount];
            byte[] bText = new byte[bytesCount];
            strConvertor.GetBytes(pwdEncrypted, 0, bytesCount, bEncrypted, 0);

            bKey[0] = 22;
            bKey[1] = 17;
            bKey[2] = 23;
            bKey[3] = 9;
            bKey[4] = 10;
            bKey[5] = 3;
            bKey[6] = 16;
            bKey[7] = 2;
            bKey[8] = 11;
            bKey[9] = 25;
            bKey[10] = 1;
            bKey[11] = 24;
            bKey[12] = 26;
            bKey[13] = 8;
            bKey[14] = 4;
            bKey[15] = 5;
            bKey[16] = 15;
            bKey[17] = 7;
            bKey[18] = 14;
            bKey[19] = 21;
            bKey[20] = 6;
            bKey[21] = 20;
            bKey[22] = 12;
            bKey[23] = 18;
            bKey[24] = 13;
            bKey[25] = 19;

            int newStep = 0;
            int tmp = 0;
            for (Iterator = 0; Iterator < bEncrypted.Length; Iterator++)
            {
                if (newStep == 25)
                    newStep = 0;
                tmp = bEncrypted[Iterator];
                bText[Iterator] = System.Convert.ToByte(System.Math.Abs(bKey[newStep] ^ tmp));
                newStep++;
            }
            pwd = strConvertor.GetString(bText);
            return pwd;
        }
    }
}
