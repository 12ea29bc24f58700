using System;
using System.Drawing;

namespace MellaTor.Printing
{
    /// <summary>
    /// Printable which prints a blank line
    /// </summary>
    public class BlankLinePrintable : IPrintable
    {
        /// <summary>
        /// Font the element uses to size the blank line. Dispose does not release it, so the caller
        /// keeps ownership.
        /// </summary>
        protected Font font;

        public BlankLinePrintable(Font font)
        {
            this.font = font;
        }
        /// <summary>
        /// Print a blank line
        /// </summary>
        /// <param name="element">The element to deligate printing to</param>
        public void Print(PrintElement element)
        {
            element.AddBlankLine(font);
        }

        #region IDisposable Members
        /// <summary>
        /// Dispose function
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

    }
}
