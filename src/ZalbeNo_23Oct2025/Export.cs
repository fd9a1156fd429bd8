using System;
using System.IO;
using System.Web;

namespace prjZalbeNo
{
    public class Export
    {
        public void WriteToLog(String location, String message)
        {
            String folder = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data");
            // CreateDirectory does nothing when the folder already exists, so every call can make
            // sure of it.
            Directory.CreateDirectory(folder);
            // Locks on the type rather than the instance, because each caller creates its own
            // Export and all of them append to one file.
            lock (typeof(Export))
            {
                File.AppendAllText(Path.Combine(folder, "Log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + location + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Writes the report HTML to the given path; Excel opens an HTML table saved under its extension.
        /// </summary>
        public void AddExcelObject(String path, String content, String ext)
        {
            File.WriteAllText(path, content);
        }
    }
}
