/*
 * A Label drawn by hand as a small round button with a short horizontal bar in its centre. Mouse
 * enter and leave set m_hovered and invalidate, and OnPaint then uses that flag and whether the
 * left button is held on the control to pick one of three gradient fills. The square behind the
 * circle takes its colour from whether the parent control has focus, and a click moves focus to
 * the parent. Pixel offsets pass through DpiScaleX and DpiScaleY, which are only scaled once the
 * first paint has created m_dpiScale from its Graphics.
 */
#region Using declarations
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms.Integration;
#endregion

namespace TimeTraveler
{
[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability",
	"CA1506:AvoidExcessiveClassCoupling")]
public class ZoomButton : Label
{

  /// <summary>
  /// Created on the first paint. Until then DpiScaleX and DpiScaleY return their argument
  /// unchanged.
  /// </summary>
  DpiScale      m_dpiScale;
  private Color m_featureColor =
    Color.FromArgb(90, 90, 90);
  private Color m_inactiveColor =
    Color.LightGray;
  private Color m_fillingColor =
    Color.White;
  private Color m_midToneColor =
    Color.LightGray;
  private ElementHost m_elementHost1;
  private bool  m_hovered;   // True if the mouse is over the button
  private Control m_neighbor;

  /// <summary>
  /// Initializes a new instance of the ZoomButton class.
  /// </summary>
  public
  ZoomButton(Control neighbor)
  {
    m_neighbor = neighbor;
    // With UserPaint and AllPaintingInWmPaint, OnPaint draws the whole control, background
    // included, in one pass.
    SetStyle(ControlStyles.UserPaint, true);
    SetStyle(ControlStyles.AllPaintingInWmPaint, true);
    SetStyle(ControlStyles.SupportsTransparentBackColor, true);

    MouseEnter += new EventHandler(this.OnMouseEnterEvent);
    MouseLeave += new EventHandler(this.OnMouseLeaveEvent);
    Click      += new EventHandler(this.ZoomButtonClick);
  }

  void ZoomButtonClick(object sender, EventArgs arguments)
  {
      // Parent.Focused decides the background colour chosen in PaintBackground.
      bool focusResult = Parent.Focus();
      System.Diagnostics.Trace.TraceInformation("ZoomButtonClick Focus result: " + focusResult.ToString());
  }

  void OnMouseEnterEvent(object sender, EventArgs arguments)
  {
    m_hovered = true;
    // Forces a repaint so the fill style follows the new hover state.
    Invalidate();
  }

  void OnMouseLeaveEvent(object sender, EventArgs arguments)
  {
    m_hovered = false;
    Invalidate();
  }

  /// <summary>
  /// Handles paint events to update the color and become visually appealing.
  /// </summary>
  protected override void
  OnPaint(PaintEventArgs arguments)
  {
    Graphics            graphics      = arguments.Graphics;

    if (m_dpiScale == null)
    {
        m_dpiScale  = new DpiScale(graphics);
    }

    graphics.SmoothingMode            = SmoothingMode.AntiAlias;
    Rectangle rectangle               = ClientRectangle;

    PaintBackground(graphics, rectangle);

    // Grows the rectangle one pixel up and left, then applies scaled insets. With scale factors of
    // one, a 20x20 client area goes to (-1,-1,21,21) and then to (0,0,18,18), which leaves room
    // for the border pen on the right and bottom.
    rectangle.X -= 1;
    rectangle.Y -= 1;
    rectangle.Width  += 1;
    rectangle.Height += 1;
    rectangle.X      += DpiScaleX(1);
    rectangle.Y      += DpiScaleY(1);
    rectangle.Width  -= DpiScaleX(3);
    rectangle.Height -= DpiScaleY(3);

    // An easy way to determine the control is pushed is
    // to test that it has the mouse clasped to it and that the
    // mouse is within its space.
    bool     pushed = Capture && ((MouseButtons & MouseButtons.Left) != 0) &&
                      ClientRectangle.Contains(PointToClient(Control.MousePosition));

    bool     enabled = Enabled;

    System.Drawing.Color midToneColor = m_midToneColor;

    System.Drawing.Brush         fillingBrush;

    GraphicsPath      graphicsPath    = new GraphicsPath();
    graphicsPath.AddEllipse(rectangle);

    // Hovered and not pushed gives a light centre fading to the mid tone. Not hovered gives a
    // vertical gradient. Hovered and pushed gives the inverse radial fill.
    if (m_hovered && !pushed)
    {
      PathGradientBrush pathGradientBrush = new PathGradientBrush(graphicsPath);
      // The centre comes from ClientRectangle with integer division, not from the inset rectangle.
      pathGradientBrush.CenterPoint       = new PointF((ClientRectangle.Left + ClientRectangle.Right)/2,
                                            (ClientRectangle.Top + ClientRectangle.Bottom)/2);
      pathGradientBrush.CenterColor       = m_fillingColor;

      pathGradientBrush.SurroundColors    = new Color[] {midToneColor};

      fillingBrush    = pathGradientBrush;
    }
    else if (!m_hovered)
    {
      fillingBrush    = new LinearGradientBrush(rectangle, m_fillingColor,
                                            midToneColor, LinearGradientMode.Vertical);
    }
    else
    {
      PathGradientBrush pathGradientBrush = new PathGradientBrush(graphicsPath);
      pathGradientBrush.CenterPoint       = new PointF((ClientRectangle.Left + ClientRectangle.Right)/2,
                                            (ClientRectangle.Top + ClientRectangle.Bottom)/2);
      pathGradientBrush.CenterColor       = midToneColor;

      pathGradientBrush.SurroundColors    = new Color[] {m_fillingColor};

      fillingBrush    = pathGradientBrush;
    }

    graphics.FillEllipse(fillingBrush, rectangle);

    System.Drawing.Brush         featureBrush = new SolidBrush(m_featureColor);

    // The bar is 5 by 2 scaled units, starting 2 units left of the horizontal centre. On an 18x18
    // rectangle at scale one, this gives X=7, Y=9.
    Rectangle featureRectangle =
      new Rectangle(rectangle.X + rectangle.Width / 2 - DpiScaleX(2),
                    rectangle.Y + rectangle.Height / 2,
                    DpiScaleX(5),
                    DpiScaleY(2));

    graphics.FillRectangle(featureBrush, featureRectangle);

    // The bar has already been drawn with the feature colour, so a disabled button greys only its
    // border.
    if (!enabled)
    {
      featureBrush.Dispose();
      featureBrush      = new SolidBrush(m_inactiveColor);
    }

    System.Drawing.Pen           borderPen    = new Pen(featureBrush, 1);
    graphics.DrawEllipse(borderPen, rectangle);
    borderPen.Dispose();
    featureBrush.Dispose();
    fillingBrush.Dispose();
    graphicsPath.Dispose();
  }

