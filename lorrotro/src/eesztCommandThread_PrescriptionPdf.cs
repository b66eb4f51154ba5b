/*
 * Renders a prescription certificate ("Felírási igazolás") into an iTextSharp PDF from DataRow
 * values. addPrescriptionHeader first calls addPrescriptionPageTopHeader to add the title, an
 * optional group barcode and the date and log-number line. It then adds a provider/doctor table
 * and a patient table, drawing a horizontal rule after each one. addPrescriptionItem adds one
 * boxed entry per call, choosing its layout from the magiszt and KISZER values, and some layouts
 * query elozoTTT rows through getMyData. The small helpers map codes to labels, strip RTF and add
 * the signature block, and every method writes straight into the shared Document and its writer's
 * DirectContent, so the caller's call order is the order on the page.
 */
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using System.Data;
using System.Xml.XPath;
using Microsoft.Win32;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Zlib;
using Org.BouncyCastle.Tsp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using eeszt;

namespace lorrotro
{
    public static partial class eesztCommandThread
    {


        /// <summary>
        /// Adds the centred title, then the group barcode with its readable label when csoportId is
        /// present, then the issue date and log number, and closes with a rule. In this file it is
        /// only called at the start of addPrescriptionHeader.
        /// </summary>
        private static void addPrescriptionPageTopHeader(iTextSharp.text.Document doc, iTextSharp.text.pdf.PdfWriter writer,
            System.Data.DataRow row, string csoportId, string kiallitasDatuma,
            iTextSharp.text.Font f8n, iTextSharp.text.Font f8b, iTextSharp.text.Font f14b)
        {
            iTextSharp.text.Paragraph title = new iTextSharp.text.Paragraph("Felírási igazolás", f14b);
            title.Alignment = iTextSharp.text.Element.ALIGN_CENTER;
            title.SpacingAfter = 4f;
            doc.Add(title);

            // A null or empty csoportId skips both the barcode image and the "Receptcsoport
            // azonosító" line, so the date line then follows the title directly.
            if (!string.IsNullOrEmpty(csoportId))
            {
                iTextSharp.text.pdf.Barcode128 barcode = new iTextSharp.text.pdf.Barcode128();
                barcode.Code = csoportId;
                barcode.CodeType = 199;
                barcode.BarHeight = 23f;
                barcode.Size = 7f;
                barcode.X = 1.5f;
                barcode.AltText = "";
                // The same black colour is passed for both the bars and the text.
                iTextSharp.text.Image barcodeImg = barcode.CreateImageWithBarcode(
                    writer.DirectContent,
                    new iTextSharp.text.BaseColor(0, 0, 0),
                    new iTextSharp.text.BaseColor(0, 0, 0));
                barcodeImg.Alignment = iTextSharp.text.Image.ALIGN_CENTER;
                barcodeImg.SpacingAfter = 0f;
                doc.Add(barcodeImg);

                // The readable group id is added as its own paragraph, and the negative
                // SpacingBefore of -8 pulls it up so it sits tight under the barcode image.
                iTextSharp.text.Paragraph csoportLabel = new iTextSharp.text.Paragraph("Receptcsoport azonosító: " + csoportId, f8n);
                csoportLabel.Alignment = iTextSharp.text.Element.ALIGN_CENTER;
                csoportLabel.SpacingBefore = -8f;
                csoportLabel.SpacingAfter = 1f;
                doc.Add(csoportLabel);
            }

            iTextSharp.text.Paragraph dateNaplo = new iTextSharp.text.Paragraph();
            dateNaplo.Alignment = iTextSharp.text.Element.ALIGN_CENTER;
            dateNaplo.Add(new iTextSharp.text.Chunk("Kiállítási dátum: ", f8n));
            dateNaplo.Add(new iTextSharp.text.Chunk(kiallitasDatuma, f8b));
            dateNaplo.Add(new iTextSharp.text.Chunk("          Naplószám: ", f8n));
            // The log number is zero-padded to at least eight characters, for example 1234 becomes
            // "00001234". A value that is already longer is printed in full, without truncation.
            dateNaplo.Add(new iTextSharp.text.Chunk(row["naplo"].ToString().PadLeft(8, '0'), f8b));
            dateNaplo.SpacingAfter = 2f;
            doc.Add(dateNaplo);

            // The rule is drawn at the writer's current vertical position, which is where the date
            // paragraph just ended. It runs from 36pt to 36pt short of the page width, matching a
            // 36pt side margin.
            iTextSharp.text.pdf.PdfContentByte cbLine = writer.DirectContent;
            cbLine.SetLineWidth(0.5f);
            cbLine.MoveTo(36f, writer.GetVerticalPosition(false));
            cbLine.LineTo(doc.PageSize.Width - 36f, writer.GetVerticalPosition(false));
            cbLine.Stroke();
        }

