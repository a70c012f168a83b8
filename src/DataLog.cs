/*
 * Records each logged line in a list, as the latest line, and in a file opened at construction;
 * text reaches the file reliably only once Dispose closes the writer.
 */
using System.Collections.Generic;
using System.IO;

namespace Minecraft_Cacher
{
    public class DataLog
    {
        public string FilePath;
        StreamWriter LogWriter;

        public List<string> LogList;

        public string LogLine
        {
            get;
            set;
        }

        public DataLog(string FilePath)
        {
            LogList = new List<string>();
            // An existing file at this path is overwritten, not appended to.
            LogWriter = new StreamWriter(FilePath);
        }

        public void Log(string Line)
        {
            LogList.Add(Line);
            LogLine = Line;
            LogWriter.WriteLine(Line);
        }

        public void Dispose()
        {
            LogWriter.Close();
        }
    }
}
