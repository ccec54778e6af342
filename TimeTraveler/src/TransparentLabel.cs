/*
 * A Label with a transparent background; the style is enabled first because WinForms rejects a
 * transparent BackColor without it.
 */
namespace TimeTraveler
{
    using System.Windows.Forms;
    using System.Drawing;
    
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        { 
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = Color.Transparent;
        }
    }
}
