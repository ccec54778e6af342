/*
 * PictureBox with a transparent background; the style is enabled first so the control accepts
 * Color.Transparent.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TimeTraveler
{
    public class TransparentPictureBox : PictureBox
    {
        public TransparentPictureBox()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }
    }
}
