/*
 * Builds and tests the connection strings a session needs: a main connection string from the i6
 * database configuration, a per-account-set user string derived from it, and finally registration
 * with ConnectionInfoService. SetConnectStr drives the sequence. GetPubConnectString must run
 * before any GetUserConnectString overload, because each parses _PubConnectString for provider
 * type, server, login or password. One CPBC_Login instance in _Login is handed both strings and
 * answers name, Oracle password, date format and account-set existence queries keyed by _UCode.
 * Failures surface as exceptions, except the Org check at the end, which returns false.
 */
using System;
using i6.Biz.DMC;
using i6.UIProcess.MainFrame;
using NG.Data.DB;
using System.Data;
using System.Windows.Forms;
using NG;
using NG.Xml;
using Hr.DataAccess.Common;
using NG.UP.DataServices;
namespace A3.A3Common.DBCommon
{
    /// <summary>
    /// 负责连接数据库
    /// </summary>
    public class DbConnect
    {
        private string _PubConnectString = "";
        private string _UserConnectString = "";
        private string _UCode = "";
        /// <summary>
        /// SetConnectStr registers the session and returns true only while Org still equals this
        /// initial string, so assigning any other Org makes it return false.
        /// </summary>
        private string _Org = "Test-123456789987654321-Test";
        private string _DbName = "";
        private string _ServerName = "";
        /// <summary>
        /// Created in the constructor and created again at the start of every SetConnectStr(server,
        /// database, year) call, so anything set on an earlier instance is dropped there.
        /// </summary>
        private CPBC_Login _Login = null;

        #region 属性
        /// <summary>
        /// 主数据库连接串
        /// </summary>
        public string PubConnectString
        {
            get { return _PubConnectString; }
            set { _PubConnectString = value; }
        }

        /// <summary>
        /// 用户数据库连接串
        /// </summary>
        public string UserConnectString
        {
            get { return _UserConnectString; }
            set { _UserConnectString = value; }
        }

        /// <summary>
        /// 账套代号
        /// </summary>
        public string UCode
        {
            get { return _UCode; }
            set { _UCode = value; }
        }

        /// <summary>
        /// 机构代码
        /// </summary>
        public string Org
        {
            get { return _Org; }
            set { _Org = value; }

        }
        /// <summary>
        /// 数据库名字
        /// </summary>
        public string DbName
        {
            get { return _DbName; }
            set { _DbName = value; }
        }

        /// <summary>
        /// 数据源，即数据库服务器
        /// </summary>
        public string ServerName
        {
            get { return _ServerName; }
            set { _ServerName = value; }
        }
        #endregion

        #region 构造函数
        public DbConnect()
        {
            _Login = new CPBC_Login();
        }
        #endregion

        #region 一些联接数据库方法
        /// <summary>
        /// 读数据库配置文件，根据配置的情况生成数据库连接串，以连接主数据库
        /// </summary>
        public void GetPubConnectString()
        {
            string theResult = "";


            string theAppPath = AppDomain.CurrentDomain.BaseDirectory;

            loginUIP LP = new loginUIP();

            DataSet DB_ds = new DataSet();
            // ReadDBXml is called with the i6 key and the application base directory before
            // DataBaseXML is consulted; int.Parse throws if LastConnect is not an integer string.
            DB_ds = LP.ReadDBXml("i6", theAppPath);
            int LastConn = int.Parse(DataBaseXML.LastConnect);
            _PubConnectString = LP.GetMainConnStringElement(LastConn, ref theResult);
            if ((_PubConnectString == null) || (_PubConnectString == ""))
            {
                throw (new Exception("取主数据库连接串失败"));
            }
            // Any non-empty result from TestConnection is treated as a failed connection;
            // _PubConnectString has already been assigned, so it keeps the tested value even when
            // this throws.
            if (NGDbFactory.TestConnection(_PubConnectString) != "")
            {
                throw (new Exception("主数据库连接失败"));
            }
        }

