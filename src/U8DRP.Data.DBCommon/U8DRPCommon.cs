/*
 * Reads lists of databases and view definitions from configuration tables. The first three methods
 * each connect to a fixed catalog on the given server with the given credentials, run one query,
 * then close and dispose that connection. The view methods instead use a connection the caller
 * supplies. Each method throws ApplicationException when its lookup fails, and GetAppEntTable also
 * throws when the lookup finds no rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;


namespace U8DRP.Data.DBCommon
{
    public class U8DRPCommon
    {
        public static DataTable GetAppEntTable(string DBServer,string uid,string pwd)
        {
            // The query keeps entries of type 1 or flagged fbitIsEntDB, joined to CustomerServer
            // on both app ID and server name; DISTINCT removes duplicates produced by that join.
            DataTable dt = null;
            string Sql = null;
            System.Data.SqlClient.SqlConnection MasterCon = DBCommon.DBAccess.GetConnection(DBServer, "U8DRP_DataBase", uid, pwd);
            //---------从第一个库的Sys_UserDataBase表中提取出业务库的名称服务器名称用户名口令
            Sql = @"SELECT DISTINCT 
                      Sys_UserDataBase.fchrDatabaseName, Sys_UserDataBase.fchrServerName, 
                      Sys_UserDataBase.fchrDBuserName, Sys_UserDataBase.fchrDBpassword
                    FROM CustomerServer INNER JOIN
                      Sys_UserDataBase ON CustomerServer.fchrAppID = Sys_UserDataBase.fintappid AND 
                      CustomerServer.fchrDBServer = Sys_UserDataBase.fchrServerName
                    WHERE (Sys_UserDataBase.fintType = 1) OR
                      (Sys_UserDataBase.fbitIsEntDB = 1)";

            // Opened explicitly before GetTable and closed and disposed right after the rows are
            // loaded.
            MasterCon.Open();
            dt = DBCommon.DBAccess.GetTable(MasterCon, Sql);
            MasterCon.Close();
            MasterCon.Dispose();
            // An empty result counts as failure here, unlike GetAppTable and GetModelTable, which
            // return an empty table.
            if (dt == null || dt.Rows.Count <= 0)
                throw new ApplicationException("查找业务库失败。");


            return dt;
        }

         public static DataTable GetAppTable(string DBServer,string uid,string pwd)
        {
            DataTable dt = null;
            string Sql = null;
            // Only type 1 entries, with org ID and code added; an empty result is returned as is.
            System.Data.SqlClient.SqlConnection MasterCon = DBAccess.GetConnection(DBServer,"U8DRP_DataBase",uid,pwd);
            //---------从第一个库的Sys_UserDataBase表中提取出业务库的名称服务器名称用户名口令
            Sql = @"SELECT DISTINCT 
                      Sys_UserDataBase.fchrDatabaseName, Sys_UserDataBase.fchrServerName, 
                      Sys_UserDataBase.fchrDBuserName, Sys_UserDataBase.fchrDBpassword, Sys_UserDataBase.fchrOrgID,
                      Sys_UserDataBase.fchrOrgCode
                    FROM CustomerServer INNER JOIN
                      Sys_UserDataBase ON CustomerServer.fchrAppID = Sys_UserDataBase.fintappid AND 
                      CustomerServer.fchrDBServer = Sys_UserDataBase.fchrServerName
                    WHERE (Sys_UserDataBase.fintType = 1)";

            MasterCon.Open();
            dt = DBAccess.GetTable(MasterCon, Sql);
            MasterCon.Close();
            MasterCon.Dispose();

            if (dt == null )
                throw new ApplicationException("查找业务库失败。");


            return dt;

        }

         public static DataTable GetModelTable(string DBServer, string uid, string pwd)
        {
            DataTable dt = null;
            string Sql = null;
            System.Data.SqlClient.SqlConnection MasterCon = DBAccess.GetConnection(DBServer,"U8DRP_DataBase", uid, pwd);
           
            // Columns are aliased to fchrServerName, fchrDBuserName and fchrDBpassword, matching
            // the names in the other two methods' results.
            Sql = @"select fchrDBServer fchrServerName,fchrUser fchrDBuserName,fchrPwd fchrDBpassword,fbitISAction from CustomerServer";

            MasterCon.Open();
            dt = DBAccess.GetTable(MasterCon, Sql);
            MasterCon.Close();
            MasterCon.Dispose();
            if (dt == null )
                throw new ApplicationException("查找model库失败。");


            return dt;
        }

        public static DataTable GetTempViewTable_User(SqlConnection con, string DBServer)
        {
            DataTable dt = null;
            string Sql = null;
            // DISTINCT applies only to the first SELECT; UNION ALL then appends every
            // User_ReceiptView row, duplicates included, under the first SELECT's column names.
            Sql = @" select distinct S.fchrViewID,S.fchrDBName,S.fchrSql,S.fchrWhere,S.fchrReceiptID from User_ViewProperty T "
                +" INNER join ReceiptView S on T.fchrViewID=S.fchrViewID"
                +" Union All " +
                "Select fchrViewID,fchrDBName,fchrSQL,fchrWhere,fchrReceiptID from User_ReceiptView ";
                

            dt = DBAccess.GetTable(con, Sql);

            if (dt == null )
                throw new ApplicationException("从模板库中取视图失败。");


            return dt;
        }
        
        public static DataTable GetTempViewTable(SqlConnection con, string DBServer)
        {
            DataTable dt = null;
            string Sql = null;
            // Returns each view in vw_U8DRP_ReceiptView that has at least one row in
            // vw_U8DRP_ViewProperty, once each because of DISTINCT.
            Sql = @" select distinct S.*  from vw_U8DRP_ViewProperty T "
                + " INNER join vw_U8DRP_ReceiptView S on T.fchrViewID=S.fchrViewID ";


            dt = DBAccess.GetTable(con, Sql);

            if (dt == null)
                throw new ApplicationException("从模板库中取视图失败。");


            return dt;
        }

        public static DataTable GetTempViewTable(SqlConnection con, string DBServer,string[] ViewIDList)
        {
            DataTable dt = null;
            string Sql = null;
            Sql = @" select distinct S.*  from vw_U8DRP_ViewProperty T "
                + " INNER join vw_U8DRP_ReceiptView S on T.fchrViewID=S.fchrViewID ";

            string strViewCon = "";
            if (ViewIDList != null && ViewIDList.Length > 0)
            {
                foreach (string s in ViewIDList)
                {
                    string strKeyValue = s.Trim();
                    if (strKeyValue == "")
                        continue;
                    // Each ID is trimmed, stripped of surrounding quotes and has inner quotes
                    // doubled; inputs "V1", " 'V2' ", "" and "a'b" give 'V1','V2','a''b'.
                    strKeyValue = strKeyValue.Trim('\'').Replace("'", "''");
                    strViewCon += "\'";
                    strViewCon += strKeyValue;
                    strViewCon += "\'";
                    strViewCon += ",";
                }
            }
            // The trailing comma is removed; if the list is null, empty or all blank, no WHERE
            // clause is added and every view is returned, as in the two-argument overload.
            strViewCon = strViewCon.TrimEnd(",".ToCharArray());
            if (strViewCon != "")
                Sql += " Where S.fchrViewID in (" + strViewCon + ")";

            dt = DBAccess.GetTable(con, Sql);

            if (dt == null)
                throw new ApplicationException("从模板库中取视图失败。");


            return dt;
        }

    }

}
