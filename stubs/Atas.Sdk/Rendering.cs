// Stand-in for the trading platform's SDK: the chart's drawing surface and font, written from the
// plug-in's calls only. Nothing is painted; what is drawn is recorded so a host can read it.
using System.Drawing;
using OFT.Rendering.Tools;

namespace OFT.Rendering.Context
{
    public class RenderContext
    {
        public RenderContext(Rectangle clipBounds)
        {
            ClipBounds = clipBounds;
        }

        public Rectangle ClipBounds { get; }

        /// <summary>
        /// Every DrawString text, in drawing order.
        /// </summary>
        public List<string> DrawnStrings { get; } = new();

        public void FillRectangle(Color color, Rectangle rectangle)
        {
        }

        public void FillEllipse(Color color, Rectangle rectangle)
        {
        }

        public void DrawString(string text, RenderFont font, Color color, Rectangle rectangle) => DrawnStrings.Add(text);

        public void DrawStaticImage(Image image, Rectangle rectangle)
        {
        }

        /// <summary>
        /// A fixed-pitch estimate: each character is 0.6 of the font size wide, a line 1.5 of it
        /// high.
        /// </summary>
        public Size MeasureString(string text, RenderFont font) =>
            new((int)Math.Ceiling(text.Length * font.Size * 0.6f), (int)Math.Ceiling(font.Size * 1.5f));
    }
}

namespace OFT.Rendering.Tools
{
    public class RenderFont
    {
        public RenderFont(string fontFamily, float size)
        {
            FontFamily = fontFamily;
            Size = size;
        }

        public string FontFamily { get; }

        public float Size { get; }
    }
}
