using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace TELROTIA.Validation.Servicies
{
    public class IdAlreadyDefinedInQueueException : Exception
    {
        public IdAlreadyDefinedInQueueException(string message) : base(message)
        {

        }
    }

    public abstract class PrintRequestFileParser
    {

        public abstract List<PrintFileStatus> Parse(string filePath);

        /// <summary>
        /// Matches the extension case-insensitively, then looks up the creator under the spelling
        /// stored in acceptedExtensions, not the file's own. Returns null when no accepted
        /// extension matches, including files with no extension.
        /// </summary>
        public static PrintRequestFileParser CreateParser(string filePath)
        {
            string ext = Path.GetExtension(filePath);

            foreach (string x in PrintQueueManager.acceptedExtensions)
            {
                if (x.ToLower() == ext.ToLower())
                {
                    return PrintQueueManager.parserCreators[x].Invoke();
                }
            }

            return null;
        }
    }

    public class TelrotiaPrintRequestFileParser : PrintRequestFileParser
    {
        public override List<PrintFileStatus> Parse(string filePath)
        {
            PrintFileStatus status = new TelrotiaPrintFileStatus();

            XmlDocument doc = new XmlDocument();

            // Lettura file
            doc.Load(filePath);
            // The path matches only a PrintRequest root element, so the outer loop runs at most
            // once.
            XmlNodeList requestList = doc.SelectNodes("/PrintRequest");

            foreach (XmlNode req in requestList)
            {
                // Every child writes into the same status, so a repeated element overwrites the
                // earlier one.
                foreach (XmlNode child in req.ChildNodes)
                {
                    if (child.Name == "FilePath") { status.FilePath = child.Attributes["value"]?.InnerText; }
                    if (child.Name == "Material") { status.Material = child.Attributes["value"]?.InnerText;  }
                    // Boolean.Parse accepts only "true" or "false" in any case. It throws if the
                    // text is anything else or if the value attribute is missing.
                    if (child.Name == "DeleteOnEnd") { status.DeleteOnEnd = Boolean.Parse(child.Attributes["value"]?.InnerText); }
                }
            }

            return new List<PrintFileStatus>() { status };
        }
    }

    public class ExocadPrintRequestFileParser : PrintRequestFileParser
    {
        public override List<PrintFileStatus> Parse(string filePath)
        {
            List<PrintFileStatus> statuses = new List<PrintFileStatus>();

            XmlDocument doc = new XmlDocument();

            // Lettura file
            doc.Load(filePath);
            XmlNodeList requestList = doc.SelectNodes("/PrintRequest");
            foreach (XmlNode req in requestList)
            {
                foreach (XmlNode child in req.ChildNodes)
                {
                    if(child.Name == "Files")
                    {
                        foreach(XmlNode file in child.ChildNodes)
                        {
                            if(file.Name == "File")
                            {
                                PrintFileStatus status = new ExocadPrintFileStatus();
                                // Values come from element text here, not from a value attribute.
                                // Each File element gives its own status, and the list is empty
                                // when there are none.
                                foreach (XmlNode fileChild in file.ChildNodes)
                                {
                                    if (fileChild.Name == "Path") { status.FilePath = fileChild.InnerText; }
                                    if (fileChild.Name == "Material") { status.Material = fileChild.InnerText; }
                                }
                                statuses.Add(status);
                            }
                        }
                    }
                } 
            }

            return statuses;
        }
    }
}
