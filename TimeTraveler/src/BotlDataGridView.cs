/*
 * Adds a small "..." button to a DataGridView and floats it over the current cell of one chosen
 * column while that cell is being edited. Clicks on the button are passed on to BrowseButtonClick
 * subscribers. Edit begin and end show and hide the button. Scrolling, resizing and added rows
 * move it back onto the cell, because each of these can shift the cell's on-screen rectangle.
 * DisplayButton does the positioning and scales its offsets by the screen DPI through DpiScale.
 * Each event handler catches exceptions and traces them through a resource format string instead
 * of rethrowing them.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace TimeTraveler
{
    internal class BotlDataGridView : DataGridView
    {
        /// <summary>
        /// The sender passed to subscribers is the button itself, not the grid, because ButtonClick
        /// forwards the sender it receives from the button's Click event.
        /// </summary>
        public delegate void ButtonClickEventHandler(object sender, EventArgs arguments);
        public event ButtonClickEventHandler BrowseButtonClick;

        /// <summary>
        /// Columns are added in array order, and the button is created inside InitializeComponent
        /// before any of the handlers below are attached.
        /// </summary>
        public BotlDataGridView(DataGridViewColumn[] columns, int buttonColumnIndex, MessagePublisher messagePublisher)
        {
            m_buttonColumnIndex = buttonColumnIndex;
            m_publisher = messagePublisher;
            InitializeComponent(columns);

            // Register event handlers.
            CellBeginEdit += new DataGridViewCellCancelEventHandler(this.CellBeginEditEventHandler);
            CellEndEdit += new DataGridViewCellEventHandler(this.CellEndEditEventHandler);
            RowsAdded += new DataGridViewRowsAddedEventHandler(this.RowsAddedEventHandler);
            Scroll += new ScrollEventHandler(this.ViewScrollEventHandler);
            SizeChanged += new EventHandler(this.SizeChangedEventHandler);
        }

        private void CellBeginEditEventHandler(object sender, DataGridViewCellCancelEventArgs arguments)
        {
            Trace.TraceInformation("CellBeginEditEventHandler");
            try
            {
                // This publish runs before the column test, so starting an edit in any column
                // reaches the publisher, not only an edit in the button column.
                m_publisher.Publish(null, false);
                if (arguments.ColumnIndex == m_buttonColumnIndex)
                {
                    DisplayButton();
                    // Set after the button is placed. The scroll handler reads it to bring the
                    // button back when the edited cell scrolls into view again.
                    m_editMode = true;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(String.Format(s_resources.GetString("BotlDataGridViewException"), e.Message, e.StackTrace));
            }
        }

        private void CellEndEditEventHandler(object sender, DataGridViewCellEventArgs arguments)
        {
            Trace.TraceInformation("CellEndEditEventHandler");
            try
            {
                if (arguments.ColumnIndex == m_buttonColumnIndex)
                {
                    CloakButton();
                    m_editMode = false;
                    // Ending an edit in the button column also clears any error text shown on that
                    // row.
                    Rows[arguments.RowIndex].ErrorText = String.Empty;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(String.Format(s_resources.GetString("BotlDataGridViewException"), e.Message, e.StackTrace));
            }
        }

        private void RowsAddedEventHandler(object sender, DataGridViewRowsAddedEventArgs arguments)
        {
            Trace.TraceInformation("RowsAdded");
            try
            {
                if (m_publisher != null)
                {
                    m_publisher.Publish("", false);
                }

                // A scrollbar appearing or going away changes the cells' widths, so a visible
                // button is moved whenever the estimated scrollbar state flips. The cached flag
                // only holds the last estimate.
                if (IsScrollBarDisplayed() != m_isScrollbarDisplayed)
                {
                    Trace.TraceInformation("Scrollbar is displayed");
                    m_isScrollbarDisplayed = !m_isScrollbarDisplayed;

                    if (m_browseButton.Visible)
                    {
                        Trace.TraceInformation("Display button");
                        DisplayButton();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(String.Format(s_resources.GetString("BotlDataGridViewException"), e.Message, e.StackTrace));
            }
        }

        private void ViewScrollEventHandler(object sender, ScrollEventArgs arguments)
        {
            Trace.TraceInformation("ViewScrollEventHandler");
            try
            {
                // Only vertical scrolls are handled, so a horizontal scroll leaves the button
                // where it was.
                if (arguments.ScrollOrientation == ScrollOrientation.VerticalScroll)
                {
                    if (m_browseButton.Visible)
                    {
                        DisplayButton();
                    }
                    else if (m_editMode)
                    {
                        // DisplayButton hides the button when the cell leaves the view. It is
                        // shown again once the current cell is displayed or is the top scrolled
                        // row.
                        if (CurrentCell.Displayed || (FirstDisplayedScrollingRowIndex == CurrentCell.RowIndex))
                        {
                            m_browseButton.Visible = true;
                            DisplayButton();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(String.Format(s_resources.GetString("BotlDataGridViewException"), e.Message, e.StackTrace));
            }
        }

        private void SizeChangedEventHandler(object sender, EventArgs arguments)
        {
            Trace.TraceInformation("ViewSizeChangedEventHandler");
            try
            {
                if (m_browseButton.Visible)
                {
                    DisplayButton();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(String.Format(s_resources.GetString("BotlDataGridViewException"), e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Enabled starts false, so the grid takes no input until a caller enables it.
        /// </summary>
        private void InitializeComponent(DataGridViewColumn[] columns)
        {
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Dock = System.Windows.Forms.DockStyle.Fill;

            // 
            // m_view
            // 
            this.Name = "m_view";
            this.Text = "Rules";

            // View characteristics.
            AutoGenerateColumns = false;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight; // Whole table
            BackgroundColor = System.Drawing.SystemColors.ControlLightLight; // Below the bottom row
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            BorderStyle = System.Windows.Forms.BorderStyle.None;
            AllowUserToOrderColumns = true;
            AllowUserToAddRows = true;
            AllowUserToResizeColumns = false;
            AllowUserToResizeRows = false;
            AllowUserToDeleteRows = true;
            RowHeadersVisible = true;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Enabled = false;

            RowsDefaultCellStyle.BackColor = System.Drawing.Color.White;
            AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.White;
            foreach (DataGridViewColumn column in columns)
            {
                Columns.Add(column);
            }

            CreateButton();
        }

        private void CreateButton()
        {
            // The button is a child control of the grid, so its Location uses grid client
            // coordinates, the same ones GetCellDisplayRectangle returns. It stays hidden until an
            // edit in the button column begins.
            m_browseButton = new System.Windows.Forms.Button();
            m_browseButton.Name = "BrowseButton";
            m_browseButton.Text = "...";
            m_browseButton.Font = new System.Drawing.Font("Segoe UI", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            m_browseButton.Click += new EventHandler(this.ButtonClick);
            m_browseButton.Parent = this;
            m_browseButton.Width = 20;
            m_browseButton.Height = 18;
            m_browseButton.UseVisualStyleBackColor = true;
            m_browseButton.Visible = false;
            m_browseButton.Enabled = true;
        }

        private void ButtonClick(object sender, EventArgs arguments)
        {
            try
            {
                if (BrowseButtonClick != null)
                {
                    BrowseButtonClick(sender, arguments);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(String.Format(s_resources.GetString("BotlDataGridViewException"), e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Places the button inside the right edge of the current cell, or hides it when the cell's
        /// top lies within one row height of the grid's top. A cell that is not displayed gives an
        /// empty rectangle with Y 0, and since 0 + 1 is below the row height, the button is hidden.
        /// </summary>
        private void DisplayButton()
        {
            try
            {
                if ((CurrentCell != null) && (CurrentCell.Value != null))
                {
                    Trace.TraceInformation("Current cell value is " + CurrentCell.Value.ToString());
                }

                System.Drawing.Rectangle rectangle = GetCellDisplayRectangle(CurrentCell.ColumnIndex, CurrentCell.RowIndex, false);
                if ((rectangle.Y + 1) < (Rows[0].Height))
                {
                   CloakButton();
                   return;
                }
                Trace.TraceInformation("Cell display rectangle " + rectangle.ToString());

                DpiScale scale;
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(Handle))
                    scale = new DpiScale(graphics);

                // At 96 DPI, a cell at X 100 that is 150 wide puts the 20-pixel button at X 225,
                // which leaves 5 pixels to the cell's right edge. At 144 DPI the offset becomes
                // ScaleX(25) = 37.
                m_browseButton.Location = new System.Drawing.Point(rectangle.X + rectangle.Width - scale.ScaleX(25), rectangle.Y + scale.ScaleY(1));

                m_browseButton.Visible = true;
                m_browseButton.Invalidate();
            }
            catch (Exception e)
            {
                Trace.TraceError(String.Format(s_resources.GetString("BotlDataGridViewException"), e.Message, e.StackTrace));
            }
        }

        private void CloakButton()
        {
            Trace.TraceInformation("CloakButton");
            m_browseButton.Visible = false;
            m_browseButton.Invalidate();
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr handle, string appName, string subIdList);

        private bool IsScrollBarDisplayed()
        {
            // Estimates how many rows fit, using integer division. For example, a 200-pixel area
            // with 22-pixel rows gives 9, so 9 or more rows count as a scrollbar. Rows.Count
            // includes the new-row line the grid shows for adding rows.
            int displayedRows = DisplayRectangle.Height / RowTemplate.Height;

            Trace.TraceInformation("nbRows displayed = " + displayedRows.ToString() + " count " + this.Rows.Count.ToString());
            return ((Rows.Count) > (displayedRows - 1));
        }

        /// <summary>
        /// Setting the Explorer theme needs a window handle, so it runs after the base creates one,
        /// and again each time the handle is recreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SetWindowTheme(Handle, "Explorer", null);
        }

        /// <summary>
        /// Shared by all instances. The exception format string receives the message and the stack
        /// trace as its two arguments.
        /// </summary>
        private static System.ComponentModel.ComponentResourceManager s_resources = new System.ComponentModel.ComponentResourceManager(typeof(TimeTraveler));

        // Private members.
        private int m_buttonColumnIndex;
        /// <summary>
        /// True from the start to the end of an edit in the button column.
        /// </summary>
        private Boolean m_editMode;
        private Button m_browseButton;
        private MessagePublisher m_publisher;
        // Whether the scrollbar is displayed or not.
        private Boolean m_isScrollbarDisplayed;
    }
}