  void PaintBackground(Graphics graphics, Rectangle rectangle)
  {
    try
    {
    // Matches the one-pixel growth in OnPaint so the background covers the circle's edges.
    rectangle.X -= 1;
    rectangle.Y -= 1;
    rectangle.Width  += 1;
    rectangle.Height += 1;

    DpiScale dpiScale = new DpiScale(graphics);

    // When focused, the whole area is filled light first, then the lower half is painted over
    // darker. For a height of 21, the top height is 11, and the bottom starts 11 down with a
    // height of 11.
    if (Parent.Focused)
    {
      Rectangle topRectangle = rectangle;
      topRectangle.Height    /= 2;
      topRectangle.Height    += 1;

      SolidBrush solidBrush       = new SolidBrush(Color.FromArgb(246, 247, 251));
      graphics.FillRectangle(solidBrush, rectangle);
      solidBrush.Dispose();


      Rectangle bottomRectangle     = rectangle;
      bottomRectangle.Y             = topRectangle.Bottom;
      bottomRectangle.Height        = rectangle.Height - topRectangle.Height + 1;

      SolidBrush solidBrushBottom  = new SolidBrush(Color.FromArgb(236, 240, 248));
      graphics.FillRectangle(solidBrushBottom, bottomRectangle);
      solidBrushBottom.Dispose();
    }
    else
    {
      SolidBrush solidBrush          = new SolidBrush(Color.FromArgb(242, 242, 242));
      graphics.FillRectangle(solidBrush, rectangle);
      solidBrush.Dispose();
    }
    }catch(Exception e)
    {
      System.Diagnostics.Trace.TraceError(e.ToString());
    }
  }

  /// <summary>
  /// Before the first paint m_dpiScale is null, so offsets stay in raw pixels.
  /// </summary>
  int DpiScaleX(int X)
  {
    if (m_dpiScale == null)
    {
        return X;
    }

    return m_dpiScale.ScaleX(X);
  }

  int DpiScaleY(int Y)
  {
    if (m_dpiScale == null)
    {
        return Y;
    }
    return m_dpiScale.ScaleY(Y);
  }


  private void InitializeComponent()
  {
      this.m_elementHost1 = new System.Windows.Forms.Integration.ElementHost();
      this.SuspendLayout();
      //
      // m_elementHost1
      //
      this.m_elementHost1.Location = new System.Drawing.Point(0, 0);
      this.m_elementHost1.Name = "m_elementHost1";
      this.m_elementHost1.Size = new System.Drawing.Size(200, 100);
      this.m_elementHost1.TabIndex = 0;
      this.m_elementHost1.Text = "m_elementHost1";
      this.m_elementHost1.Child = null;
      this.ResumeLayout(false);
  }

}
}
