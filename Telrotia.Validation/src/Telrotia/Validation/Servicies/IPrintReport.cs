/*
 * Abstract base for report writers: subclasses implement PrintReport, and GetUniqueFileName builds
 * a timestamped path inside a given folder.
 */
using System;
using System.IO;
using TELROTIA.Validation.Servicies;

namespace Telrotia.Validation.Servicies
{
    public abstract class IPrintReport
    {
        public abstract void PrintReport(string path, PrintStatus ps, MachineStatus ms);


        public string GetUniqueFileName(string path, string baseName, string ext)
        {
            var dt = DateTime.Now;
            // ext is appended directly, so it must include its dot, and Hour runs 0-23, giving for
            // example "...-09-05-07-run.txt".
            var fn = $"{dt.Year}-{dt.Month:00}-{dt.Day:00}-{dt.Hour:00}-{dt.Minute:00}-{dt.Second:00}-{baseName}{ext}";

            return Path.Combine(path, fn);
        }
    }
}