         /// <summary>
        /// 读数据库配置文件，根据配置的情况生成数据库连接串，以连接主数据库
        /// </summary>
        public void GetPubConnectString(string serverName)
        {
            string theResult = "";


            string theAppPath = AppDomain.CurrentDomain.BaseDirectory;

            loginUIP LP = new loginUIP();

            DataSet DB_ds = new DataSet();
            DB_ds = LP.ReadDBXml("i6", theAppPath);

            // The main database name is fixed here instead of coming from the configuration row,
            // and is passed to GetMainConnStringElement below.
            string databaseName = "CalsaTix";
            NGUserDac dac = new NGUserDac();
            NGDbTrans DbTrans = ConnectionInfoService.GetCurrentNGDbTrans();
            string strTrans = DbTrans.ConnectionString;
            // The current session string is split on ';' and its second segment replaced, e.g.
            // "Server=s;Database=a;uid=u" becomes "Server=s;Database=CalsaTix;uid=u"; a string
            // with no ';' has no strArr[1] and indexing it throws IndexOutOfRangeException.
            string[] strArr = strTrans.Split(';');
            strArr[1] = "Database=" + databaseName;
            string newTrans = strArr[0];
            for (int i = 1; i < strArr.Length; i++)
            {
                newTrans = newTrans + ";" + strArr[i];
            }

            int selectindex = -1;
            // Picks the first Connect row whose ServerName equals serverName exactly
            // (case-sensitive ==); later matching rows are ignored, and no match throws below.
            for (int i = 0; i < DataBaseXML.DataBaseConfig.Tables["Connect"].Rows.Count; i++)
            {
                if (DataBaseXML.DataBaseConfig.Tables["Connect"].Rows[i]["ServerName"].ToString() == serverName)
                {
                    selectindex = i;
                    break;
                }
            }
            if (selectindex == -1)
            {
                throw (new Exception("取主数据库连接串失败"));
            }

            // Builds the string from the matched row with the fixed database name and isADO false.
            _PubConnectString = GetMainConnStringElement(selectindex, databaseName, out theResult, false);

            if ((_PubConnectString == null) || (_PubConnectString == ""))
            {
                throw (new Exception("取主数据库连接串失败"));
            }
            if (NGDbFactory.TestConnection(_PubConnectString) != "")
            {
                throw (new Exception("主数据库连接失败"));
            }

        }

        /// <summary>
        /// Builds a connection string from row selectIndex of the Connect table, using databaseName
        /// instead of any database stored in the row and passing isADO through to
        /// loginUIP.SetConStr. selectIndex must be a valid row index or the row lookup throws.
        /// theResult always receives text: a prompt message on the empty-settings path, otherwise
        /// the lowercased connection string.
        /// </summary>
        public string GetMainConnStringElement(int selectIndex, string databaseName, out string theResult, bool isADO)
        {

            string theConnString, thePwd, theNewResult = "";
            theConnString = "";

            //取出需要的连接参数============Start
            DataSet DBConfig = DataBaseXML.DataBaseConfig;
            string provider = DBConfig.Tables["Connect"].Rows[selectIndex]["Provider"].ToString();
            string servername = DBConfig.Tables["Connect"].Rows[selectIndex]["ServerName"].ToString();
            string dbname = databaseName;
            string id = DBConfig.Tables["Connect"].Rows[selectIndex]["LogId"].ToString();
            string pwd = DBConfig.Tables["Connect"].Rows[selectIndex]["LogPass"].ToString();
            // The stored LogPass value is decoded with NGEncode.DecodePassword, so SetConStr
            // receives the decoded value rather than the stored one.
            pwd = NGEncode.DecodePassword(pwd, 128);
            string driver = DBConfig.Tables["Connect"].Rows[selectIndex]["Driver"].ToString();
            string connecttype = DBConfig.Tables["Connect"].Rows[selectIndex]["ConnectType"].ToString();
            //取出需要的连接参数============End

            if ((servername.Length < 1) && (dbname.Length < 1))
            {
                // Reached only when both the row's server name and databaseName are empty; a
                // single empty value still goes on to SetConStr. The literal "0000" is returned
                // instead of a connection string.
                theResult = "请先设置数据库连接！";
                return "0000";
            }
            else
            {

                theConnString = new loginUIP().SetConStr(provider, servername, dbname, id, pwd, driver, connecttype, out theNewResult, isADO);


                // theResult gets the lowercased copy while the return value keeps the original
                // casing.
                thePwd = theConnString.ToLower();
                theResult = thePwd;
                return theConnString;

            }
        }


