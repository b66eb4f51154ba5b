/*
 * Draws a centred "page/total" footer on each PDF page, where the total is unknown until the
 * document closes. Every page end writes the current number and places one shared template after
 * it. On close, that template is filled once with the last recorded page count, so all pages show
 * the same total. OnOpenDocument must run before OnEndPage, because it creates the template.
 */
using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace lorrotro
{
    public class PrescriptionPdfPageEvent : PdfPageEventHelper
    {
        private BaseFont _bf;
        private PdfTemplate _totalPageTemplate;
        private int _totalPages;

        private const float PageNumberFontSize = 9f;

        public PrescriptionPdfPageEvent()
        {
            string fontPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Nordebex\\ARIALUNI.TTF");

            try
            {
                // Uses Identity-H encoding here; if loading fails, Helvetica with CP1250 is used
                // instead, not embedded either way.
                _bf = BaseFont.CreateFont(fontPath, BaseFont.IDENTITY_H, BaseFont.NOT_EMBEDDED);
            }
            catch
            {
                // Fallback ha a font file hiányzik.
                _bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1250, BaseFont.NOT_EMBEDDED);
            }
        }

        public override void OnOpenDocument(PdfWriter writer, Document document)
        {
            // Rendelkezünk helyet a végső oldalszám-összeghez.
            _totalPageTemplate = writer.DirectContent.CreateTemplate(50, 14);
        }

        public override void OnEndPage(PdfWriter writer, Document document)
        {
            // Overwritten on every page, so at close it holds the last page's number.
            _totalPages = writer.PageNumber;

            PdfContentByte cb = writer.DirectContent;

            string pageNumberText = writer.PageNumber + "/";

            cb.BeginText();
            cb.SetFontAndSize(_bf, PageNumberFontSize);

            float textWidth = _bf.GetWidthPoint(pageNumberText, PageNumberFontSize);
            // Reserves width for a two-digit total so the footer stays centred before the real
            // total is known.
            float totalTextWidth = _bf.GetWidthPoint("99 oldal", PageNumberFontSize);

            // Centres "n/" plus the reserved width, e.g. page width 595, widths 10 and 35 give x =
            // 275.
            float x = (document.PageSize.Width - textWidth - totalTextWidth) / 2;
            float y = 25;

            cb.SetTextMatrix(x, y);
            cb.ShowText(pageNumberText);
            cb.EndText();

            // "x" helyének templatingja (kitoltve OnCloseDocument-nel).
            cb.AddTemplate(_totalPageTemplate, x + textWidth, y);
        }

        public override void OnCloseDocument(PdfWriter writer, Document document)
        {
            // Feltöltjük a végső total page számot.
            _totalPageTemplate.BeginText();
            _totalPageTemplate.SetFontAndSize(_bf, PageNumberFontSize);
            _totalPageTemplate.ShowText(_totalPages.ToString() + " oldal");
            _totalPageTemplate.EndText();
        }
    }
}
