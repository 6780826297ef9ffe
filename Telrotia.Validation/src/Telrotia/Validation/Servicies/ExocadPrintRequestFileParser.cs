/*
 * Reads an XML request file and turns each Procedure element under /Request/Items/Procedures into
 * its own ExocadPrintFileStatus, collecting them in document order. Parse loads the whole file,
 * walks this fixed element path and copies the FileName and Material text into each status,
 * ignoring all other elements.
 */
using System.Collections.Generic;
using System.Xml;
using TELROTIA.Validation.Servicies;

namespace Telrotia.Validation.Servicies
{
    public class ExocadPrintRequestFileParser : PrintRequestFileParser
    {
        public ExocadPrintRequestFileParser()
            : base()
        {
        }

        public override List<PrintFileStatus> Parse(string filePath)
        {
            PrintFileStatus fs;
            List<PrintFileStatus> retval = new List<PrintFileStatus>();
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(filePath);
            // This matches only Items directly under a root Request, so a well-formed file without
            // them yields an empty list rather than an error.
            XmlNodeList items = xDoc.SelectNodes("/Request/Items");
            foreach (XmlNode item in items)
            {
                foreach (XmlNode child in item.ChildNodes)
                {
                    if (child.Name == "Procedures")
                    {
                        foreach (XmlNode procedure in child.ChildNodes)
                        {
                            if (procedure.Name == "Procedure")
                            {
                                // Each Procedure gets a new status, so a Procedure without
                                // FileName or Material leaves that property as the parameterless
                                // constructor set it.
                                fs = new ExocadPrintFileStatus();
                                foreach (XmlNode procedureItem in procedure.ChildNodes)
                                {
                                    if (procedureItem.Name == "FileName")
                                        fs.FilePath = procedureItem.InnerText;
                                    else if (procedureItem.Name == "Material")
                                        fs.Material = procedureItem.InnerText;
                                }
                                retval.Add(fs);
                            }

                        }
                    }

                }

            }
            return retval;
        }
    }
}
