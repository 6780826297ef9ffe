/*
 * Appends timestamped debug lines to logs/dbgLog.txt next to the executing assembly, but only when
 * that file already exists, so creating the file turns logging on. A lazily created single
 * instance keeps a running line count. On its first write it either empties a file over 2 MiB or
 * counts its lines, and later it just increments. Past 16384 lines the file is replaced by its
 * last 8192 lines through a temp file. All exceptions are caught and dropped.
 */
namespace Telrotia.Validation {
    using System;
    using System.IO;

    public class Logger : ILogger{
        private static Logger _instance;
        private int linecount = -1;
        public static Logger TheLogger {
            get {
                if(_instance == null) {
                    _instance = new Logger();
                }
                return _instance;
            }
        }
        private Logger() {
        }



        public void LogWriteLine(string message) {
            try {
                String cbase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                System.UriBuilder uri = new System.UriBuilder(cbase);
                // CodeBase is a URI, so its path is unescaped before the directory is taken from
                // it.
                string path2 = System.Uri.UnescapeDataString(uri.Path);
                string path = System.IO.Path.GetDirectoryName(path2) + "/logs/dbgLog.txt";
                if(File.Exists(path) == false) {
                    return;
                }
                using(var writer = File.AppendText(path)) {
                    writer.WriteLine(DateTime.Now.ToString("ss.fff") + " : " + message);
                }

                // A count of -1 means the file has not been measured yet in this process; the
                // measuring happens after the append, so the new line is included.
                if(linecount == -1) {
                    FileInfo fileinfo = new FileInfo(path);
                    if(fileinfo.Length > (2 * 1024 * 1024)) {
                        System.IO.File.WriteAllText(path, string.Empty);
                        linecount = 0;
                    } else { 
                        linecount = File.ReadAllLines(path).Length;
                    }
                } else { 
                    ++linecount;
                }
                if(linecount > (8 * 1024 * 2)) {
                    string tmpfilename = Path.GetTempFileName();
                    string[] tmpline = File.ReadAllLines(path);
                    // Keeps the newest 8192 lines by starting at Length - 8192, then swaps the
                    // trimmed copy in through delete and move.
                    tmpline = ValidationCache.SubArray<string>(tmpline, tmpline.Length - 8 * 1024, 8 * 1024);
                    File.WriteAllLines(tmpfilename, tmpline);
                    File.Delete(path);
                    File.Move(tmpfilename, path);
                    linecount = 8 * 1024;
                }
            } catch {
            }
        }
    }

}