        /// <summary>
        /// Builds the whole header block: the top header, a two-column provider and doctor table, a
        /// rule, a four-column patient table and a second rule. The row must contain every column
        /// read here without a try, or DataRow indexing throws.
        /// </summary>
        private static void addPrescriptionHeader(iTextSharp.text.Document doc, iTextSharp.text.pdf.PdfWriter writer,
    System.Data.DataRow row, string csoportId, string kiallitasDatuma, bool vanKozgyogyo,
    iTextSharp.text.pdf.BaseFont bf, iTextSharp.text.Font f8n, iTextSharp.text.Font f8b, iTextSharp.text.Font f10n, iTextSharp.text.Font f10b, iTextSharp.text.Font f12b, iTextSharp.text.Font f14b,
    iTextSharp.text.Font f6n)
        {
            addPrescriptionPageTopHeader(doc, writer, row, csoportId, kiallitasDatuma, f8n, f8b, f14b);
            // Összefoglaló fejléc
            iTextSharp.text.pdf.PdfContentByte cb = writer.DirectContent;
            // Two equal columns: the provider block on the left and the prescribing doctor on the
            // right, both borderless.
            iTextSharp.text.pdf.PdfPTable table = new iTextSharp.text.pdf.PdfPTable(2);
            table.WidthPercentage = 100f;
            table.SetWidths(new float[] { 50f, 50f });
            table.SpacingBefore = 5f;

            iTextSharp.text.pdf.PdfPCell providerCell = new iTextSharp.text.pdf.PdfPCell();
            providerCell.Border = iTextSharp.text.Rectangle.NO_BORDER;
            providerCell.AddElement(new iTextSharp.text.Paragraph(row["szolg_nev"].ToString(), f10b));
            providerCell.AddElement(new iTextSharp.text.Paragraph(row["r_neve"].ToString(), f8n));

            // Address is joined as "zip city, street number", for example "1234 Town, Main St 5".
            // Empty parts leave their separators in place.
            string cimStr = row["r_irsz"].ToString() + " " + row["r_varos"].ToString() + ", " + row["r_utca_hsz"].ToString();
            providerCell.AddElement(new iTextSharp.text.Paragraph(cimStr, f8n));
            providerCell.AddElement(new iTextSharp.text.Paragraph("Szolgáltató azonosító: " + row["euszolgaz"].ToString(), f6n));
            providerCell.AddElement(new iTextSharp.text.Paragraph("Szervezeti egység azonosító: " + row["r_azon"].ToString(), f6n));
            table.AddCell(providerCell);

            iTextSharp.text.pdf.PdfPCell doctorCell = new iTextSharp.text.pdf.PdfPCell();
            doctorCell.Border = iTextSharp.text.Rectangle.NO_BORDER;
            doctorCell.AddElement(new iTextSharp.text.Paragraph("Felíró orvos:", f8n));
            doctorCell.AddElement(new iTextSharp.text.Paragraph(row["orvos_neve"].ToString(), f10b));
            doctorCell.AddElement(new iTextSharp.text.Paragraph("Pecsétszám: " + row["pecset"].ToString(), f8n));
            table.AddCell(doctorCell);

            table.SpacingAfter = 5f;
            doc.Add(table);

            // Vonal
            cb.MoveTo(36f, writer.GetVerticalPosition(false));
            // This rule uses the same DirectContent as the top header and is stroked after the
            // table is added, so it lands at the position just below the table.
            cb.LineTo(doc.PageSize.Width - 36f, writer.GetVerticalPosition(false));
            cb.Stroke();

            // Beteg adatok
            iTextSharp.text.pdf.PdfPTable patientTable = new iTextSharp.text.pdf.PdfPTable(4);
            patientTable.WidthPercentage = 100f;
            // Relative widths 18/42/18/22 give two label/value pairs per row. Every addPatientCell
            // call below comes in groups of four so each row is complete, because PdfPTable does
            // not render a partly filled last row.
            patientTable.SetWidths(new float[] { 18f, 42f, 18f, 22f });
            patientTable.SpacingBefore = 5f;

            addPatientCell(patientTable, "Beteg neve:", f8n);
            addPatientCell(patientTable, row["betegnev"].ToString(), f8b);
            string azTip = row["AZ_TIP"].ToString();
            string azonositoTipusText = getAzonositoTipusText(azTip);
            // Only identifier types "1" and "2" print the TAJ column, and every other type,
            // including unknown ones, prints the EU column.
            string azonosito = (azTip == "1" || azTip == "2") ? row["TAJ"].ToString() : row["EU"].ToString();
            addPatientCell(patientTable, "Azonosító (" + azonositoTipusText + "):", f8n);
            addPatientCell(patientTable, azonosito, f8b);

            string lakhelyStr = row["irsz"].ToString() + " " + row["hely"].ToString() + ", " + row["utca"].ToString() + " " + row["hsz"].ToString();
            addPatientCell(patientTable, "Lakcím:", f8n);
            addPatientCell(patientTable, lakhelyStr, f8n);

            addPatientCell(patientTable, "Születési dátum:", f8n);
            // A DBNull or unparsable birth date makes Convert.ToDateTime throw. The catch still
            // adds an empty cell so the four-cell row stays complete.
            try
            {
                DateTime szulDatum = Convert.ToDateTime(row["szül"]);
                // The format gives a dotted date, for example 7 March 1980 prints as "1980.03.07".
                addPatientCell(patientTable, szulDatum.ToString("yyyy.MM.dd"), f8n);
            }
            catch
            {
                addPatientCell(patientTable, "", f8n);
            }

            addPatientCell(patientTable, "Anyja neve:", f8n);
            addPatientCell(patientTable, row["anyja"].ToString(), f8n);

            addPatientCell(patientTable, "Neme:", f8n);
            string nem = "";
            try
            {
                // True prints "Férfi" and false prints "Nő". Any value Convert.ToBoolean rejects
                // leaves the cell empty but still added.
                nem = Convert.ToBoolean(row["Neme"]) ? "Férfi" : "Nő";
            }
            catch { }
            addPatientCell(patientTable, nem, f8n);

            // The közgyógy row appears only when vanKozgyogyo is set and the Kgy column is
            // non-empty. The two blank cells fill the second label/value pair so the row has four
            // cells.
            if (vanKozgyogyo)
            {
                string kgySzam = row["Kgy"].ToString();
                if (!string.IsNullOrEmpty(kgySzam))
                {
                    addPatientCell(patientTable, "Közgyógy ig. száma:", f8n);
                    addPatientCell(patientTable, kgySzam, f8b);
                    addPatientCell(patientTable, "", f8n);
                    addPatientCell(patientTable, "", f8n);
                }
            }

            patientTable.SpacingAfter = 5f;
            doc.Add(patientTable);

            // Vonal
            cb.MoveTo(36f, writer.GetVerticalPosition(false));
            cb.LineTo(doc.PageSize.Width - 36f, writer.GetVerticalPosition(false));
            cb.Stroke();
        }

