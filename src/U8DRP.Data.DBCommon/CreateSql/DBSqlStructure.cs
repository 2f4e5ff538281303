/*
 * Builds drop-and-recreate scripts for SQL Server views, functions, stored procedures and triggers
 * by reading each object's stored definition back from the database. All four classes work the
 * same way. The one-argument ExportSql forwards to the four-argument overload, which calls the
 * private GetSql to query sysobjects joined to syscomments and then wraps the text in an
 * existence-checked drop statement and GO separators. Each instance holds its own SqlConInfo, and
 * its connection must be configured before ExportSql, because GetSql reads ConInfo.Con. The output
 * uses the NewLine + GO + NewLine layout that DBAccess.ExecSqlScript and DBSqlScript split on.
 */
using System;
using System.Data;

using U8DRP.Data.DBCommon;



namespace U8DRP.Data.DBCommon.CreateSql
{
    /// <summary>
    /// 生成Sql视图脚本
    /// </summary>
    public class DBView
    {
        /// <summary>
        /// Connection settings read by GetSql; assign ConItem or Con here before exporting,
        /// otherwise the getter builds a connection from a default item whose four fields are all
        /// null.
        /// </summary>
        public SqlConInfo ConInfo = new SqlConInfo();

        public DBView()
        { }
        /// <summary>
        /// 生成视图脚本
        /// </summary>
        /// <param name="viewName"></param>
        /// <remarks>
        /// 类似:
        /// if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[vw_All_CheckOrder]') and OBJECTPROPERTY(id, N'IsView') = 1)
        /// drop view [dbo].[vw_All_CheckOrder]
        /// GO
        /// /****** Object:  View [dbo].[vw_All_CheckOrder] 
        /// CREATE VIEW [dbo].[vw_All_CheckOrder]
        /// AS
        /// SELECT     TOP 100 PERCENT dbo.vw_StoreAllocate.fchrVouchType, dbo.vw_StoreAllocate.fchrVouchKind, dbo.vw_StoreAllocate.fchrVoch
        /// ……
        /// GO
        /// </remarks>
        /// <returns></returns>
        public string ExportSql(string viewName)
        {
            string createSql = "";
            string dropSql="";
            string createSql1="";
            bool IsExport = false;
            // The drop part, create part and flag are discarded; when no view of that name is
            // found the result is an empty string.
            createSql = ExportSql(viewName, out IsExport, out dropSql, out createSql1);
            return createSql;
        }
        /// <summary>
        ///  生成视图脚本
        /// </summary>
        /// <param name="viewName">视图名</param>
        /// <param name="IsExport">是否生成语句</param>
        /// <param name="DropSql">脚本的Drop部分</param>
        /// <param name="CreateSql">脚本的Create部分</param>
        /// <returns>生成的脚本</returns>
        public string ExportSql(string viewName,out bool IsExport,out string DropSql,out string CreateSql)
        {
            //返回脚本
            string sql = "";
            //存储生成标志
            IsExport = false;
            //视图脚本的Drop部分
            DropSql ="";
            //视图脚本的CreateSql部分
            CreateSql="";

            //取视图脚本
            CreateSql = GetSql(viewName);
            // An empty definition means no matching view was found; the method then returns an
            // empty script with IsExport false and DropSql empty, so callers can test either the
            // flag or the returned string.
            if(CreateSql=="")
                return sql;

            //生成Drop部分的脚本
            DropSql = "if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" +viewName+ "]') and OBJECTPROPERTY(id, N'IsView') = 1)"+System.Environment.NewLine
                +"drop view [dbo].[" + viewName + "]";
            //生成完整的视图脚本
            sql =DropSql+System.Environment.NewLine
                +System.Environment.NewLine
                +"GO"+System.Environment.NewLine
                +System.Environment.NewLine
                +CreateSql+System.Environment.NewLine
                +System.Environment.NewLine
                +"GO"+System.Environment.NewLine
                +System.Environment.NewLine;

            // The flag is set only after the full script is built: drop statement, blank line, GO,
            // blank line, definition, blank line, GO, blank line. The GO between drop and
            // definition matters because SQL Server requires CREATE VIEW to be the first statement
            // of its batch.
            IsExport = true;
            return sql;
        }

        /// <summary>
        /// 取视图脚本
        /// </summary>
        /// <param name="viewName">视图名</param>
        /// <returns>视图的Create部分</returns>
        private string GetSql(string viewName)
        {
            string sql = "";
            // Quotes in the name are doubled so the literal stays closed, e.g. a'b becomes 'a''b'.
            // xtype 'V' limits the match to views, and ordering by colid keeps the pieces in
            // sequence, since syscomments can store one definition across several rows.
            string strCmd = "select text from sysobjects O join syscomments C on O.id=c.id where xtype='V' and name='" + viewName.Replace("'", "''") + "' order by c.colid";
            // GetTable returns a table or throws, so a query failure propagates out of ExportSql
            // rather than producing an empty script.
            DataTable dt = DBAccess.GetTable(ConInfo.Con, strCmd);
            if (dt == null || dt.Rows.Count == 0)
                return sql;
            foreach (DataRow dr in dt.Rows)
            {
                // Rows are concatenated with no separator because syscomments pieces can break
                // mid-line. Each carriage return becomes a space and each line feed becomes
                // Environment.NewLine, so a stored "a\r\nb" yields "a " + NewLine + "b", matching
                // the NewLine-based GO separators.
                sql += dr[0].ToString().Replace("\r", " ").Replace("\n",System.Environment.NewLine);
            }
            return sql;
        }
    }

