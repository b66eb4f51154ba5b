// Stand-in for the PDF viewer spv.exe that the installer puts beside the connector. It takes the
// arguments the connector passes ("<pdf>" to show, -print-to-default "<pdf>" to print), checks that
// the file is there and begins as a PDF, and records each call ("show <path>" or "print <path>") in
// spv.log beside itself. It renders and prints nothing. Exits 1 when the file is missing or no PDF.
using System;
using System.IO;
using System.Text;

namespace spv
{
    static class Spv
    {
        static int Main(string[] args)
        {
            bool print = args.Length > 1 && args[0] == "-print-to-default";
            string pdf = args.Length > 0 ? args[args.Length - 1] : "";
            byte[] head = new byte[5];
            if (!File.Exists(pdf))
            {
                Console.Error.WriteLine("spv: no such file: " + pdf);
                return 1;
            }
            using (FileStream f = File.OpenRead(pdf))
                f.Read(head, 0, head.Length);
            if (Encoding.ASCII.GetString(head) != "%PDF-")
            {
                Console.Error.WriteLine("spv: not a PDF: " + pdf);
                return 1;
            }
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spv.log"), (print ? "print " : "show ") + pdf + Environment.NewLine);
            return 0;
        }
    }
}