        /// <summary>
        /// Maps the AZ_TIP code string to the label shown beside the patient identifier. Codes not
        /// listed, including empty, fall back to "Egyéb". Which column supplies the number is
        /// decided separately in addPrescriptionHeader.
        /// </summary>
        private static string getAzonositoTipusText(string azTip)
        {
            switch (azTip)
            {
                case "0": return "Nincs TAJ";
                case "1": return "TAJ";
                case "2": return "Képzett TAJ (6 hó alatti)";
                case "3": return "Útlevél";
                case "4": return "Segítő Jobb eng.";
                case "5": return "Menedékes ig.";
                case "6": return "Ismeretlen elhunyt";
                case "7": return "Ismeretlen beteg";
                case "8": return "EU kártya";
                case "9": return "Személyazonosító (menekült)";
                case "21": return "Személyi ig.";
                default: return "Egyéb";
            }
        }

        /// <summary>
        /// Adds one borderless cell with 2pt top and bottom padding. Every patient-table cell goes
        /// through here so the rows share spacing.
        /// </summary>
        private static void addPatientCell(iTextSharp.text.pdf.PdfPTable table, string text, iTextSharp.text.Font font)
        {
            iTextSharp.text.pdf.PdfPCell cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(text, font));
            cell.Border = iTextSharp.text.Rectangle.NO_BORDER;
            cell.PaddingTop = 2f;
            cell.PaddingBottom = 2f;
            table.AddCell(cell);
        }

