/*
 * Paints a rectangle's background in one of two looks, scaled for the display's DPI. When focused
 * it is a two-part gradient; otherwise it is a flat light grey. An optional thin grey line can be
 * drawn along its top edge. Drawing errors never reach the caller: OutOfMemoryException is dropped
 * and any other exception is written to the shared tracer.
 */
namespace TimeTraveler
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Text;
    
    internal class DrawingUtilities
    {
        static System.ComponentModel.ComponentResourceManager s_resources =
          new System.ComponentModel.ComponentResourceManager(
            typeof(TimeTraveler));

        /// <summary>
        /// The tracer is named from the "ProductName" resource and is created when the class is
        /// first used, together with the resource manager above it.
        /// </summary>
        static Tracer s_tracer = new Tracer(s_resources.GetString("ProductName"));

        public static void PaintBackground(Graphics graphics, Rectangle rectangle, Color lightColor, bool focused, bool drawBorder)
        {
            // An empty rectangle returns before any brush is built, so the gradient brushes below
            // never get a zero-sized area.
            if ((rectangle.Width == 0) || (rectangle.Height == 0))
            {
                return;
            }
            // GDI+ also raises OutOfMemoryException for some invalid drawing arguments, and that
            // case is silently ignored by the first catch.
            try
            {
                DpiScale dpiScale = new DpiScale(graphics);
                if (focused)
                {
                    // At 270 degrees the top gradient runs upward, from the pale blue at the
                    // middle to lightColor at the top edge. It fills the whole rectangle, and the
                    // bottom half is then painted over.
                    Rectangle topHalf = rectangle;
                    topHalf.Height /= 2;
                    LinearGradientBrush topBrush = new LinearGradientBrush(topHalf,
                        Color.FromArgb(213, 220, 238), lightColor, 270.0F);
                    graphics.FillRectangle(topBrush, rectangle);
                    topBrush.Dispose();

                    Rectangle bottomHalf = rectangle;
                    bottomHalf.Y = topHalf.Bottom;
                    // With Height 21 the top half gets 10 rows and the bottom half starts at Y+10
                    // with 12 rows, which reaches one row past the rectangle's bottom edge.
                    bottomHalf.Height = rectangle.Height - topHalf.Height + 1;
                    // At 90 degrees the gradient runs downward, from the pale blue at the middle
                    // to lightColor at the bottom, mirroring the top half.
                    LinearGradientBrush bottomBrush = new LinearGradientBrush(bottomHalf,
                        Color.FromArgb(213, 220, 238), lightColor, 90.0F);
                    graphics.FillRectangle(bottomBrush, bottomHalf);
                    bottomBrush.Dispose();
                }
                else
                {
                    SolidBrush brush = new SolidBrush(Color.FromArgb(242, 242, 242));
                    graphics.FillRectangle(brush, rectangle);
                    brush.Dispose();
                }
                if (drawBorder)
                {
                    Pen pen = new Pen(Color.FromArgb(200, 200, 200));
                    // The border is a horizontal line along the top edge, starting one DPI-scaled
                    // pixel left of the rectangle.
                    graphics.DrawLine(pen, rectangle.X - dpiScale.ScaleX(1), rectangle.Y, rectangle.Right, rectangle.Top);
                    pen.Dispose();
                }
            }
            catch (OutOfMemoryException)
            {
            }
            catch (Exception exception)
            {
                // The exception message is formatted into the "LogException" resource string and
                // logged as an error together with the stack trace.
                s_tracer.Log(String.Format(s_resources.GetString("LogException"),
                                          exception.Message),
                                          exception.StackTrace, 
                                          Tracer.TraceType.Error);
            }
        }
    }
}
