using System;
using System.Drawing.Printing;
using System.Drawing;


namespace MellaTor.Printing
{
    /// <summary>
    /// Print primitive which represents a horizontal rule
    /// </summary>
    public class PrintPrimitiveRule : IPrintPrimitive
    {
        #region IPrintPrimitive Members
        /// <summary>
        /// Calculate the height in pixels of this rule
        /// </summary>
        /// <param name="engine">Print engine</param>
        /// <param name="graphics">Graphics used for printing</param>
        /// <returns>Height</returns>
        public float CalculateHeight(PrintEngine engine, Graphics graphics)
        {
            // Fixed 5-unit band per rule, whatever the graphics or page.
            return 5.0F;
        }

        /// <summary>
        /// Draw the rule
        /// </summary>
        /// <param name="engine">Print engine</param>
        /// <param name="yPos">Current y position</param>
        /// <param name="graphics">Graphics used for drawing</param>
        /// <param name="elementBounds">Element bounds</param>
        public void Draw(PrintEngine engine, float yPos, Graphics graphics, Rectangle elementBounds)
        {
            using (Pen pen = new Pen(engine.PrintBrush, 1.0F))
            {
                // The 1-unit line is drawn 2 units into its 5-unit band, across the full bounds
                // width.
                graphics.DrawLine(pen, elementBounds.Left, yPos + 2, elementBounds.Right, yPos + 2);
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
