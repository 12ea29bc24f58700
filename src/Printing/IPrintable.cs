using System;
using System.Drawing;

namespace MellaTor.Printing
{
    /// <summary>
    /// Something to print: it adds its primitives to the element it is printed into.
    /// </summary>
    public interface IPrintable : IDisposable
    {
        void Print(PrintElement element);
    }

    /// <summary>
    /// A piece of a printed page, such as text or a rule, that measures and draws itself.
    /// </summary>
    public interface IPrintPrimitive : IDisposable
    {
        float CalculateHeight(PrintEngine engine, Graphics graphics);

        void Draw(PrintEngine engine, float yPos, Graphics graphics, Rectangle elementBounds);
    }
}