        /// <summary>
        /// Adds one prescription item as a single bordered cell in a one-column table, numbered
        /// with itemNumber. The body depends on magiszt and KISZER: magistral items, "gyse"
        /// products, "gyógyf." items and ordinary items each get their own lines. The lines that
        /// follow are shared by all kinds.
        /// </summary>
        private static void addPrescriptionItem(iTextSharp.text.Document doc, iTextSharp.text.pdf.PdfWriter writer,
    System.Data.DataRow row, int itemNumber,
    iTextSharp.text.pdf.BaseFont bf, iTextSharp.text.Font f8n, iTextSharp.text.Font f8b,
    iTextSharp.text.Font f10n, iTextSharp.text.Font f10b, myConn mc)
        {
            iTextSharp.text.pdf.PdfPTable boxTable = new iTextSharp.text.pdf.PdfPTable(1);
            boxTable.WidthPercentage = 100f;
            boxTable.SpacingBefore = 5f;
            boxTable.SpacingAfter = 5f;

            iTextSharp.text.pdf.PdfPCell boxCell = new iTextSharp.text.pdf.PdfPCell();
            boxCell.Border = iTextSharp.text.Rectangle.BOX;
            boxCell.Padding = 5f;

            // These columns are read without a try, so they must exist in the row. A DBNull value
            // becomes an empty string through ToString.
            string nev = row["NEV"].ToString();
            string kiSzer = row["KISZER"].ToString();
            string csomag = row["CSOMAG"].ToString();
            string menny = row["MENNY"].ToString();
            string adag = row["ADAG"].ToString();
            string bno = row["BNO"].ToString();
            string mire = row["MIRE"].ToString();
            string eeid = row["eeid"].ToString();
            string ind = row["IND"].ToString();
            bool nh = false;
            // Optional columns are read inside try blocks. A missing column or an unconvertible
            // value leaves the default: false, empty string or 0.
            try { nh = Convert.ToBoolean(row["NH"]); } catch { }
            string ervkezd = "";
            string ervveg = "";
            try { ervkezd = Convert.ToDateTime(row["ervkezd"]).ToString("yyyy.MM.dd"); } catch { }
            try { ervveg = Convert.ToDateTime(row["ervveg"]).ToString("yyyy.MM.dd"); } catch { }
            int magiszt = 0;
            try { magiszt = Convert.ToInt32(row["magiszt"]); } catch { }
            string prodType = "";
            try { prodType = row["productType"].ToString(); } catch { }

            string mireText = getMireText(mire);

            iTextSharp.text.Paragraph itemHeader = new iTextSharp.text.Paragraph();
            itemHeader.Add(new iTextSharp.text.Chunk(itemNumber.ToString() + ". ", f10b));
            // A magiszt of zero shows the product name, while any other value shows the generic
            // magistral heading.
            if (magiszt == 0)
            {
                itemHeader.Add(new iTextSharp.text.Chunk(nev, f10b));
                // The packaging text is appended after the name except for "gyse" and "gyógyf.",
                // whose branches below print their own details.
                if (!string.IsNullOrEmpty(kiSzer) && kiSzer != "gyse" && kiSzer != "gyógyf.")
                    itemHeader.Add(new iTextSharp.text.Chunk(" " + kiSzer, f10n));
            }
            else
            {
                itemHeader.Add(new iTextSharp.text.Chunk("Magisztrális készítmény", f10b));
            }
            boxCell.AddElement(itemHeader);

            // Magistral items print the stored recipe text when it is usable, and otherwise print
            // the component rows linked through IND.
            if (magiszt > 0)
            {
                string magisztText = "";
                try
                {
                    object o = row["magiszt_text"];
                    if (o != null && o != DBNull.Value)
                    {
                        // A byte array value is decoded with Encoding.Default, and any other value
                        // is taken through ToString.
                        byte[] ba = o as byte[];
                        if (ba != null)
                        {
                            magisztText = System.Text.Encoding.Default.GetString(ba);
                        }
                        else
                        {
                            magisztText = o.ToString();
                        }
                        // Text starting with "{\rtf" is treated as RTF and reduced to plain text.
                        // If parsing fails, stripRtf returns the raw RTF.
                        if (magisztText.StartsWith("{\\rtf"))
                        {
                            magisztText = stripRtf(magisztText);
                        }
                    }
                }
                catch { }
                // Text that starts with "System.Byte" is a type name from ToString, not recipe
                // text. It is treated like empty text and falls through to the component lookup.
                if (!string.IsNullOrEmpty(magisztText) && !magisztText.StartsWith("System.Byte"))
                {
                    // Splits on CRLF, CR or LF and drops blank lines. Each remaining line is
                    // trimmed and becomes its own 8pt paragraph.
                    string[] lines = magisztText.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        iTextSharp.text.Paragraph mp = new iTextSharp.text.Paragraph(line.Trim(), f8n);
                        boxCell.AddElement(mp);
                    }
                }
                else
                {
                    // Reads the elozoTTT rows whose kapcs equals this item's IND value. With no
                    // rows, neither the "Összetétel" heading nor any component line is added.
                    getMyData mdd = new getMyData("SELECT * FROM elozoTTT WHERE kapcs=" + ind, mc.mc);
                    if (mdd.dt.Rows.Count > 0)
                    {
                        itemHeader = new iTextSharp.text.Paragraph();
                        itemHeader.Add(new iTextSharp.text.Chunk("Összetétel:", f8n));
                        boxCell.AddElement(itemHeader);
                        foreach (System.Data.DataRow mr in mdd.dt.Rows)
                        {
                            string mnev = mr["OEP_NEV"].ToString();
                            string mmenny = mr["MENNY"].ToString();
                            string mstring = "";
                            // lstring is optional per component and is shown in parentheses after
                            // the name only when non-empty.
                            try { mstring = mr["lstring"].ToString(); } catch { }
                            itemHeader = new iTextSharp.text.Paragraph();
                            itemHeader.Add(new iTextSharp.text.Chunk("  • " + mnev, f8b));
                            if (!string.IsNullOrEmpty(mstring))
                                itemHeader.Add(new iTextSharp.text.Chunk(" (" + mstring + ")", f8n));
                            boxCell.AddElement(itemHeader);
                        }
                    }
                }
                // Magistral quantity prints as "CSOMAG x MENNY", for example "2 x 30".
                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.Add(new iTextSharp.text.Chunk("Mennyiség: ", f8n));
                itemHeader.Add(new iTextSharp.text.Chunk(csomag + " x " + menny, f8b));
                boxCell.AddElement(itemHeader);
            }
            else if (kiSzer == "gyse")
            {
                // For "gyse" items, each linked elozoTTT row prints as "MENNY x name" under
                // "Termékek".
                getMyData mdd = new getMyData("SELECT * FROM elozoTTT WHERE kapcs=" + ind, mc.mc);
                if (mdd.dt.Rows.Count > 0)
                {
                    itemHeader = new iTextSharp.text.Paragraph();
                    itemHeader.Add(new iTextSharp.text.Chunk("Termékek:", f8n));
                    boxCell.AddElement(itemHeader);
                    foreach (System.Data.DataRow mr in mdd.dt.Rows)
                    {
                        string mnev = mr["OEP_NEV"].ToString();
                        string mmenny = mr["MENNY"].ToString();
                        itemHeader = new iTextSharp.text.Paragraph();
                        itemHeader.Add(new iTextSharp.text.Chunk("  • " + mmenny + " x ", f8n));
                        itemHeader.Add(new iTextSharp.text.Chunk(mnev, f8b));
                        boxCell.AddElement(itemHeader);
                    }
                }

                string side = "";
                string bodyArea = "";
                string megjegy = "";
                string utasitas = "";
                string doctorOrderDispenser = "";
                string doctorOrderPatient = "";
                // Each optional field is read separately, so one missing column does not blank the
                // others. Only non-empty values produce a line.
                try { side = row["side"].ToString(); } catch { }
                try { bodyArea = row["bodyArea"].ToString(); } catch { }
                try { megjegy = row["MEGJEGY"].ToString(); } catch { }
                try { utasitas = row["utasitas"].ToString(); } catch { }
                try { doctorOrderDispenser = row["doctorOrderDispenser"].ToString(); } catch { }
                try { doctorOrderPatient = row["doctorOrderPatient"].ToString(); } catch { }

                if (!string.IsNullOrEmpty(side))
                {
                    itemHeader = new iTextSharp.text.Paragraph();
                    itemHeader.Add(new iTextSharp.text.Chunk("Oldaliság: ", f8n));
                    itemHeader.Add(new iTextSharp.text.Chunk(side, f8b));
                    boxCell.AddElement(itemHeader);
                }
                if (!string.IsNullOrEmpty(bodyArea))
                {
                    itemHeader = new iTextSharp.text.Paragraph();
                    itemHeader.Add(new iTextSharp.text.Chunk("Testtáj: ", f8n));
                    itemHeader.Add(new iTextSharp.text.Chunk(bodyArea, f8b));
                    boxCell.AddElement(itemHeader);
                }

                // The rental duration line is considered only when productType is the string "10"
                // and the duration is non-empty.
                if (prodType == "10")
                {
                    string rentalDuration = "";
                    try { rentalDuration = row["rentalDuration"].ToString(); } catch { }
                    if (!string.IsNullOrEmpty(rentalDuration))
                    {
                        itemHeader = new iTextSharp.text.Paragraph();
                        itemHeader.Add(new iTextSharp.text.Chunk("Kölcsönzés időtartama: ", f8n));
                        itemHeader.Add(new iTextSharp.text.Chunk(rentalDuration, f8b));
                        boxCell.AddElement(itemHeader);
                    }
                }

                if (!string.IsNullOrEmpty(doctorOrderDispenser))
                {
                    itemHeader = new iTextSharp.text.Paragraph();
                    itemHeader.Add(new iTextSharp.text.Chunk("Utasítás kiadónak: ", f8n));
                    itemHeader.Add(new iTextSharp.text.Chunk(doctorOrderDispenser, f8b));
                    boxCell.AddElement(itemHeader);
                }
                if (!string.IsNullOrEmpty(doctorOrderPatient))
                {
                    itemHeader = new iTextSharp.text.Paragraph();
                    itemHeader.Add(new iTextSharp.text.Chunk("Utasítás páciensnek: ", f8n));
                    itemHeader.Add(new iTextSharp.text.Chunk(doctorOrderPatient, f8b));
                    boxCell.AddElement(itemHeader);
                }
            }
            else if (kiSzer == "gyógyf.")
            {
                // For "gyógyf." items, the free-text note and instruction come first, then the
                // components, and the product name is printed last in 10pt bold.
                string megjegy = "";
                string utasitas = "";
                try { megjegy = row["MEGJEGY"].ToString(); } catch { }
                try { utasitas = row["utasitas"].ToString(); } catch { }
                if (!string.IsNullOrEmpty(megjegy))
                {
                    itemHeader = new iTextSharp.text.Paragraph();
                    itemHeader.Add(new iTextSharp.text.Chunk(megjegy, f8n));
                    boxCell.AddElement(itemHeader);
                }
                if (!string.IsNullOrEmpty(utasitas))
                {
                    itemHeader = new iTextSharp.text.Paragraph();
                    itemHeader.Add(new iTextSharp.text.Chunk("Utasítás: ", f8n));
                    itemHeader.Add(new iTextSharp.text.Chunk(utasitas, f8b));
                    boxCell.AddElement(itemHeader);
                }

                getMyData mdd = new getMyData("SELECT * FROM elozoTTT WHERE kapcs=" + ind, mc.mc);
                if (mdd.dt.Rows.Count > 0)
                {
                    itemHeader = new iTextSharp.text.Paragraph();
                    itemHeader.Add(new iTextSharp.text.Chunk("Összetevők:", f8n));
                    boxCell.AddElement(itemHeader);
                    foreach (System.Data.DataRow mr in mdd.dt.Rows)
                    {
                        string mnev = mr["OEP_NEV"].ToString();
                        string mmenny = mr["MENNY"].ToString();
                        string mt = mr["OEP_TTT"].ToString();
                        itemHeader = new iTextSharp.text.Paragraph();
                        itemHeader.Add(new iTextSharp.text.Chunk("  • " + mmenny + " X ", f8n));
                        // When OEP_TTT has at least nine characters, the two characters at
                        // positions 7 and 8 are printed before the name. For example "ABCDEFGHI"
                        // gives "HI". Shorter codes print nothing there.
                        if (mt.Length >= 9)
                            itemHeader.Add(new iTextSharp.text.Chunk(mt.Substring(7, 2) + "  ", f8n));
                        itemHeader.Add(new iTextSharp.text.Chunk(mnev, f8b));
                        boxCell.AddElement(itemHeader);
                    }
                }
                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.Add(new iTextSharp.text.Chunk(nev, f10b));
                boxCell.AddElement(itemHeader);
            }
            else
            {
                // Ordinary items show packaging as "CSOMAG x MENNY" under the "Kiszerelés" label.
                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.Add(new iTextSharp.text.Chunk("Kiszerelés: ", f8n));
                itemHeader.Add(new iTextSharp.text.Chunk(csomag + " x " + menny, f8b));
                boxCell.AddElement(itemHeader);
            }

