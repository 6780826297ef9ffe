// Stand-in for HtmlRenderer.PdfSharp (TheArtOfDev.HtmlRenderer.PdfSharp), which no registry serves here:
// GeneratePdf lays out the text of the h1, h2 and p elements of the HTML in order, headings larger, in lines
// that fit between the margins (broken at spaces), on pages of the given size with PDFsharp, in DejaVu Sans
// read from the system's fonts folder.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace TheArtOfDev.HtmlRenderer.PdfSharp
{
    public static class PdfGenerator
    {
        private const double Margin = 40;

        public static PdfDocument GeneratePdf(string html, PageSize pageSize)
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new SystemFontResolver();

            PdfDocument document = new PdfDocument();
            XGraphics gfx = null;
            double y = 0;
            foreach (Match m in Regex.Matches(html, @"<(h1|h2|p)>(.*?)</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                string tag = m.Groups[1].Value.ToLowerInvariant();
                XFont font = new XFont("DejaVu Sans", tag == "h1" ? 20 : tag == "h2" ? 14 : 10, tag == "p" ? XFontStyleEx.Regular : XFontStyleEx.Bold);
                double lineHeight = font.GetHeight() * 1.4;
                string text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", ""));
                do
                {
                    if (gfx == null || y + lineHeight > gfx.PageSize.Height - Margin)
                    {
                        PdfPage page = document.AddPage();
                        page.Size = pageSize;
                        gfx = XGraphics.FromPdfPage(page);
                        y = Margin;
                    }
                    int end = text.Length;
                    while (end > 1 && gfx.MeasureString(text.Substring(0, end), font).Width > gfx.PageSize.Width - 2 * Margin)
                    {
                        int space = text.LastIndexOf(' ', end - 1);
                        end = space > 0 ? space : end - 1;
                    }
                    gfx.DrawString(text.Substring(0, end), font, XBrushes.Black, new XPoint(Margin, y + font.GetHeight()));
                    y += lineHeight;
                    text = text.Substring(end).TrimStart(' ');
                } while (text.Length > 0);
            }
            if (document.PageCount == 0)
                document.AddPage().Size = pageSize;
            return document;
        }

        private class SystemFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
            }

            public byte[] GetFont(string faceName)
            {
                string fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "fonts");
                return File.ReadAllBytes(Directory.GetFiles(fonts, faceName + ".ttf", SearchOption.AllDirectories)[0]);
            }
        }
    }
}