        /// <summary>
        /// 获取用户的数据库连接串.
        /// </summary>
        public void GetUserConnectString()
        {
            // Relies on GetPubConnectString having run: the DBCType of the main string selects how
            // server, login and password are taken from it, and _Login supplies the database or
            // Oracle user name for the current _UCode.
            NGDbTrans dbTrans = NGDbFactory.Instance.GetDbTrans(_PubConnectString);
            DBCType mainDBCType = dbTrans.DBCType;
            // 1. 得到数据库类型 mainDBCType.
            // 2. 根据不同的数据库类型，从主的连接串取分别取ServerName, Login, Password
            // 3. 通过 _Login 得到 dbName
            // 4. 拼连接串: 同时写入 _ServerName, _DbName, _UserConnectString

            DbVendor vendor = DBUtility.GetVendor(_PubConnectString);
            string serverName = "";
            string dbName ="";
            string login = "";
            string pwd = "";
            string userconnString = "";
            // 根据数据库类型分组
            if (mainDBCType == DBCType.Sql)
            {
                // Each value is requested under two alternative key names; the account-set
                // database name comes from _Login, not from the main string.
                serverName = NGKeyValueUtility.GetValue(_PubConnectString, "Server", "Data Source");
                login = NGKeyValueUtility.GetValue(_PubConnectString, "User ID", "uid");
                pwd = NGKeyValueUtility.GetValue(_PubConnectString, "Password", "pwd");
                dbName = _Login.GetDbName(_UCode);
                userconnString = NGDbFactory.Instance.ComboSqlConnString(serverName, dbName, login, pwd,"");
            }
            else if (mainDBCType == DBCType.OleDB)
            {
                    // SQL + OleDB
                    if (vendor == DbVendor.MSSQL)
                    {
                        serverName = NGKeyValueUtility.GetValue(_PubConnectString, "Server", "Data Source");
                        // With OleDB over SQL Server the database name is read from the main
                        // string itself, unlike the SqlClient branch above.
                        dbName = NGKeyValueUtility.GetValue(_PubConnectString, "Database", "Initial Catalog");
                        login = NGKeyValueUtility.GetValue(_PubConnectString, "User ID", "uid");
                        pwd = NGKeyValueUtility.GetValue(_PubConnectString, "Password", "pwd");
                        userconnString = NGDbFactory.Instance.ComboOleDbConnString(DbVendor.MSSQL, serverName, dbName, login, pwd,"");
                    }
                    else if (vendor == DbVendor.Oracle)
                    {
                        serverName = NGConvert.GetKeyValue(_PubConnectString, "Data Source");
                        // The name from GetDbName is used as the Oracle login,
                        // GetOracleUserPassWord gives its password, and an empty database name is
                        // passed.
                        login = _Login.GetDbName(_UCode);
                        pwd = _Login.GetOracleUserPassWord(_UCode);
                        userconnString = NGDbFactory.Instance.ComboOleDbConnString(DbVendor.Oracle, serverName,"", login, pwd,"");
                    }

                    // Checked after the vendor branches, so an MSDATASHAPE provider (compared
                    // case-insensitively) replaces whatever string they built with one made from
                    // the database name alone.
                    string theProvider = NGConvert.GetKeyValue(_PubConnectString, "Provider");
                    if(theProvider.ToUpper() == "MSDATASHAPE")//for numen
                    {
                        dbName = _Login.GetDbName(_UCode);
                        userconnString = NGDbFactory.Instance.ComboOleDbConnString(dbName);
                    }

                
            }
            else if (mainDBCType == DBCType.Oracle)
            {
                // The date-format check runs before anything is built, so when it throws,
                // _ServerName, _DbName and _UserConnectString keep their previous values.
                if(!_Login.OracleDateFormatIsValid())
                {
                    throw new Exception("Oracle 数据库的日期格式设置不符合要求!");
                }
                serverName = NGConvert.GetKeyValue(_PubConnectString, "Data Source");
                login = _Login.GetDbName(_UCode);
                pwd = _Login.GetOracleUserPassWord(_UCode);
                userconnString = NGDbFactory.Instance.ComboOracleConnString(serverName, login, pwd,"");
            }
            else if (mainDBCType == DBCType.ADO)
            {
                // For ADO the result is only a DSN reference named by GetDbName, and serverName
                // and dbName stay empty.
                string DSN = _Login.GetDbName(_UCode);
                userconnString = "Dsn=" + DSN;
            }
        
            // All three fields are overwritten together; a DBCType matching none of the branches
            // leaves them all as empty strings.
            _ServerName = serverName;
            _DbName = dbName;
            _UserConnectString = userconnString;
        }