            // A non-empty ADAG is labelled "Utasítás" for every kind except "gyse", where the same
            // text is labelled "Felhasználás". An empty ADAG adds no line.
            if (!string.IsNullOrEmpty(adag) && kiSzer != "gyse")
            {
                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.Add(new iTextSharp.text.Chunk("Utasítás: ", f8n));
                itemHeader.Add(new iTextSharp.text.Chunk(adag, f8b));
                boxCell.AddElement(itemHeader);
            }
            else if (kiSzer == "gyse" && !string.IsNullOrEmpty(adag))
            {
                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.Add(new iTextSharp.text.Chunk("Felhasználás: ", f8n));
                itemHeader.Add(new iTextSharp.text.Chunk(adag, f8b));
                boxCell.AddElement(itemHeader);
            }

            // Indication and legal title are always printed, even when empty, with the title
            // translated through getMireText.
            itemHeader = new iTextSharp.text.Paragraph();
            itemHeader.Add(new iTextSharp.text.Chunk("Indikáció: ", f8n));
            itemHeader.Add(new iTextSharp.text.Chunk(bno, f8b));
            itemHeader.Add(new iTextSharp.text.Chunk("     Jogcím: ", f8n));
            itemHeader.Add(new iTextSharp.text.Chunk(mireText, f8b));
            boxCell.AddElement(itemHeader);

