/*
 * Renders invoices and a prescription certificate to PDF through the connector commands, then
 * checks them by extracting text with the external pdftotext tool in layout mode. Both render
 * tests reload pdf.sql. The invoice command writes print.pdf under the Dokiplus invoice folder.
 * prescPreview writes felirasi_igazolas.pdf under Nordebex and starts a viewer beside the program
 * that logs to spv.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using eeszt;
using iTextSharp.text.pdf;
using Xunit;

namespace Connector.Tests
{
    public class PdfTests
    {
        static string Text(string pdf)
        {
            // The trailing dash sends the text to stdout; it is read to the end before WaitForExit
            // so a full pipe cannot stall the child.
            Process p = Process.Start(new ProcessStartInfo("pdftotext", "-layout \"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        static void Shows(string text, params string[] parts)
        {
            foreach (string part in parts) Assert.Contains(part, text);
        }

        /// <summary>
        /// Two decimals with thousands grouping, e.g. 22860 gives 22,860.00 Ft under an English
        /// culture; the separators follow the current culture.
        /// </summary>
        static string Ft(float value) { return String.Format("{0:#,0.00}", value) + " Ft"; }

        [Fact]
        public void InvoiceAndStornoInvoiceGivePdfsFromTheRows()
        {
            TestEnv.Init();
            TestEnv.Sql("pdf.sql");
            string pdf = Path.Combine(vars.inifiledir, "Dokiplus", "invoice", "print.pdf");
            // The folder must exist before the command writes into it.
            Directory.CreateDirectory(Path.GetDirectoryName(pdf));

            Assert.Equal("OK-", Assert.Single(TestEnv.Run("func=invoiceToPdf;szamla_az=1100;r_az=1100;proforma=False;")).Value);
            Shows(Text(pdf), "SZÁMLA/INVOICE", "Példa Egészségügyi Kft.", "adósz.: 12345678-2-41", "bankszámla: 11111111-22222222",
                "Vevői Kereskedelmi Bt.", "6720 Szeged, Kárász utca 5.", "Háziorvosi vizsgálat", "Laborvizsgálat", "Egészségügyi kézikönyv",
                "Átutalás/Transfer", "2025.03.18.", Ft(18000), Ft(4860), Ft(22860), Ft(21000), Ft(5010), Ft(26010),
                "Késedelmes fizetés", "Oldal./Page. 1/1");

            // The storno invoice 1101 overwrites the same file, so the next Text call reads only
            // the new PDF.
            Assert.Equal("OK-", Assert.Single(TestEnv.Run("func=invoiceToPdf;szamla_az=1101;r_az=1100;proforma=False;")).Value);
            Shows(Text(pdf), "SZTORNÓ SZÁMLA/CANCELED INVOICE", "Tárgy: A NB-2025/1100 számú számla sztornó számlája.", "Storno Vevő Bt.",
                "Készpénz/Cash", Ft(-150), Ft(-26010), "készpénzben kiegyenlítették", "NB-2025/1101");
        }

        [Fact]
        public void PrescriptionGroupGivesTheCertificate()
        {
            TestEnv.Init();
            TestEnv.Sql("pdf.sql");
            string pdf = Path.Combine(vars.inifiledir, "Nordebex", "felirasi_igazolas.pdf");
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spv.log");
            // Old output is deleted so the checks see only this run's files.
            File.Delete(pdf);
            File.Delete(log);

            string reply = Assert.Single(TestEnv.Run("func=prescPreview;az=1100;group=True;print=False;")).Value;
            Shows(Text(pdf), "Felírási igazolás", "Receptcsoport azonosító: RCS1100", "Naplószám: 00001100", "Dr. Teszt Orvos",
                "Teszt Éva", "111111110", "Közgyógy ig. száma:", "KGY-1100", "1. Algopyrin 500 mg", "Kiszerelés: 20 x 2",
                "2. Vérnyomásmérő", "1 x Felkaros vérnyomásmérő", "Recept azonosító: REC1100A", "Recept azonosító: REC1101B", "1/1 oldal");
            // The group barcode, the two prescription barcodes and the page-count template.
            Assert.Equal(4, new PdfReader(pdf).GetPageN(1).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject).Size);
            // The viewer beside the program shows it, and prints it when asked.
            Assert.Equal("OK-", reply);
            Assert.Equal("OK-", Assert.Single(TestEnv.Run("func=prescPreview;az=1100;group=True;print=True;")).Value);
            // Built with backslashes, matching the path as the viewer logs it.
            string passed = vars.inifiledir + "\\Nordebex\\felirasi_igazolas.pdf";
            // The viewer runs on after it is started; its log line comes when it has read the file.
            for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++)
                System.Threading.Thread.Sleep(100);
            // The show line comes from the first call and the print line from the second.
            Assert.Equal(new[] { "show " + passed, "print " + passed }, File.ReadAllLines(log));
        }

        [Fact]
        public void MissingOrUnknownRowsAnswerEr()
        {
            Assert.Equal("ER-Hiányzó 'az' paraméter", Assert.Single(TestEnv.Run("func=prescPreview;group=True;")).Value);
            Assert.Equal("ER-Nem található elozo rekord", Assert.Single(TestEnv.Run("func=prescPreview;az=1199;")).Value);
            // An unknown invoice row fails on the empty row array, and that exception's text comes
            // back as the ER- value.
            Assert.Equal("ER-There is no row at position 0.", Assert.Single(TestEnv.Run("func=invoiceToPdf;szamla_az=1199;r_az=1100;")).Value);
        }
    }
}
