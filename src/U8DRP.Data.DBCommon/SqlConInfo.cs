/*
 * Holds connection settings and the SqlConnection built from them, used by the script generators
 * in CreateSql.
 */
using System.Data.SqlClient;

namespace U8DRP.Data.DBCommon
{
    /// <summary>
    /// Sql连接信息
    /// </summary>
    public class SqlConInfo
    {
        private U8DRP.Data.Base.SqlConnectionItem conItem = new U8DRP.Data.Base.SqlConnectionItem();
        private SqlConnection con = new SqlConnection();
        public SqlConInfo()
            : base()
        { }


        public U8DRP.Data.Base.SqlConnectionItem ConItem
        {
            set 
            { 
                conItem = value;
                // The connection is rebuilt only when all four fields are non-null; otherwise the
                // previous connection is kept.
                if (conItem.DBServer!=null && conItem.DBName!=null && conItem.UserID!=null && conItem.PassWord!=null)
                    con = DBAccess.GetConnection(conItem);
            }
            get { return conItem; }
        }

        public SqlConnection Con
        {
            get
            {
                // The initial connection has an empty connection string, so the first read builds
                // one from ConItem.
                if (con==null || con.ConnectionString == "")
                {
                    if (ConItem != null)
                        con = DBAccess.GetConnection(ConItem);
                }
                return con;
            }
            set { con = value; }
        }
    }
}
