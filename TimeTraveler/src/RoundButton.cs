/*
 * Draws a round, gradient-filled button whose look follows hover, press and enabled state, over a
 * background that reflects whether a neighboring control has focus. Mouse enter and leave toggle
 * m_hovered and invalidate the control. OnPaint reads that flag, together with the live mouse
 * capture and button state, to pick one of three fills. Pixel offsets go through DpiScaleX and
 * DpiScaleY, which use a DpiScale built from the first Graphics painted.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Shell32;

namespace TimeTraveler
{
        internal class RoundButton : Button
        {
                DpiScale m_dpiScale;
                Control m_neighbor;

                /// <summary>
                /// The neighbor's focus is read at each paint to style the background. User
                /// painting with a transparent back color lets the round shape sit over the
                /// parent's background.
                /// </summary>
                public RoundButton(Control neighbor)
                {
                        m_neighbor = neighbor;
                        this.SetStyle (ControlStyles.UserPaint, true);
                        this.SetStyle (ControlStyles.AllPaintingInWmPaint, true);
                        this.SetStyle (ControlStyles.SupportsTransparentBackColor, true);
                        this.BackColor = System.Drawing.Color.Transparent;
                        this.MouseEnter += OnMouseEnterEvent;
                        this.MouseLeave += OnMouseLeaveEvent;
                }

                /// <summary>
                /// The fill depends on m_hovered, so each hover change forces a repaint.
                /// </summary>
                void OnMouseEnterEvent (object sender, EventArgs arguments)
                {
                        m_hovered = true;
                        this.Invalidate();          
                }

                void OnMouseLeaveEvent (object sender, EventArgs arguments)
                {
                        m_hovered = false;
                        this.Invalidate ();  
                }

                protected override void OnPaint (PaintEventArgs arguments)
                {
                        Graphics graphics = arguments.Graphics;
                        // The scale is built from the first paint's Graphics and reused for every
                        // later paint.
                        if (m_dpiScale == null)
                        {
                                m_dpiScale = new DpiScale (graphics);
                        }

                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        // The background rectangle is grown one pixel up and left, so a 24x24
                        // client area becomes (-1,-1,25,25). The ellipse is then inset: at 1:1
                        // scale it becomes (0,0,22,22), which leaves room on the right and bottom
                        // for the one-pixel outline.
                        Rectangle rectangle = this.ClientRectangle;
                        rectangle.X -= 1;
                        rectangle.Y -= 1;
                        rectangle.Width += 1;
                        rectangle.Height += 1;
                        DrawingUtilities.PaintBackground (graphics, rectangle, Color.FromArgb (222, 227, 247), m_neighbor.Focused, true);                
                        rectangle.X += DpiScaleX (1);
                        rectangle.Y += DpiScaleY (1);
                        rectangle.Width -= DpiScaleX (3);
                        rectangle.Height -= DpiScaleY (3);               
                        // Counts as pressed only while the button holds mouse capture, the left
                        // button is down and the cursor is over the client area, so moving the
                        // cursor outside drops the pressed look.
                        bool pressed = (this.Capture && (MouseButtons & MouseButtons.Left) != MouseButtons.None &&
                                       this.ClientRectangle.Contains(this.PointToClient(MousePosition)));

                        Color buttonColor = Color.FromArgb (2, 56, 145);
                        if (!this.Enabled) {
                                buttonColor = Color.FromArgb (200, 200, 200);
                        }
                        Color neighborColor = Color.FromArgb (189, 252, 255);
                        Brush fill;
                        System.Drawing.Drawing2D.GraphicsPath graphicsPath = new System.Drawing.Drawing2D.GraphicsPath ();
                        graphicsPath.AddEllipse (rectangle);

                        // Hovered: a radial gradient from a dark blue center to a light edge.
                        // Resting: a vertical gradient from a dark top to a light bottom. Hovered
                        // and pressed: the radial gradient with its colors swapped.
                        if (m_hovered && !pressed)
                        {
                                System.Drawing.Drawing2D.PathGradientBrush hoverBrush = new System.Drawing.Drawing2D.PathGradientBrush (graphicsPath);
                                // Integer division centers the gradient on the client area, not on
                                // the inset ellipse; for a 24x24 button the center is (12,12).
                                hoverBrush.CenterPoint = new PointF ((ClientRectangle.Left + ClientRectangle.Right) / 2, (ClientRectangle.Top + ClientRectangle.Bottom) / 2);
                                hoverBrush.CenterColor = buttonColor;
                                hoverBrush.SurroundColors = new Color[1] { neighborColor };
                                fill = hoverBrush;
                        }
                        else if (!m_hovered)
                        {
                                fill = new System.Drawing.Drawing2D.LinearGradientBrush(rectangle, buttonColor, neighborColor, System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                        }
                        else
                        {
                                System.Drawing.Drawing2D.PathGradientBrush pressedBrush = new System.Drawing.Drawing2D.PathGradientBrush(graphicsPath);
                                pressedBrush.CenterPoint = new PointF((ClientRectangle.Left + ClientRectangle.Right) / 2, (ClientRectangle.Top + ClientRectangle.Bottom) / 2);
                                pressedBrush.CenterColor = neighborColor;
                                pressedBrush.SurroundColors = new Color[1] { buttonColor };
                                fill = pressedBrush; 
                        }

                        graphics.FillEllipse(fill, rectangle);

                        // The outline is darker when the button is disabled. Each brush, pen and
                        // path made in this paint is disposed before returning, since a new set is
                        // created on every repaint.
                        Brush brush = new SolidBrush (Color.FromArgb (13, 13, 140));
                        if (!this.Enabled) {
                                brush.Dispose ();
                                brush = new SolidBrush (Color.FromArgb (13, 13, 50));
                        }
                        Pen pen = new Pen (brush, 1);
                        graphics.DrawEllipse (pen, rectangle);
                        pen.Dispose ();
                        brush.Dispose ();
                        fill.Dispose ();
                        graphicsPath.Dispose ();
                }

                /// <summary>
                /// Returns the value unscaled until the first paint has created m_dpiScale.
                /// </summary>
                private int DpiScaleX (int X)
                {
                        if (m_dpiScale == null) {
                                return X;
                        }
                        return m_dpiScale.ScaleX (X);
                }

                private int DpiScaleY (int Y)
                {
                        if (m_dpiScale == null) {
                                return Y;
                        }
                        return m_dpiScale.ScaleY (Y);
                }

                private void InitializeComponent()
                {
                        this.elementHost1 = new System.Windows.Forms.Integration.ElementHost();
                        this.SuspendLayout();            
                        // 
                        // elementHost1
                        // 
                        this.elementHost1.Location = new System.Drawing.Point(0, 0);
                        this.elementHost1.Name = "elementHost1";
                        this.elementHost1.Size = new System.Drawing.Size(200, 100);
                        this.elementHost1.TabIndex = 0;
                        this.elementHost1.Text = "elementHost1";
                        this.elementHost1.Child = null;
                        this.ResumeLayout(false);
                }

                private ElementHost elementHost1;
                /// <summary>
                /// Set by mouse enter and cleared by mouse leave.
                /// </summary>
                private bool m_hovered;
        }
}
