/*
 * Runs a SQL script, from a file or a string, batch by batch against one connection, treating any
 * text returned in the first column as an error. Con is created lazily from Sci on first use
 * unless assigned, so Sci or Con must be set before running. ExecScript reads the file through
 * GetFileContent and passes the text to ExecScriptContent, which splits on GO lines, trims stray
 * GO markers and runs each batch through DBAccess.GetTable.
 */
using System;
using System.Data.SqlClient;

using U8DRP.Data.DBCommon.CreateSql;

namespace U8DRP.Data.DBCommon
{
    /// <summary>
    /// 执行sql脚本
    /// </summary>
    public class DBSqlScript
    {
        /// <summary>
        /// Sql连接
        /// </summary>
        private SqlConnection con = null;
        /// <summary>
        /// Sql连接
        /// </summary>
        public U8DRP.Data.Base.SqlConnectionItem Sci=null;
        /// <summary>
        /// 构造函数
        /// </summary>
        public DBSqlScript()
            : base()
        { }

        /// <summary>
        /// Sql连接
        /// </summary>
        public System.Data.SqlClient.SqlConnection Con
        {
            set { con = value; }
            get
            {
                // Built once and cached; later changes to Sci have no effect unless Con is set
                // back to null.
                if (con == null)
                {
                    con = DBAccess.GetConnection(Sci);
                }
                return con;
            }

        }


        /// <summary>
        /// 执行Sql脚本:
        /// 用Con指定数据库连接
        /// </summary>
        /// <param name="fullFileName">sql脚本的全路径名</param>
        public void ExecScript(String fullFileName)
        {
            String content = null;
            //读取脚本内容
            GetFileContent fileContent = new GetFileContent(fullFileName);
            content = fileContent.GetContent();
            //执行

            ExecScriptContent(content);
        }
        /// <summary>
        /// 执行脚本内容：
        /// 用Con指定数据库连接
        /// </summary>
        /// <param name="scriptContent">脚本内容</param>
        public void ExecScriptContent(string scriptContent)
        {
            String[] scripts = null;
            // Pattern NewLine + go + NewLine with IgnoreCase, so GO, Go or go alone on a line all
            // separate batches.
            String split = System.Environment.NewLine + "go" + System.Environment.NewLine;
            char[] splitMap = split.ToCharArray(0, 2);
            scripts = System.Text.RegularExpressions.Regex.Split(scriptContent, split, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            string content;
            System.Data.DataTable dt;
            string errmsg;



            foreach (String itemscript in scripts)
            {
                if (itemscript == null)
                {
                    continue;
                }
                content = itemscript;

                if (content.Trim() == "")
                    continue;
                // The split needs a NewLine on both sides, so a GO on the first or last line
                // survives it; these checks strip a leading or trailing "go" or "go ". Example:
                // "GO\r\nSELECT 1" becomes "\r\nSELECT 1".
                if (content.ToLower().StartsWith("go" + System.Environment.NewLine))
                    content = content.Substring(2);
                if (content.ToLower().StartsWith("go " + System.Environment.NewLine))
                    content = content.Substring(3);
                if (content.ToLower().EndsWith(System.Environment.NewLine + "go"))
                    content = content.Substring(0, content.Length - 2);
                if (content.ToLower().EndsWith(System.Environment.NewLine + "go "))
                    content = content.Substring(0, content.Length - 3);
                if (content.Trim() == "")
                    continue;
                // GetTable fills only the first result set; a batch that returns nothing gives an
                // empty table and no error.
                dt = DBAccess.GetTable(Con,content);
                errmsg = "";
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        if (dr[0].ToString().Trim() != "")
                        {
                            // Non-blank first-column values from all rows are joined with no
                            // separator; rows "a", "" and "b" give "ab".
                            errmsg += dr[0].ToString().Trim();
                        }
                    }
                }
                if (errmsg != "")
                {
                    // A batch reports failure by selecting a message; execution stops here, and
                    // earlier batches stay applied since no transaction wraps them.
                    throw new ApplicationException(errmsg);
                }
                continue;
            }
        }

    }

}