    /// <summary>
    /// 生成Sql函数脚本
    /// </summary>
    public class DBFunction
    {
        /// <summary>
        /// Must be configured before ExportSql, as for DBView.
        /// </summary>
        public SqlConInfo ConInfo = new SqlConInfo();

        public DBFunction()
        { }
        /// <summary>
        /// 生成函数脚本
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        public string ExportSql(string functionName)
        {
            string createSql = "";
            string dropSql = "";
            string createSql1 = "";
            bool IsExport = false;
            // Only the full script is returned; it is empty when no function of that name exists.
            createSql = ExportSql(functionName, out IsExport, out dropSql, out createSql1);
            return createSql;
        }
        /// <summary>
        /// 生成函数脚本
        /// </summary>
        /// <param name="functionName">函数名</param>
        /// <param name="IsExport">是否生成语句</param>
        /// <param name="DropSql">脚本的Drop部分</param>
        /// <param name="CreateSql">脚本的Create部分</param>
        /// <returns>生成的脚本</returns>
        public string ExportSql(string functionName, out bool IsExport, out string DropSql, out string CreateSql)
        {
            //返回脚本
            string sql = "";
            //生成标志
            IsExport = false;
            //Drop部
            DropSql = "";
            //Create部
            CreateSql = "";

            //取函数脚本
            CreateSql = GetSql(functionName);
            // No definition found: return an empty script, IsExport false and DropSql empty.
            if (CreateSql == "")
                return sql;

            //处理Drop部
            DropSql = "if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + functionName + "]') and type in (N'FN', N'IF', N'TF', N'FS', N'FT'))" + System.Environment.NewLine
                + "drop function [dbo].[" + functionName + "]";

            // Same layout as DBView: drop batch, GO, definition batch, GO, each GO alone between
            // NewLines so the script runners split on it.
            sql = DropSql + System.Environment.NewLine
                + System.Environment.NewLine
                + "GO" + System.Environment.NewLine
                + System.Environment.NewLine
                + CreateSql + System.Environment.NewLine
                + System.Environment.NewLine
                + "GO" + System.Environment.NewLine
                + System.Environment.NewLine;

            IsExport = true;

            return sql;
        }

