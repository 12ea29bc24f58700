using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.Printing
{
    /// <summary>
    /// Engine that handles vertical and horizontal header and footer and the main multi-page
    /// part of a print job. The engine uses the 'print' and 'draw' work model for layout
    /// and output of the documents
    /// </summary>
    public class PrintEngine : PrintDocument, IDisposable
    {
        /// <summary>
        /// Replaced in text by the current page number each time the text is wrapped.
        /// </summary>
        public static string PAGE_NUM_TOKEN = "[pagenum]";
        public static string FINANCIAL_FAVORITE_TOKEN = "[secure_favorite_icon]";

        #region Instance Data
        private List<IPrintable> printObjects = new List<IPrintable>();
        private List<PrintElement> printElements;
        private Brush printBrush;
        private PrintElement header;
        private PrintElement footer;
        private int printIndex;
        private int pageNum;
        #endregion

        #region Ctors and Destructors
        public PrintEngine(PrintElement header, PrintElement footer)
        {
            printIndex = 0;
            pageNum = 0;
            this.printBrush = Brushes.Black;
            this.header = header;
            this.footer = footer;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Get Brush used for printing
        /// </summary>
        public Brush PrintBrush
        {
            get { return printBrush; }
        }
        #endregion

        #region Public APIs
        /// <summary>
        /// Add a 'printObejct' to the list of things to print
        /// </summary>
        /// <param name="printObject">The object to add</param>
        public void AddPrintObject(IPrintable printObject)
        {
            printObjects.Add(printObject);
        }
        /// <summary>
        /// This will parse the 'buf' and convert and special tokens
        /// </summary>
        /// <param name="buf">The string to process</param>
        /// <returns>The replacement string</returns>
        public string ReplaceTokens(string buf)
        {
            // pageNum is increased at the start of each page, so header and footer text shows that
            // page's number.
            buf = buf.Replace(PAGE_NUM_TOKEN, pageNum.ToString());
            buf = buf.Replace(FINANCIAL_FAVORITE_TOKEN, "●");

            return buf;
        }

        public void ShowPreview()
        {
            using (PrintPreviewDialog dialog = new PrintPreviewDialog())
            {
                dialog.Document = this;
                dialog.ShowDialog();
            }
        }

        public bool ShowPrintDialog()
        {
            PrintDialog dialog = null;
            try
            {
                dialog = new PrintDialog();

                // Only whole-document printing to a printer is offered.
                dialog.AllowCurrentPage = false;
                dialog.AllowPrintToFile = false;
                dialog.AllowSelection = false;
                dialog.AllowSomePages = false;
                dialog.PrinterSettings = this.PrinterSettings;
                dialog.Document = this;
                
                // Returns true only when the user confirms and Print completes. Any exception
                // shows a message and returns false.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    this.PrinterSettings = dialog.PrinterSettings;
                    this.Print();
                    return true;
                }                
            }
            catch (Exception ex)
            {

                string errorMsg = String.Format("An error occurred while printing.  Please retry.\n\n" +
                    Misc.GetCGSupportString(), ex.Message);
                MessageBox.Show(errorMsg, "Printing Error");
            }
            finally
            {
                if (dialog != null)
                {
                    dialog.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// This is called just before processing begins, at this point  printObjects
        /// are processed and the resulting print elements are saved
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnBeginPrint(PrintEventArgs e)
        {
            // Counters reset here so a preview followed by a real print restarts at page 1 and the
            // first element. The elements of the earlier job are disposed first.
            if (printElements != null)
            {
                foreach (PrintElement element in printElements)
                {
                    element.Dispose();
                }
            }
            printElements = new List<PrintElement>();
            pageNum = 0;
            printIndex = 0;

            foreach(IPrintable printObject in printObjects)
            {
                PrintElement element = new PrintElement(printObject);
                printElements.Add(element);
                element.Print();
            }
        }

        /// <summary>
        /// This is called for each page to be printed.  The actual printing depends on
        /// the individual drawing methods associated with each IPrintElement.
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            pageNum++;

            //---- First, we have to print the header
            float headerHeight = header.CalculateHeight(this, e.Graphics);
            header.Draw(this, e.MarginBounds.Top, e.Graphics, e.MarginBounds);

            // Header and footer are measured and drawn on every page, and the footer sits flush
            // with the bottom margin.
            float footerHeight = footer.CalculateHeight(this, e.Graphics);
            footer.Draw(this, e.MarginBounds.Bottom - footerHeight, e.Graphics, e.MarginBounds);

            // The body gets the margin area between them. Heights are truncated, e.g. a 14.6 high
            // header moves the body top down 14.
            Rectangle maintBounds = new Rectangle(e.MarginBounds.Left,
                (int)(e.MarginBounds.Top + headerHeight),
                e.MarginBounds.Width,
                (int)(e.MarginBounds.Height - footerHeight - headerHeight));

            float yPos = maintBounds.Top;
            bool moreRoom = false;

            int numProcessed = 0;

            while (printIndex < printElements.Count)
            {
                PrintElement element = printElements[printIndex];
                float height = element.CalculateHeight(this, e.Graphics);
                // numProcessed > 0 puts at least one element on each page even if it is taller
                // than the space left, so printIndex always advances and the job ends.
                if (yPos + height  > maintBounds.Bottom && numProcessed > 0)
                {
                    moreRoom = true;
                    break;
                }

                element.Draw(this, yPos, e.Graphics, maintBounds);

                yPos += height;
                printIndex++;
                numProcessed++;
            }

            // printIndex keeps its value between pages, so the next page resumes at the element
            // that did not fit.
            e.HasMorePages = moreRoom;
        }
        #endregion
        
        #region IDisposable overrides
        // Dispose the in-built main collection.
        void IDisposable.Dispose()
        {
            // Call Dispose on every object first.
            foreach (IPrintable printObject in printObjects)
            {
                // Disposes the printables and any elements built for the last job.
                printObject.Dispose();
            }

            // The clear them both from the lists.
            printObjects.Clear();

            // Dispose the PrintElements that were created too.
            if (printElements != null)
            {
                foreach (PrintElement element in printElements)
                {
                    element.Dispose();
                }
                printElements.Clear();
            }
        }
        #endregion

    }
}
