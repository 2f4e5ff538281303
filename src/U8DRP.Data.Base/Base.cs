using System.Data.SqlClient;


namespace U8DRP.Data.Base
{
    /// <summary>
    /// Sql连接信息项
    /// </summary>
    public class SqlConnectionItem
    {
        /// <summary>
        /// 服务器
        /// </summary>
        public string DBServer = null;
        /// <summary>
        /// 数据库
        /// </summary>
        public string DBName = null;
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserID = null;
        /// <summary>
        /// 密码
        /// </summary>
        public string PassWord = null;
    }
}
