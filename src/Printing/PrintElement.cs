using System;
using System.Collections.Generic;
using System.Drawing;

namespace MellaTor.Printing
{
    /// <summary>
    /// The printed form of one printable: the primitives it adds, stacked top to bottom. An element
    /// that was not printed yet prints its printable when it is first measured, as the header and
    /// footer are.
    /// </summary>
    public class PrintElement : IDisposable
    {
        private readonly IPrintable printObject;
        private readonly List<IPrintPrimitive> primitives = new List<IPrintPrimitive>();
        private bool printed;

        public PrintElement(IPrintable printObject)
        {
            this.printObject = printObject;
        }

        /// <summary>
        /// Has the printable add its primitives, anew.
        /// </summary>
        public void Print()
        {
            DisposePrimitives();
            printed = true;
            printObject.Print(this);
        }

        #region Primitives

        public void AddText(string text, Font font)
        {
            primitives.Add(new PrintPrimitiveText(text, font));
        }

        /// <summary>
        /// A named value, printed as "name: value".
        /// </summary>
        public void AddData(string name, string value, Font font)
        {
            AddText(name + ": " + value, font);
        }

        public void AddBlankLine(Font font)
        {
            AddText(string.Empty, font);
        }

        public void AddHorizontalRule()
        {
            primitives.Add(new PrintPrimitiveRule());
        }

        #endregion

        public float CalculateHeight(PrintEngine engine, Graphics graphics)
        {
            if (!printed)
                Print();

            float height = 0;
            foreach (IPrintPrimitive primitive in primitives)
                height += primitive.CalculateHeight(engine, graphics);
            return height;
        }

        public void Draw(PrintEngine engine, float yPos, Graphics graphics, Rectangle elementBounds)
        {
            foreach (IPrintPrimitive primitive in primitives)
            {
                float height = primitive.CalculateHeight(engine, graphics);
                primitive.Draw(engine, yPos, graphics, elementBounds);
                yPos += height;
            }
        }

        public void Dispose()
        {
            DisposePrimitives();
        }

        private void DisposePrimitives()
        {
            foreach (IPrintPrimitive primitive in primitives)
                primitive.Dispose();
            primitives.Clear();
        }
    }
}
