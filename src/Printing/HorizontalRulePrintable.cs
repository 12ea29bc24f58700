using System;

namespace MellaTor.Printing
{
    /// <summary>
    /// Printable which represents a horizontal rule on the printed page
    /// </summary>
    public class HorizontalRulePrintable : IPrintable
    {
        /// <summary>
        /// Print a horizontal rule
        /// </summary>
        /// <param name="element">The element to delegate printing to</param>
        public void Print(PrintElement element)
        {
            // Holds no state of its own, and Dispose has nothing to release.
            element.AddHorizontalRule();
        }

        #region IDisposable Members
        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

    }
}