            itemHeader = new iTextSharp.text.Paragraph();
            itemHeader.Add(new iTextSharp.text.Chunk("Helyettesíthetőség: ", f8n));
            // Only a readable true NH prints "NEM". False, missing or unconvertible values print
            // "IGEN".
            itemHeader.Add(new iTextSharp.text.Chunk(nh ? "NEM" : "IGEN", f8b));
            boxCell.AddElement(itemHeader);

            string javPecset = "";
            string javDatum = "";
            try { javPecset = row["javpecset"].ToString().Trim(); } catch { }
            try
            {
                // DBNull or an empty value leaves javDatum empty. Otherwise it is formatted like
                // the other dates.
                if (row["javdatum"] != DBNull.Value && !string.IsNullOrEmpty(row["javdatum"].ToString()))
                    javDatum = Convert.ToDateTime(row["javdatum"]).ToString("yyyy.MM.dd");
            }
            catch { }
            // The proposal date is shown only beside a non-empty proposing doctor's stamp number.
            // A date without a stamp is not printed.
            if (!string.IsNullOrEmpty(javPecset))
            {
                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.Add(new iTextSharp.text.Chunk("Javaslatot adó orvos pecsétszáma: ", f8n));
                itemHeader.Add(new iTextSharp.text.Chunk(javPecset, f8b));
                if (!string.IsNullOrEmpty(javDatum))
                {
                    itemHeader.Add(new iTextSharp.text.Chunk("     Javaslat dátuma: ", f8n));
                    itemHeader.Add(new iTextSharp.text.Chunk(javDatum, f8b));
                }
                boxCell.AddElement(itemHeader);
            }