        /// <summary>
        /// 取函数脚本
        /// </summary>
        /// <param name="functionName">函数名</param>
        /// <returns>函数的Create部分</returns>
        private string GetSql(string functionName)
        {
            string sql = "";
            // The type list FN, IF, TF, FS, FT covers scalar, inline table-valued and
            // multi-statement table-valued functions plus CLR scalar and table-valued functions;
            // the same list guards the drop statement.
            string strCmd = "select text from sysobjects O join syscomments C on O.id=c.id where type in (N'FN', N'IF', N'TF', N'FS', N'FT') and name='" + functionName.Replace("'", "''") + "' order by c.colid";
            DataTable dt = DBAccess.GetTable(ConInfo.Con, strCmd);
            if (dt == null || dt.Rows.Count == 0)
                return sql;
            foreach (DataRow dr in dt.Rows)
            {
                // Same newline normalisation and colid-ordered concatenation as DBView.GetSql.
                sql += dr[0].ToString().Replace("\r", " ").Replace("\n", System.Environment.NewLine);
            }
            return sql;
        }
    }

    /// <summary>
    /// 生成Sql存储过程脚本
    /// </summary>
    public class DBProcedure
    {
        public SqlConInfo ConInfo = new SqlConInfo();

        public DBProcedure()
        { }
        /// <summary>
        /// 生成存储过程脚本
        /// </summary>
        /// <param name="procedureName"></param>
        /// <returns></returns>
        public string ExportSql(string procedureName)
        {
            // Forwards to the full overload and keeps only the script text.
            string createSql = "";
            string dropSql = "";
            string createSql1 = "";
            bool IsExport = false;
            createSql = ExportSql(procedureName, out IsExport, out dropSql, out createSql1);
            return createSql;
        }
        /// <summary>
        /// 生成存储过程脚本
        /// </summary>
        /// <param name="procedureName">存储过程名</param>
        /// <param name="IsExport">是否生成语句</param>
        /// <param name="DropSql">脚本的Drop部分</param>
        /// <param name="CreateSql">脚本的Create部分</param>
        /// <returns>生成的脚本</returns>
        public string ExportSql(string procedureName, out bool IsExport, out string DropSql, out string CreateSql)
        {
            string sql = "";
            IsExport = false;
            DropSql = "";
            CreateSql = "";
            CreateSql = GetSql(procedureName);
            // An empty definition means no procedure of that name; the empty script and false flag
            // are returned.
            if (CreateSql == "")
                return sql;
            DropSql = "if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + procedureName + "]') and OBJECTPROPERTY(id, N'IsProcedure') = 1)" + System.Environment.NewLine
                + "drop procedure [dbo].[" + procedureName + "]";
            // Drop batch and CREATE PROCEDURE batch separated by lone GO lines; CREATE PROCEDURE
            // must also start its own batch.
            sql = DropSql + System.Environment.NewLine
                + System.Environment.NewLine
                + "GO" + System.Environment.NewLine
                + System.Environment.NewLine
                + CreateSql + System.Environment.NewLine
                + System.Environment.NewLine
                + "GO" + System.Environment.NewLine
                + System.Environment.NewLine;
            IsExport = true;
            return sql;

        }

        /// <summary>
        /// 取存储过程脚本
        /// </summary>
        /// <param name="procedureName">存储过程名</param>
        /// <returns>存储过程的Create部分</returns>
        private string GetSql(string procedureName)
        {
            string sql = "";
            // xtype 'P' limits the match to stored procedures; the name's quotes are doubled as in
            // the other generators.
            string strCmd = "select text from sysobjects O join syscomments C on O.id=c.id where xtype='P' and name='" + procedureName.Replace("'", "''") + "' order by c.colid";
            DataTable dt = DBAccess.GetTable(ConInfo.Con, strCmd);
            if (dt == null || dt.Rows.Count == 0)
                return sql;
            foreach (DataRow dr in dt.Rows)
            {
                // Pieces are joined in colid order with carriage returns replaced by spaces and
                // line feeds by Environment.NewLine.
                sql += dr[0].ToString().Replace("\r", " ").Replace("\n", System.Environment.NewLine); ;
            }
            return sql;
        }
    }

    /// <summary>
    /// 生成Sql触发器脚本
    /// </summary>
    public class DBTrigger
    {
        public SqlConInfo ConInfo = new SqlConInfo();

        public DBTrigger()
        { }

        /// <summary>
        /// Returns only the combined script; empty when no trigger of that name exists.
        /// </summary>
        public string ExportSql(string TriggerName)
        {
            string createSql = "";
            string dropSql = "";
            string createSql1 = "";
            bool IsExport = false;
            createSql = ExportSql(TriggerName, out IsExport, out dropSql, out createSql1);
            return createSql;
        }
        /// <summary>
        /// 生成触发器脚本
        /// </summary>
        /// <param name="TriggerName">触发器名</param>
        /// <param name="IsExport">是否生成语句</param>
        /// <param name="DropSql">脚本的Drop部分</param>
        /// <param name="CreateSql">脚本的Create部分</param>
        /// <returns>生成的脚本</returns>
        public string ExportSql(string TriggerName, out bool IsExport, out string DropSql, out string CreateSql)
        {
            string sql = "";
            IsExport = false;
            DropSql = "";
            CreateSql = "";
            CreateSql = GetSql(TriggerName);
            // Without a definition, nothing is generated and IsExport stays false.
            if (CreateSql == "")
                return sql;
            DropSql = "if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + TriggerName + "]') and OBJECTPROPERTY(id, N'IsTrigger') = 1)" 
                + System.Environment.NewLine + "drop TRIGGER [dbo].[" + TriggerName + "]";
            
                // Same drop, GO, create, GO layout as the other generators.
                sql = DropSql + System.Environment.NewLine
                + System.Environment.NewLine
                + "GO" + System.Environment.NewLine
                + System.Environment.NewLine
                + CreateSql + System.Environment.NewLine
                + System.Environment.NewLine
                + "GO" + System.Environment.NewLine
                + System.Environment.NewLine;

            IsExport = true;

            return sql;
        }

        /// <summary>
        /// 取触发器脚本
        /// </summary>
        /// <param name="TriggerName">触发器名</param>
        /// <returns>触发器的Create部分</returns>
        private string GetSql(string TriggerName)
        {
            string sql = "";
            // xtype 'TR' limits the match to triggers; ordering by colid rebuilds a definition
            // split over several syscomments rows.
            string strCmd = "select text from sysobjects O join syscomments C on O.id=c.id where xtype='TR' and name='" + TriggerName.Replace("'", "''") + "' order by c.colid";
            DataTable dt = DBAccess.GetTable(ConInfo.Con, strCmd);
            if (dt == null || dt.Rows.Count == 0)
                return sql;
            foreach (DataRow dr in dt.Rows)
            {
                sql += dr[0].ToString().Replace("\r", " ").Replace("\n", System.Environment.NewLine);
            }
            return sql;
        }
    }



}
