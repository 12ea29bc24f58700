/*
 * Lays text out as wrapped lines for the print engine. WrapText replaces the engine's tokens, then
 * splits the text into lines of about 80 characters, breaking at a symbol, punctuation or
 * whitespace where one exists. CalculateHeight rebuilds the lines on every call and returns line
 * count times font height. Draw reuses those lines and wraps only when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Drawing;


namespace MellaTor.Printing
{
    /// <summary>
    /// Print primitive which represents arbitrary text
    /// </summary>
    public class PrintPrimitiveText : IPrintPrimitive
    {
        /// <summary>
        /// Wrapped output. WrapText only appends to it, so callers clear it first.
        /// </summary>
        protected List<string> linesOfText;
        protected string origText;
        protected string text;
        protected Font font;

        /// <summary>
        /// Constructor for arbitrary text
        /// </summary>
        /// <param name="buf">The text to print</param>
        /// <param name="font">The font to use</param>
        public PrintPrimitiveText(string buf, Font font)
        {
            origText = buf;
            this.font = font;
            linesOfText = new List<string>();
        }

        /// <summary>
        /// Wraps text based on print area.  
        /// </summary>
        protected void WrapText(PrintEngine engine)
        {
            int maxLineLength = 80;
            text = engine.ReplaceTokens(origText);

            // Text of 80 characters or fewer becomes one line, with no search for a break.
            if (text.Length <= maxLineLength)
            {
                linesOfText.Add(text);
                return;
            }

            int beg = 0;
            int end = maxLineLength;
            bool done = false;
            // Each pass starts with end at beg + 80, which the exit check below keeps inside the
            // text. It scans back toward beg for a break, never testing text[beg].
            while (done == false)
            {
                while (end > beg)
                {
                    // A symbol such as '+' or '$' starts the next line instead of ending this one.
                    if (Char.IsSymbol(text[end]) == true)
                    {
                        linesOfText.Add(text.Substring(beg, end - beg));
                        beg = end;
                        end = beg + maxLineLength;
                        break;
                    }
                    else if (Char.IsPunctuation(text[end]) == true || 
                        Char.IsWhiteSpace(text[end]) == true)
                    {
                        // Punctuation or whitespace stays on the current line. Example: in 100
                        // characters with a space at index 75, line one is characters 0 to 75 and
                        // beg becomes 76.
                        linesOfText.Add(text.Substring(beg, end - beg + 1));
                        beg = end + 1;
                        end = beg + maxLineLength;
                        break;
                    }

                    end--;
                }

                // No break character was found, so exactly 80 characters are cut.
                if (end == beg)
                {
                    linesOfText.Add(text.Substring(beg, maxLineLength));
                    beg = beg + maxLineLength;
                    end = beg + maxLineLength;
                }

                // When the next window would pass the end, the remainder becomes the last line.
                // Example: beg 76 and end 156 in a 100-character text add the final 24 characters.
                if (end >= text.Length)
                {
                    if (beg < text.Length)
                    {
                        linesOfText.Add(text.Substring(beg));
                    }

                    done = true;
                }
            }
        }

        #region IPrintPrimitive Members
        /// <summary>
        /// Calculate the height in pixels of this text
        /// </summary>
        /// <param name="engine">Print engine</param>
        /// <param name="graphics">Graphics used for printing</param>
        /// <returns>Height</returns>
        public float CalculateHeight(PrintEngine engine, Graphics graphics)
        {
            linesOfText.Clear();
            WrapText(engine);
            return linesOfText.Count * font.GetHeight(graphics);
        }

        /// <summary>
        /// Draw the text
        /// </summary>
        /// <param name="engine">Print engine</param>
        /// <param name="yPos">Current y position</param>
        /// <param name="graphics">Graphics used for drawing</param>
        /// <param name="elementBounds">Element bounds</param>
        public void Draw(PrintEngine engine, float yPos, Graphics graphics, Rectangle elementBounds)
        {
            if (linesOfText.Count == 0)
            {
                WrapText(engine);
            }

            int pos = (int)yPos;
            using (StringFormat format = new StringFormat())
            {
                foreach (string line in linesOfText)
                {
                    graphics.DrawString(line, font, engine.PrintBrush, elementBounds.Left,
                        pos, format);
                    // Advances by the font height truncated to an int, so a height of 14.6 gives
                    // 14 per line.
                    pos += (int)font.GetHeight(graphics);
                }
            }
        }

        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // Blanks and clears the lines. origText is kept, so a later Draw would wrap again.
            this.text = String.Empty;
            for (int i = 0; i < linesOfText.Count; i++)
            {
                linesOfText[i] = String.Empty;
            }

            linesOfText.Clear();
        }

        #endregion
    }
}