            string ellatva = "";
            try { ellatva = row["ellatva"].ToString(); } catch { }
            // Both "0" and empty hide this line. For example "30" prints "Ellátva: 30 napra".
            if (!string.IsNullOrEmpty(ellatva) && ellatva != "0")
            {
                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.Add(new iTextSharp.text.Chunk("Ellátva: ", f8n));
                itemHeader.Add(new iTextSharp.text.Chunk(ellatva + " napra", f8b));
                boxCell.AddElement(itemHeader);
            }

            // The redemption window is printed when either end is known. A missing end leaves that
            // side of the dash blank, for example "2020.01.05 - ".
            if (!string.IsNullOrEmpty(ervkezd) || !string.IsNullOrEmpty(ervveg))
            {
                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.Add(new iTextSharp.text.Chunk("Kiváltható: ", f8n));
                itemHeader.Add(new iTextSharp.text.Chunk(ervkezd + " - " + ervveg, f8b));
                itemHeader.SpacingAfter = 8f;
                boxCell.AddElement(itemHeader);
            }

            // The per-item barcode is smaller than the group barcode and is enlarged to 140% of
            // its size. The readable id paragraph uses a SpacingBefore of -15 to sit close under
            // it.
            if (!string.IsNullOrEmpty(eeid))
            {
                iTextSharp.text.pdf.Barcode128 barcode = new iTextSharp.text.pdf.Barcode128();
                barcode.Code = eeid;
                barcode.CodeType = 199;
                barcode.BarHeight = 20f;
                barcode.Size = 6f;
                barcode.X = 1f;
                barcode.AltText = "";
                iTextSharp.text.Image barcodeImg = barcode.CreateImageWithBarcode(
                    writer.DirectContent,
                    new iTextSharp.text.BaseColor(0, 0, 0),
                    new iTextSharp.text.BaseColor(0, 0, 0));
                barcodeImg.ScalePercent(140f);
                barcodeImg.Alignment = iTextSharp.text.Image.ALIGN_LEFT;
                barcodeImg.SpacingAfter = 0f;
                boxCell.AddElement(barcodeImg);

                itemHeader = new iTextSharp.text.Paragraph();
                itemHeader.SpacingBefore = -15f;
                itemHeader.Add(new iTextSharp.text.Chunk("Recept azonosító: ", f8n));
                itemHeader.Add(new iTextSharp.text.Chunk(eeid, f8b));
                boxCell.AddElement(itemHeader);
            }

