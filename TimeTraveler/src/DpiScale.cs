/*
 * Converts logical pixel values, laid out for 96 DPI, into device pixels for the DPI of a given
 * Graphics object. The constructor stores the DPI only when it differs from 96. Each method
 * returns its input unchanged while the stored value it uses is zero, so on a 96-DPI display no
 * scaling arithmetic runs. Scaled results are truncated toward zero.
 */
using System.Drawing;

namespace TimeTraveler
{
    class DpiScale
    {
        public DpiScale(Graphics graphics)
        {
            if (m_dpiX != 0f
             && m_dpiY != 0f)
            {
                return;
            }
            // If either axis differs from 96, both axes are stored, so a device at 96 by 120 DPI
            // still scales Y.
            if ((graphics.DpiX == s_defaultDpi)
             && (graphics.DpiY == s_defaultDpi))
            {
                return;
            }

            // Physical conversion.
            m_dpiX = graphics.DpiX;
            m_dpiY = graphics.DpiY;
        }

        public DpiScale(ref Graphics graphics) : this(graphics)
        {
        }

        public Point LogicalToPhysical (Point logicalPoint)
        {
            if (m_dpiX == 0f
             || m_dpiY == 0f)
            {
                return logicalPoint;
            }
            Point point = new Point();
            // Scales as the Size overload and ScaleX do. At 192 DPI, a point at (100, 50)
            // becomes (200, 100).
            point.X = (int) ((m_dpiX / s_defaultDpi) * logicalPoint.X);
            point.Y = (int) ((m_dpiY / s_defaultDpi) * logicalPoint.Y);
            return point;
        }

        public Size LogicalToPhysical (Size logicalSize)
        {
            if (m_dpiX == 0f
             || m_dpiY == 0f)
            {
                return logicalSize;
            }
            Size size = new Size();
            size.Width = (int) ((m_dpiX / s_defaultDpi) * logicalSize.Width);
            size.Height = (int) ((m_dpiY / s_defaultDpi) * logicalSize.Height);
            return size;
        }

        public int ScaleX(int X)
        {
            if (m_dpiX == 0f)
            {
                return X;
            }
            // Multiplies before dividing and then truncates. At 144 DPI, 25 becomes 37 because
            // 37.5 is cut down.
            return (int)(X * m_dpiX / s_defaultDpi);
        }

        public int ScaleY(int Y)
        {
            if (m_dpiY == 0f)
            {
                return Y;
            }
            return (int)(Y * m_dpiY / s_defaultDpi);
        }

        private const float s_defaultDpi = 96f;

        private float m_dpiX;
        private float m_dpiY;
    }
}
