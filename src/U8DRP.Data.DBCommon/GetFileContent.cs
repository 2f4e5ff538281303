/*
 * Reads a whole text file into one string for the script runner.
 */
using System.Text;

using System.IO;

namespace U8DRP.Data.DBCommon
{
    public class GetFileContent
    {
        private string FileName = null;

        public GetFileContent(string filename)
        {
            FileName = filename;
        }

        public string GetContent()
        {
            string result = null;
            FileStream fs = null;
            StreamReader reader = null;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Encoding.Default is the system code page on .NET Framework; a byte order mark,
                // if present, still takes precedence because this StreamReader constructor detects
                // one.
                reader = new StreamReader(fs, System.Text.Encoding.Default);
                reader.BaseStream.Seek(0, SeekOrigin.Begin);
                result = reader.ReadToEnd();

                return result;
            }
            catch
            {
                throw;
            }
            finally
            {
                // The reader is closed before the underlying stream, on success and on error.
                if (reader != null)
                    reader.Close();
                if (fs != null)
                    fs.Close();
            }

        }

    }
}
