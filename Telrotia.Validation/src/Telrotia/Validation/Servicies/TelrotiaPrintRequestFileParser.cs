/*
 * Reads an XML request file into a single TelrotiaPrintFileStatus, filling FilePath, Material and
 * DeleteOnEnd from the Name attributes of the Scheme, Material and Removal elements under
 * /Request/Items.
 */
using System.Collections.Generic;
using System.Xml;
using TELROTIA.Validation.Servicies;

namespace Telrotia.Validation.Servicies
{
    public class TelrotiaPrintRequestFileParser : PrintRequestFileParser
    {
        public TelrotiaPrintRequestFileParser()
            : base()
        {
        }

        public override List<PrintFileStatus> Parse(string filePath)
        {
            // One status is shared across all Items elements, so a later element of the same kind
            // overwrites an earlier one, and the list holds one entry even when nothing matched.
            PrintFileStatus fs = new TelrotiaPrintFileStatus();
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(filePath);
            XmlNodeList items = xDoc.SelectNodes("/Request/Items");
            foreach (XmlNode item in items)
            {
                foreach (XmlNode child in item.ChildNodes)
                {
                    if (child.Name == "Scheme")
                    {
                        fs.FilePath = child.Attributes["Name"]?.InnerText;
                    }
                    else if (child.Name == "Material")
                    {
                        fs.Material = child.Attributes["Name"]?.InnerText;

                    }
                    else if (child.Name == "Removal")
                    {
                        // bool.Parse accepts only "true" or "false" in any case and throws on
                        // other text or on a missing attribute.
                        fs.DeleteOnEnd = bool.Parse(child.Attributes["Name"]?.InnerText);
                    }
                }

            }
            return new List<PrintFileStatus> { fs };
        }
    }
}
