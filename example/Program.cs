using System;
using System.Data;
using DbCommon;

namespace Example
{
    /// <summary>
    /// Runs the query given on the command line through clsDbCommon and prints its rows.
    /// The first time, clsDbCommon opens the connection dialog to make DbConnection.config.
    /// </summary>
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe \"select ...\"");
                return 2;
            }
            DataSet ds = new clsDbCommon().GetCachedDataset(args[0]);
            if (ds == null)
            {
                Console.Error.WriteLine("查询失败!");
                return 1;
            }
            foreach (DataTable table in ds.Tables)
            {
                foreach (DataColumn column in table.Columns)
                    Console.Write(column.ColumnName + "\t");
                Console.WriteLine();
                foreach (DataRow row in table.Rows)
                    Console.WriteLine(string.Join("\t", row.ItemArray));
            }
            return 0;
        }
    }
}