        /// <summary>
        /// 获取用户的数据库连接串.
        /// </summary>
        public void GetUserConnectString(string serverName, string databaseName, string year)
        {
            // Used when a server and database are named explicitly: _Login gets the main string
            // first, and the caller's serverName and databaseName replace values parsed from the
            // main string in the SQL Server branches. Only _UserConnectString is written;
            // _ServerName and _DbName keep their earlier values.
            _Login.PubConnectString = _PubConnectString;
            NGDbTrans dbTrans = NGDbFactory.Instance.GetDbTrans(_PubConnectString);
            DBCType mainDBCType = dbTrans.DBCType;
            // 1. 得到数据库类型 mainDBCType.
            // 2. 根据不同的数据库类型，从主的连接串取分别取ServerName, Login, Password
            // 3. 通过 _Login 得到 dbName
            // 4. 拼连接串: 同时写入 _ServerName, _DbName, _UserConnectString

            DbVendor vendor = DBUtility.GetVendor(_PubConnectString);
            string serverName1 = "";
            string dbName = "";
            string login = "";
            string pwd = "";
            string userconnString = "";
            // 根据数据库类型分组
            if (mainDBCType == DBCType.Sql)
            {
                serverName1 = serverName;
                login = NGKeyValueUtility.GetValue(_PubConnectString, "User ID", "uid");
                pwd = NGKeyValueUtility.GetValue(_PubConnectString, "Password", "pwd");
                dbName = databaseName;
                // _UCode is databaseName without its first two characters, e.g. "NG0001" gives
                // "0001"; a databaseName shorter than two characters makes Substring throw
                // ArgumentOutOfRangeException.
                _UCode = dbName.Substring(2);
                userconnString = NGDbFactory.Instance.ComboSqlConnString(serverName1, dbName, login, pwd,"");
            }
            else if (mainDBCType == DBCType.OleDB)
            {
                // SQL + OleDB
                if (vendor == DbVendor.MSSQL)
                {
                    serverName1 = serverName;
                    login = NGKeyValueUtility.GetValue(_PubConnectString, "User ID", "uid");
                    pwd = NGKeyValueUtility.GetValue(_PubConnectString, "Password", "pwd");
                    dbName = databaseName;
                    userconnString = NGDbFactory.Instance.ComboOleDbConnString(DbVendor.MSSQL, serverName1, dbName, login, pwd,"");
                }
                else if (vendor == DbVendor.Oracle)
                {
                    if (!_Login.OracleDateFormatIsValid())
                    {
                        throw new Exception("Oracle 数据库的日期格式设置不符合要求!");
                    }
                    serverName1 = serverName;
                    // This branch does not derive _UCode from databaseName, so GetDbName and
                    // GetOracleUserPassWord use whatever _UCode was set before the call.
                    login = _Login.GetDbName(_UCode);
                    pwd = _Login.GetOracleUserPassWord(_UCode);
                    userconnString = NGDbFactory.Instance.ComboOleDbConnString(DbVendor.Oracle, serverName1, "", login, pwd,"");
                }

                string theProvider = NGConvert.GetKeyValue(_PubConnectString, "Provider");
                if (theProvider.ToUpper() == "MSDATASHAPE")//for numen
                {
                    dbName = _Login.GetDbName(_UCode);
                    userconnString = NGDbFactory.Instance.ComboOleDbConnString(dbName);
                }


            }
            else if (mainDBCType == DBCType.Oracle)
            {
                if (!_Login.OracleDateFormatIsValid())
                {
                    throw new Exception("Oracle 数据库的日期格式设置不符合要求!");
                }
                // With the native Oracle provider the server still comes from the main string, and
                // databaseName is used as both the login and the password.
                serverName1 = NGConvert.GetKeyValue(_PubConnectString, "Data Source");
                login = databaseName;
                pwd = databaseName;
                userconnString = NGDbFactory.Instance.ComboOracleConnString(serverName1, login, pwd,"");
            }
            else if (mainDBCType == DBCType.ADO)
            {
                // ADO ignores the caller's serverName and databaseName and uses the DSN for the
                // current _UCode.
                string DSN = _Login.GetDbName(_UCode);
                userconnString = "Dsn=" + DSN;
            }

            _UserConnectString = userconnString;
        }

