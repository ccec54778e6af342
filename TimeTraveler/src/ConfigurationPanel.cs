/*
 * Frames hosted controls in a bordered, titled table cell above a status bar and, when built per
 * volume, adds previous, next and refresh buttons and a volume count. Button clicks are forwarded
 * to the IVolume given at construction, and Update sets the title, the count and which arrows are
 * enabled for the chosen volume, then clears the status. Status text arrives through Publish, Busy
 * or SetStatusText, which create the message label on first use, choose an icon and shorten long
 * text with an ellipsis. A shortened message keeps its full text in a tooltip, from which the
 * size-change handler refits it. Exceptions caught in the handlers go to the trace and the event
 * log.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TimeTraveler
{
    public class ConfigurationPanel : System.Windows.Forms.Panel, MessagePublisher
    {

        // Constructor/Destructor

        #region CONSTRUCTOR/DESTRUCTOR
        public ConfigurationPanel(IVolume ivolume, bool perVolume, string resourceName, string title)
        {
            // These fields are set before InitializeComponent because it reads m_perVolume,
            // m_resourceName and m_title to pick the row count, the buttons, the title image and
            // the title text.
            m_ivolume = ivolume;
            m_perVolume = perVolume;
            m_resourceName = resourceName;
            m_title = title;

            // This call is required by the Windows Form Designer.
            InitializeComponent();
            
            // The three buttons are created only when perVolume is true, so their events are
            // hooked and ButtonsEnabled is set only in that case; otherwise those fields stay
            // null.
            if (perVolume)
            {
                ButtonsEnabled = true;
                m_nextButton.Click += new System.EventHandler(NextButtonClick);
                m_previousButton.Click += new System.EventHandler(PreviousButtonClick);
                m_refreshButton.Click += new System.EventHandler(RefreshButtonClick);
            }
            m_subPanel.CellPaint += new TableLayoutCellPaintEventHandler(SubTableCellPaint);
            SizeChanged += new EventHandler(ConfigurationPanelSizeChanged);
        }
        #endregion

        // Public members

        #region PUBLIC MEMBERS
        public bool ButtonsEnabled
        {
            // Only the refresh button follows this value; previous and next are enabled by Update
            // from the volume position.
            set
            {
                m_refreshButton.Enabled = value;
            }
        }

        public void AddControl(Control control)
        {
            // The title label already holds the first cell of the two-row sub-table, so the first
            // control added lands in the second row, the one sized to fill.
            m_subPanel.Controls.Add(control);
            control.Dock = DockStyle.Fill;
        }
        public void Update(TimeInformation.VolumeInformation[] volumes, uint currentVolume)
        {
            // Panels built without per-volume controls ignore volume data entirely.
            if(m_perVolume == false)
            {
                return;
            }
            if((volumes == null) || (volumes.Length == 0))
            {
                m_nbVolumesLabel.Text = s_resources.GetString("NoVolumeLabel");
                return;
            }
            if(currentVolume > volumes.Length - 1)
            {
                Trace.TraceError("Invalid current volume passed to SetVolumeInformation");
            }
            // For example, with a title of "Snapshots" and drive C, the heading becomes "Snapshots
            // for drive " followed by that volume's drive letter.
            string title = m_title;
            
            title += " for drive ";
            title += volumes[currentVolume].m_driveLetter;

            m_subPanelTitle.Text = title;

            // With three volumes and currentVolume 0, previous is disabled and next enabled; at
            // index 2 the reverse holds, and at index 1 both are enabled.
            if(currentVolume == 0)
            {
                m_previousButton.Enabled = false;
            }
            else
            {
                m_previousButton.Enabled = true;
            }
            if(currentVolume == (volumes.Length - 1))
            {
                m_nextButton.Enabled = false;
            }
            else
            {
                m_nextButton.Enabled = true;
            }

            string volumeCountText;
            // A single volume uses its own resource string, while any other count is formatted
            // into ThereAreVolumes, so three volumes give that string with 3.
            if (volumes.Length == 1)
            {
                volumeCountText = s_resources.GetString("ThereIsOneVolume");
            }
            else
            {
                volumeCountText = String.Format(s_resources.GetString("ThereAreVolumes"), volumes.Length);
            }
            m_nbVolumesLabel.Text = volumeCountText;

            // Any earlier status message, busy icon or tooltip is cleared after the volume view
            // changes.
            SetStatusText("", MessageState.None);
        }
        #endregion

        // Event handlers

        #region EVENT HANDLERS
        private void PreviousButtonClick(object sender, EventArgs arguments)
        {
            // OutOfMemoryException is dropped with no report; any other exception is formatted
            // with LogException and handed to ReportError.
            try
            {
                m_ivolume.Previous();
            }
            catch (System.OutOfMemoryException)
            {
                // Eat all other exceptions and send the error to the event log queue
            }
            catch (Exception exception)
            {
                ReportError(String.Format(s_resources.GetString("LogException"), exception.ToString()));
            }
        }
        private void NextButtonClick(object sender, EventArgs arguments)
        {
            try
            {
                m_ivolume.Next();
            }
            catch (System.OutOfMemoryException)
            {
                // Eat all other exceptions and send the error to the event log queue
            }
            catch (Exception exception)
            {
                ReportError(String.Format(s_resources.GetString("LogException"), exception.ToString()));
            }
        }
        private void RefreshButtonClick(object sender, EventArgs arguments)
        {
            try
            {
                // The busy icon is shown before Refresh runs and stays until a later Busy,
                // Publish, SetStatusText or Update call replaces it.
                Busy(true);
                m_ivolume.Refresh();
            }
            catch (System.OutOfMemoryException)
            {
                // Eat all other exceptions and send the error to the event log queue
            }
            catch (Exception exception)
            {
                ReportError(String.Format(s_resources.GetString("LogException"), exception.ToString()));
            }
        }
        private void SubTableCellPaint(object sender, TableLayoutCellPaintEventArgs arguments)
        {
            try
            {
                System.Drawing.Graphics graphics = arguments.Graphics;
                Rectangle rectangle = arguments.CellBounds;
                // Width 0 gives a one-pixel pen.
                using (Pen pen = new Pen(m_contourColor, 0))
                {
                    pen.Alignment = System.Drawing.Drawing2D.PenAlignment.Outset;
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;

                    // Cells in the last row or column shrink by one pixel, because DrawRectangle
                    // draws one pixel past the width and height and the edge would otherwise fall
                    // outside the cell.
                    if (arguments.Row == m_subPanel.RowCount - 1)
                    {
                        rectangle.Height -= 1;
                    }
                    if (arguments.Column == m_subPanel.ColumnCount - 1)
                    {
                        rectangle.Width -= 1;
                    }
                    graphics.DrawRectangle(pen, rectangle);

                    // The title row gets a horizontal gradient from the fixed colour to white,
                    // inset by one pixel so the contour stays visible; a 200 by 38 cell in the
                    // last row and column is drawn as 199 by 37 and filled at 198 by 36.
                    if (arguments.Row == 0)
                    {
                        Rectangle gradientRectangle = rectangle;
                        gradientRectangle.X += 1;
                        gradientRectangle.Y += 1;
                        gradientRectangle.Height -= 1;
                        gradientRectangle.Width -= 1;

                        System.Drawing.Drawing2D.LinearGradientBrush gradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(gradientRectangle, Color.FromArgb(211, 215, 228), Color.White, 0F);
                        graphics.FillRectangle(gradientBrush, gradientRectangle);
                    }
                }
            }
            catch (System.OutOfMemoryException)
            {
                // Eat all other exceptions and send the error to the event log queue
            }

            catch (Exception exception)
            {
                ReportError(String.Format(s_resources.GetString("LogException"), exception.ToString()));
            }
        }
        #endregion

        #region MESSAGE PUBLISHER
        /// <summary>
        /// None clears the status line; the other three each pick an icon in SetStatusText.
        /// </summary>
        public enum MessageState
        {
            None = 0,
            Info = 1,
            Error = 2,
            Busy = 3,
        }

        public void Publish(string message, bool error)
        {
            // An empty non-error message clears the status, but an empty error still shows the
            // error icon with no text.
            if ((message == null || message.Length == 0) && error == false)
            {
                SetStatusText(null, MessageState.None);
                return;
            }
            if (error)
            {
                SetStatusText(message, MessageState.Error);
            }
            else
            {
                SetStatusText(message, MessageState.Info);
            }
        }

        public void Busy(bool busy)
        {
            if (busy)
            {
                SetStatusText(null, MessageState.Busy);
            }
            else
            {
                SetStatusText(null, MessageState.None);
            }
        }

        private void ConfigurationPanelSizeChanged(object sender, EventArgs args)
        {
            // m_tooltip is non-null only while the current message was shortened, so only then is
            // there full text to refit to the new width.
            if (m_tooltip == null)
            {
                return;
            }
            m_messageLabel.Text = FitMessageText(m_tooltip.GetToolTip(m_messageLabel));
        }

        public void SetStatusText(string message, MessageState state)
        {
            // Each call drops the previous tooltip reference so the resize handler never refits a
            // stale message.
            m_tooltip = null;
            if (state == MessageState.None)
            {
                if (m_messageLabel != null)
                {
                    m_messageLabel.Image = null;
                    m_messageLabel.Text = "";
                }
                return;
            }
            // The label is created on the first non-None state and reused afterwards; Dock Bottom
            // makes its width follow the status bar, so the given Size mostly sets its height.
            if (m_messageLabel == null)
            {
                m_messageLabel = new Label();
                m_messageLabel.Parent = m_statusBar;
                m_messageLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
                m_messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                m_messageLabel.Size = new Size(m_statusBar.Size.Width - 32, m_statusBar.Size.Height - 3);
                m_messageLabel.Padding = new Padding(6, 0, 0, 3);
                m_messageLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            }

            switch (state)
            {
                case MessageState.Error:
                    m_messageLabel.Image = (System.Drawing.Image)(s_resources.GetObject("Error_16x16_Grey"));
                    break;
                case MessageState.Info:
                    m_messageLabel.Image = (System.Drawing.Image)(s_resources.GetObject("Info_15x15"));
                    break;
                case MessageState.Busy:
                    m_messageLabel.Image = (System.Drawing.Image)(s_resources.GetObject("wait18trans"));
                    break;
            }
            if (message == null || message.Length == 0)
            {
                m_messageLabel.Text = "";
            }
            else
            {
                m_messageLabel.Text = FitMessageText(message);
                // A tooltip with the full message is added when the fitted text ends with "...",
                // which also happens when the message itself ends that way.
                if (m_messageLabel.Text.EndsWith("..."))
                {
                    m_tooltip = new ToolTip();
                    m_tooltip.SetToolTip(m_messageLabel, message);
                }
            }
        }

        private string FitMessageText(string message)
        {
            // The leading spaces move the text clear of the left-aligned icon and count in the
            // measurement.
            string text = "      " + message;
            Size size = System.Windows.Forms.TextRenderer.MeasureText(text, m_messageLabel.Font);

            if (size.Width > m_messageLabel.Size.Width)
            {
                // Once the text overflows, it is cut to a narrower limit that leaves 24 pixels
                // plus room for the ellipsis: with a 300-pixel label and a 12-pixel "...", text is
                // cut until it measures at most 264 pixels.
                int maxWidth = m_messageLabel.Width - 24 - System.Windows.Forms.TextRenderer.MeasureText("...", m_messageLabel.Font).Width;

                while (size.Width > maxWidth && text.Length >= 2)
                {
                    // Two characters are removed per step until the text fits, or none is left.
                    text = text.Remove(text.Length - 2);
                    size = System.Windows.Forms.TextRenderer.MeasureText(text, m_messageLabel.Font);
                }
                // The leading spaces can also be cut, so very narrow labels may show little more
                // than the ellipsis.
                text += "...";
            }
            return text;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion
        // Private mepmbers

        #region PRIVATE MEMBERS
        private void InitializeComponent()
        {
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
           
            m_statusBar = new System.Windows.Forms.StatusBar();
            this.Controls.Add(m_statusBar);

            //
            // m_statusBar
            // 
            m_statusBar.Dock = System.Windows.Forms.DockStyle.Bottom;

            m_statusBar.ForeColor = Color.Black;
            m_statusBar.SizingGrip = false;
          

            m_panel = new System.Windows.Forms.TableLayoutPanel();
            m_panel.Margin = new Padding(0);
            m_panel.Padding = new Padding();
            this.Controls.Add(m_panel);
            m_panel.RowCount = m_perVolume ? 2 : 1;
            m_panel.ColumnCount = 4;
            m_panel.Dock = System.Windows.Forms.DockStyle.Fill;
            m_panel.AutoSize = true;
            m_panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            if(m_perVolume)
            {
                m_panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            }
            m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));

            m_subPanel = new System.Windows.Forms.TableLayoutPanel();
            m_panel.Controls.Add(m_subPanel);
            m_panel.SetColumnSpan(m_subPanel, 4);
            m_subPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            m_subPanel.Padding = new Padding(0, 0, 0, 0);
            m_subPanel.Margin = new Padding(23, 25, 25, 25);
            m_subPanel.ColumnCount = 1;
            m_subPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            m_subPanel.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            m_subPanel.Name = "m_subPanel";
            m_subPanel.RowCount = 2;
            m_subPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            m_subPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            m_subPanelTitle = new Label();
            m_subPanelTitle.Parent = m_subPanel;
            m_subPanelTitle.Location = new System.Drawing.Point(30, 15);
            m_subPanelTitle.Margin = new Padding(5, 7, 4, 5);
            m_subPanelTitle.Image = (System.Drawing.Image)(s_resources.GetObject(m_resourceName));
            m_subPanelTitle.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            m_subPanelTitle.BackColor = Color.Transparent;
            m_subPanelTitle.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point,0);
            m_subPanelTitle.ForeColor = Color.FromArgb(0, 51, 153);
            m_subPanelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            m_subPanelTitle.Text = m_title;
            m_subPanelTitle.AutoSize = true;


            m_nbVolumesLabel = new Label();
            m_panel.Controls.Add(m_nbVolumesLabel);
            m_nbVolumesLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            m_nbVolumesLabel.Margin = new Padding(0, 6, 5, 0);
            m_nbVolumesLabel.ForeColor = Color.Black;
            m_nbVolumesLabel.AutoSize = true;
            if (m_perVolume)
            {
                m_previousButton = new Button();
                m_panel.Controls.Add(m_previousButton);
                m_previousButton.Text = s_resources.GetString("Previous");
                m_previousButton.BackColor = System.Drawing.SystemColors.ButtonFace;
                m_previousButton.ForeColor = System.Drawing.Color.Black;
                m_previousButton.Enabled = false;
                m_previousButton.Size = new System.Drawing.Size(70, 25);

                m_nextButton = new Button();
                m_panel.Controls.Add(m_nextButton);
                m_nextButton.Text = s_resources.GetString("Next");
                m_nextButton.BackColor = System.Drawing.SystemColors.ButtonFace;
                m_nextButton.ForeColor = System.Drawing.Color.Black;
                m_nextButton.Enabled = false;
                m_nextButton.Size = new System.Drawing.Size(70, 25);

                m_refreshButton = new Button();
                m_panel.Controls.Add(m_refreshButton);
                m_refreshButton.Text = s_resources.GetString("Refresh");
                m_refreshButton.BackColor = System.Drawing.SystemColors.ButtonFace;
                m_refreshButton.ForeColor = System.Drawing.Color.Black;
                m_refreshButton.Size = new System.Drawing.Size(70, 25);
            }
        }
        /// <summary>
        /// Errors are written both to the trace listeners and to the application event log under
        /// the ProductName resource as source.
        /// </summary>
        private void ReportError(string error)
        {
            Trace.TraceError(error);
            EventLog.WriteEntry(s_resources.GetString("ProductName"), error, EventLogEntryType.Error);
        }

        /// <summary>
        /// Holds the full text of a shortened message, attached to the message label; null when the
        /// text fitted.
        /// </summary>
        private ToolTip m_tooltip;
        string m_resourceName;
        string m_title;
        /// <summary>
        /// Shared by all panels; it loads strings and images from the resources of the TimeTraveler
        /// type.
        /// </summary>
        private static System.ComponentModel.ComponentResourceManager s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));
        private StatusBar m_statusBar;
        private TableLayoutPanel m_panel;
        private TableLayoutPanel m_subPanel;
        private Button m_previousButton;
        private Button m_nextButton;
        private Button m_refreshButton;
        private Label m_nbVolumesLabel;
        private Label m_messageLabel;
        private Label m_subPanelTitle;
        bool m_perVolume;
        /// <summary>
        /// Colour of the cell contour lines drawn in SubTableCellPaint.
        /// </summary>
        private Color m_contourColor = Color.CornflowerBlue;
        /// <summary>
        /// Receives Previous, Next and Refresh requests from the buttons.
        /// </summary>
        IVolume m_ivolume;

        #endregion
    }
}
