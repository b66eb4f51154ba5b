using iTextSharp.text;
using iTextSharp.text.pdf;

namespace lorrotro
{
    /// <summary>
    /// Cell and unit helpers of the invoice PDF.
    /// </summary>
    public static class PdfEncryptor
    {
        /// <summary>
        /// A table cell with the text in the font; border is a Rectangle border mask, hAlign an
        /// Element.ALIGN_LEFT/CENTER/RIGHT value and vAlign 0 top, 1 middle, 2 bottom. A height of 0
        /// leaves the cell as tall as its text.
        /// </summary>
        public static PdfPCell pc(Font font, float height, int border, int hAlign, int vAlign, float paddingTop, float paddingBottom, float paddingLeft, float paddingRight, string text)
        {
            PdfPCell cell = new PdfPCell(new Phrase(text, font));
            if (height > 0) cell.FixedHeight = height;
            cell.Border = border;
            cell.HorizontalAlignment = hAlign;
            cell.VerticalAlignment = Element.ALIGN_TOP + vAlign;
            cell.PaddingTop = paddingTop;
            cell.PaddingBottom = paddingBottom;
            cell.PaddingLeft = paddingLeft;
            cell.PaddingRight = paddingRight;
            return cell;
        }

        public static float mmToP(float mm)
        {
            return mm / 25.4f * 72f;
        }
    }
}
