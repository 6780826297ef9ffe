/*
 * Writes an end-of-print report for one job, either as an A4 PDF rendered from HTML or as an XML
 * document, from a PrintStatus and a MachineStatus. Both writers name their output through the
 * base class's GetUniqueFileName. Both take the end time from the clock at the moment of writing,
 * not from the status. Both discard every exception, so a failed write leaves no file and gives
 * the caller no signal.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml;

using TheArtOfDev.HtmlRenderer.PdfSharp;


namespace TELROTIA.Validation.Servicies
{
    public abstract class IPrintReport
    {
        public abstract void PrintReport(String path, PrintStatus ps, MachineStatus ms);

        /// <summary>
        /// Prefixes baseName with the local time as year, month, day, hour, minute and second, each
        /// without zero padding, then adds an underscore, the base name and ext. For example, hour
        /// 9, minute 5, second 30 contribute "9530", while hour 19, minute 45, second 30 contribute
        /// "194530".
        /// </summary>
        public string GetUniqueFileName(string path, string baseName, string ext)
        {
            DateTime now = DateTime.Now;

            string strYear = now.Year.ToString();
            string strMonth = now.Month.ToString();
            string strDay = now.Day.ToString();
            string strHour = now.Hour.ToString();
            string strMinute = now.Minute.ToString();
            string strSecond = now.Second.ToString();

            String fileName = String.Format("{0}{1}{2}{3}{4}{5}_{6}{7}",
                strYear, strMonth, strDay, strHour, strMinute, strSecond, baseName, ext);

            return Path.Combine(path, fileName);
        }
    }

    public class PdfReport : IPrintReport
    {
        public override void PrintReport(string path, PrintStatus s, MachineStatus ms)
        {
            // Any failure here is swallowed, including a null status, a missing folder or a
            // rendering error.
            try
            {
                // Text fields are HTML-encoded; numbers are not. A null CustomStrategy or
                // TotalLayers prints as empty, and a set flag prints "True" or "False". A null
                // UsedMaterial prints as 0 in fixed-point form, such as "0.00". A null ElapsedTime
                // prints 0. The end time is unpadded, so minute 5 shows as ":5".
                string htmlText =
                    "<body>\n" +
                    String.Format("<h1>{0}</h1>\n", WebUtility.HtmlEncode(ms.MachineModel)) +
                    String.Format("<h2>{0}</h2>\n", WebUtility.HtmlEncode(ms.MachineSerialNumber)) +

                    String.Format("<h2>File: {0}</h2>\n", WebUtility.HtmlEncode(s.FileName)) +
                    String.Format("<h2>Material: {0}</h2>\n", WebUtility.HtmlEncode(s.Material)) +
                    String.Format("<p>Custom strategy: {0}</p>\n", s.CustomStrategy) +
                    String.Format("<p>Total layers: {0}</p>\n", s.TotalLayers) +
                    String.Format("<p>Used material: {0}</p>\n", s.UsedMaterial.GetValueOrDefault().ToString("F")) +
                    String.Format("<p>Print end time: {0}/{1}/{2} {3}:{4}</p>\n",
                        DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute) +
                    String.Format("<p>Total time in seconds: {0}</p>\n", s.ElapsedTime.HasValue ? s.ElapsedTime.Value : 0);

                // Keeps the printed file's own extension, so "jobs\part.stl" yields a report named
                // like "<stamp>_part.stl.pdf"; an empty FileName gives "<stamp>_.pdf".
                string basename = Path.GetFileName(s.FileName);
                string saveFile = GetUniqueFileName(path, basename, ".pdf");

                var pdf = PdfGenerator.GeneratePdf(htmlText, PdfSharp.PageSize.A4);
                pdf.Save(saveFile);
            }
            catch (Exception)
            {
            }
        }
    }

    public class XmlReport : IPrintReport
    {
        /// <summary>
        /// Builds a single print root with one child element per field, in the fixed order below,
        /// then saves it next to the PDF naming scheme but with .xml appended.
        /// </summary>
        public override void PrintReport(string path, PrintStatus s, MachineStatus ms)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlNode root = doc.CreateElement("print");
                doc.AppendChild(root);

                // Fecha y hora de finalización en formato AÑO/MES/DIA HORAS:MINUTOS
                XmlNode timeNode = doc.CreateElement("end_print_time");
                // Same unpadded layout as the PDF report, read from the clock now rather than from
                // the status.
                timeNode.InnerText = string.Format("{0}/{1}/{2} {3}:{4}",
                        DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute);
                root.AppendChild(timeNode);

                // Modelo de máquina = serie
                XmlNode modelNode = doc.CreateElement("machine_model");
                modelNode.InnerText = ms.MachineModel;
                root.AppendChild(modelNode);

                XmlNode snNode = doc.CreateElement("serial_number");
                snNode.InnerText = ms.MachineSerialNumber;
                root.AppendChild(snNode);

                // Ruta y fichero impreso
                XmlNode fileNode = doc.CreateElement("filename");
                fileNode.InnerText = s.FileName;
                root.AppendChild(fileNode);

                // Material utilizado en la impresión
                XmlNode matNode = doc.CreateElement("material");
                matNode.InnerText = s.Material;
                root.AppendChild(matNode);

                // Si la estrategia es custom o no.
                XmlNode customNode = doc.CreateElement("custom_strategy");
                // A null flag is written as "false", and the text is lowercase, unlike the PDF
                // report.
                customNode.InnerText = s.CustomStrategy.GetValueOrDefault() == true ? "true" : "false";
                root.AppendChild(customNode);

                // Número total de capas del objeto
                XmlNode layersNode = doc.CreateElement("total_layers");
                // A null TotalLayers gives an empty element, since an empty nullable converts to
                // an empty string.
                layersNode.InnerText = s.TotalLayers.ToString();
                root.AppendChild(layersNode);

                // Peso estimado de polvo utilizado en la impresión en gramos
                XmlNode usedNode = doc.CreateElement("used_material");
                // Null becomes 0; "F" follows the current culture, so the decimal separator may be
                // a comma.
                usedNode.InnerText = s.UsedMaterial.GetValueOrDefault().ToString("F");
                root.AppendChild(usedNode);

                // Tiempo total que le ha llevado realizar la producción en segundos.
                XmlNode timeTotalNode = doc.CreateElement("print_time");
                // Whole seconds as an integer; null is written as "0".
                timeTotalNode.InnerText = s.ElapsedTime.HasValue? s.ElapsedTime.Value.ToString() : "0";
                root.AppendChild(timeTotalNode);


                string basename = Path.GetFileName(s.FileName);
                string saveFile = GetUniqueFileName(path, basename, ".xml");

                doc.Save(saveFile);
            }
            catch (Exception)
            {
            }
        }
    }
}