        /// <summary>
        /// 获取用户的数据库连接串.
        /// </summary>
        public void GetUserConnectString(string serverName, string databaseName, string year, string pwd)
        {
            // Same flow as the three-argument overload, except that the native Oracle branch uses
            // the caller's pwd as the password with databaseName as login; every other branch
            // ignores pwd and takes the password from the main string or from _Login.
            _Login.PubConnectString = _PubConnectString;
            NGDbTrans dbTrans = NGDbFactory.Instance.GetDbTrans(_PubConnectString);
            DBCType mainDBCType = dbTrans.DBCType;
            // 1. 得到数据库类型 mainDBCType.
            // 2. 根据不同的数据库类型，从主的连接串取分别取ServerName, Login, Password
            // 3. 通过 _Login 得到 dbName
            // 4. 拼连接串: 同时写入 _ServerName, _DbName, _UserConnectString

            DbVendor vendor = DBUtility.GetVendor(_PubConnectString);
            string serverName1 = "";
            string dbName = "";
            string login = "";
            string pwd1 = "";
            string userconnString = "";
            // 根据数据库类型分组
            if (mainDBCType == DBCType.Sql)
            {
                serverName1 = serverName;
                login = NGKeyValueUtility.GetValue(_PubConnectString, "User ID", "uid");
                pwd1 = NGKeyValueUtility.GetValue(_PubConnectString, "Password", "pwd");
                dbName = databaseName;
                // As in the three-argument overload, _UCode is databaseName without its first two
                // characters, and only in this SqlClient branch.
                _UCode = dbName.Substring(2);
                userconnString = NGDbFactory.Instance.ComboSqlConnString(serverName1, dbName, login, pwd1,"");
            }
            else if (mainDBCType == DBCType.OleDB)
            {
                // SQL + OleDB
                if (vendor == DbVendor.MSSQL)
                {
                    serverName1 = serverName;
                    login = NGKeyValueUtility.GetValue(_PubConnectString, "User ID", "uid");
          
                    pwd1 = NGKeyValueUtility.GetValue(_PubConnectString, "Password", "pwd");
                    dbName = databaseName;
                    userconnString = NGDbFactory.Instance.ComboOleDbConnString(DbVendor.MSSQL, serverName1, dbName, login, pwd1,"");
                }
                else if (vendor == DbVendor.Oracle)
                {
                    if (!_Login.OracleDateFormatIsValid())
                    {
                        throw new Exception("Oracle 数据库的日期格式设置不符合要求!");
                    }
                    serverName1 = serverName;
                    login = _Login.GetDbName(_UCode);
                    pwd1 = _Login.GetOracleUserPassWord(_UCode);
                    userconnString = NGDbFactory.Instance.ComboOleDbConnString(DbVendor.Oracle, serverName1, "", login, pwd1,"");
                }

                string theProvider = NGConvert.GetKeyValue(_PubConnectString, "Provider");
                if (theProvider.ToUpper() == "MSDATASHAPE")//for numen
                {
                    dbName = _Login.GetDbName(_UCode);
                    userconnString = NGDbFactory.Instance.ComboOleDbConnString(dbName);
                }


            }
            else if (mainDBCType == DBCType.Oracle)
            {
                if (!_Login.OracleDateFormatIsValid())
                {
                    throw new Exception("Oracle 数据库的日期格式设置不符合要求!");
                }
                serverName1 = NGConvert.GetKeyValue(_PubConnectString, "Data Source");
                login = databaseName;
                pwd1 = pwd;
                userconnString = NGDbFactory.Instance.ComboOracleConnString(serverName1, login, pwd1,"");
            }
            else if (mainDBCType == DBCType.ADO)
            {
                string DSN = _Login.GetDbName(_UCode);
                userconnString = "Dsn=" + DSN;
            }

            // Like the other explicit overload, only _UserConnectString is updated here.
            _UserConnectString = userconnString;
        }

