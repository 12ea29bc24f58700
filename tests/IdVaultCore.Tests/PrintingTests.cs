using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using MellaTor.IdVaultCore.Printing;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;
using MellaTor.Printing;
using Xunit;

namespace IdVaultCore.Tests
{
    public class PrintingTests
    {
        private class TextPrintable : IPrintable
        {
            private readonly string text;

            public TextPrintable(string text)
            {
                this.text = text;
            }

            public void Print(PrintElement element)
            {
                element.AddText(text, new Font("Times New Roman", 10f));
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Prints to the default printer, the CUPS PDF queue, and reads the text of the PDF it makes
        /// (the queue names its files after the job number, not the document).
        /// </summary>
        private static string PrintToPdf(PrintEngine engine)
        {
            string pdfFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            Directory.CreateDirectory(pdfFolder);
            string[] before = Directory.GetFiles(pdfFolder, "*.pdf");
            engine.Print();

            string pdf = null;
            for (int i = 0; i < 300 && pdf == null; i++)
            {
                Thread.Sleep(100);
                pdf = Directory.GetFiles(pdfFolder, "*.pdf").Except(before).FirstOrDefault();
            }
            Assert.NotNull(pdf);
            Thread.Sleep(500);

            Process pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "-layout \"" + pdf + "\" -") { RedirectStandardOutput = true, UseShellExecute = false });
            string text = pdftotext.StandardOutput.ReadToEnd();
            pdftotext.WaitForExit();
            return text;
        }

        [Fact]
        public void PrintEngineLaysTheBodyOverNumberedPagesOnThePrinter()
        {
            PrintEngine engine = new PrintEngine(new PrintElement(new TextPrintable("Vault report, page [pagenum]")),
                                                 new PrintElement(new TextPrintable("End of page")));
            // Mono draws a printer page in points where the engine lays it out in hundredths of an
            // inch: a bottom margin of 428 keeps the layout of an A4 page on the A4 PDF page.
            engine.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(100, 100, 100, 428);
            for (int i = 1; i <= 100; i++)
                engine.AddPrintObject(new TextPrintable("Account line " + i));
            engine.AddPrintObject(new SerialNumberPrintable(new SerialNumberDataItem(VaultFixture.Secure("SERIAL-1234")), "ID Vault"));
            engine.AddPrintObject(new ErrorMessagePrintable("The vault could not be read"));

            string text = PrintToPdf(engine);

            string[] pages = text.Split('\f').Where(p => p.Trim().Length > 0).ToArray();
            Assert.Equal(3, pages.Length);
            for (int page = 1; page <= 3; page++)
            {
                Assert.Contains("Vault report, page " + page, pages[page - 1]);
                Assert.Contains("End of page", pages[page - 1]);
            }
            Assert.Contains("Account line 1\n", pages[0]);
            Assert.Contains("Account line 100", pages[2]);
            Assert.Contains("ID Vault Serial Number: SERIAL-1234", pages[2]);
            Assert.Contains("The vault could not be read", pages[2]);
        }
    }
}