            // The whole item sits in one cell, and PdfPTable does not split a single row across
            // pages by default, so long items may move to the next page as a block.
            boxTable.AddCell(boxCell);
            doc.Add(boxTable);
        }

        /// <summary>
        /// Maps the legal-title code to its label. Each title accepts both a numeric code and an
        /// abbreviation, for example "002" and "EÜkiem" both give "EÜ kiemelt". Any unlisted value,
        /// including empty, is returned unchanged.
        /// </summary>
        private static string getMireText(string mire)
        {
            switch (mire)
            {
                case "ALT":
                case "Norm": return "Normatív";
                case "002":
                case "EÜkiem": return "EÜ kiemelt";
                case "003":
                case "EÜem": return "EÜ emelt";
                case "004":
                case "HM": return "HM";
                case "001":
                case "Kgy": return "Közgyógy";
                case "011":
                case "EÜem-Kgy": return "EÜ emelt - Közgyógy";
                case "012":
                case "EÜkiem-Kgy": return "EÜ kiemelt - Közgyógy";
                case "005":
                case "Üb": return "Üzemi baleset";
                case "006":
                case "Telj": return "Teljes";
                case "991":
                case "Eng": return "Egyedi tám.";
                case "013":
                case "Tet": return "Tételes";
                case "014":
                case "Kolcs": return "Kölcsönzés";
                default: return mire;
            }
        }

        /// <summary>
        /// Converts RTF to plain text by loading it into a RichTextBox, which is disposed by the
        /// using block. If the Rtf setter rejects the input, the catch returns the original string.
        /// Null or empty input returns an empty string.
        /// </summary>
        private static string stripRtf(string rtfText)
        {
            if (string.IsNullOrEmpty(rtfText))
                return "";
            try
            {
                using (System.Windows.Forms.RichTextBox rtb = new System.Windows.Forms.RichTextBox())
                {
                    rtb.Rtf = rtfText;
                    return rtb.Text;
                }
            }
            catch
            {
                return rtfText;
            }
        }

        /// <summary>
        /// Adds the signature block: an empty spacer paragraph, then a right-aligned line with the
        /// caption beneath. The compact flag cuts the spacer from 30pt to 6pt and uses one leading
        /// newline instead of two.
        /// </summary>
        private static void addSignatureSection(iTextSharp.text.Document doc, System.Data.DataRow row,
            iTextSharp.text.Font f10n, iTextSharp.text.Font f10b, bool compact = false)
        {
            iTextSharp.text.Paragraph spacer = new iTextSharp.text.Paragraph();
            spacer.SpacingBefore = compact ? 6f : 30f;
            doc.Add(spacer);

            iTextSharp.text.Paragraph sigs = new iTextSharp.text.Paragraph();
            sigs.Alignment = iTextSharp.text.Element.ALIGN_RIGHT;
            sigs.Add(new iTextSharp.text.Chunk(compact ? "\n___________________________\n" : "\n\n___________________________\n", f10n));
            sigs.Add(new iTextSharp.text.Chunk("       Orvos aláírása, pecsétje", f10n));
            doc.Add(sigs);
        }

    }
}