        /// <summary>
        /// 连接所有的数据库
        /// </summary>
        /// <returns>返回成功或者失败</returns>
        public bool SetConnectStr()
        {
            // Three empty strings select the configuration-driven path: last-used connection and a
            // user string based on _UCode.
            return SetConnectStr("", "", "");
        }

        /// <summary>
        /// 设置公共连接对象
        /// </summary>
        public void SetConnectStr(string sessionConnect)
        {
            // Registers the given string as the session connection without building or testing
            // anything.
            ConnectionInfoService.SetSessionConnectString(sessionConnect);
        }

    
        /// <summary>
        /// Runs the whole sequence: a new _Login, the main string, the user string, then the
        /// account-set check and session registration. Only when all three arguments are empty are
        /// the parameterless getters used; if any one is non-empty the named-server overloads run,
        /// so a caller passing only a year still searches for a Connect row with an empty
        /// ServerName. Exceptions from the getters propagate to the caller.
        /// </summary>
        public bool SetConnectStr(string serverName, string databaseName, string year)
        {
            _Login = new CPBC_Login();
            if ((serverName == "") && (databaseName == "") && (year == ""))
            {
                GetPubConnectString();
            }
            else
            {
                GetPubConnectString(serverName);
            }

            // The parameterless GetUserConnectString does not set this itself, unlike the other
            // overloads, so it must be set here before that call queries _Login.
            _Login.PubConnectString = _PubConnectString;

            if ((serverName == "") && (databaseName == "") && (year == ""))
            {
                GetUserConnectString();
            }
            else
            {
                GetUserConnectString(serverName, databaseName, year);
            }
            // The user string is handed to _Login before HasNGUser checks that the account set
            // _UCode exists.
            _Login.UserConnectString = _UserConnectString;

            // Any Org other than the initial value skips the account-set check and session setup
            // and returns false.
            if (_Org == "Test-123456789987654321-Test")
            {
                if (!_Login.HasNGUser(_UCode))
                {
                    throw (new Exception("帐套不存在！"));
                }
                NGDbTrans dbTrans = NGDbFactory.Instance.GetDbTrans(_PubConnectString);
                string pubDbType = dbTrans.DBCType.ToString();
                // The session is registered with the main string's DBCType paired with the user
                // connection string, not with the main string itself.
                ConnectionInfoService.SetSessionConnectString(dbTrans.DBCType, _UserConnectString);

                return true;
            }
            return false;
        }

    }
        #endregion
}
