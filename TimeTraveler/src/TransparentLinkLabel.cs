namespace TimeTraveler
{
    using System.Windows.Forms;
    using System.Drawing;

    /// <summary>
    /// The LinkLabel counterpart of TransparentLabel: a link drawn over the band's background.
    /// </summary>
    public class TransparentLinkLabel : LinkLabel
    {
        public TransparentLinkLabel()
        {
            // This must come first, because a transparent BackColor is rejected without the style.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = Color.Transparent;
        }
    }
}
