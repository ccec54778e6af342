/*
 * Shows a yes/no confirmation dialog with a warning picture and a message. The constructor stores
 * the message, builds and sizes the layout from it, then creates a DpiScale from the window's
 * Graphics and wires both buttons, whose handlers set DialogResult. Images and strings come from
 * one resource manager shared by all instances.
 */
using System.Drawing;
using System.ComponentModel;
using System;
using System.Windows.Forms;

namespace TimeTraveler
{
    internal class ConfirmationBox : Form
    {
        TableLayoutPanel m_backPanel;
        PictureBox m_picture;
        Label m_messageLabel;
        Button m_yesButton;
        Button m_noButton;
        Font m_font = new Font("Segoe UI", 9.0F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
        string m_message;
        DpiScale m_dpiScale;
        static ComponentResourceManager s_resources;

        public ConfirmationBox(string message)
        {
            m_message = message;
            // InitializeComponent reads m_message for the label text, so the message must be
            // stored before this call.
            InitializeComponent();
            // Reading Handle creates the window if it does not exist yet, so a Graphics can be
            // taken from it for DPI scaling.
            Graphics graphics = Graphics.FromHwnd(this.Handle);
            m_dpiScale = new DpiScale(ref graphics);
            m_yesButton.Click += new EventHandler(YesButtonClick);
            m_noButton.Click += new EventHandler(NoButtonClick);
        }

        void YesButtonClick(object sender, EventArgs arguments)
        {
            // On a form shown with ShowDialog, setting DialogResult closes it and hands this value
            // back to the caller.
            this.DialogResult = DialogResult.Yes;
        }

        void NoButtonClick(object sender, EventArgs arguments)
        {
            this.DialogResult = DialogResult.No;
        }

        /// <summary>
        /// Lays out a three-column, two-row table with the picture top left, the message across the
        /// other two columns and the buttons below. Example: a message 500 pixels wide gives a
        /// client width of 500 * 100 / 82 + 1 = 610.
        /// </summary>
        void InitializeComponent()
        {
            this.m_backPanel = new System.Windows.Forms.TableLayoutPanel();
            this.m_picture = new System.Windows.Forms.PictureBox();
            this.m_messageLabel = new System.Windows.Forms.Label();
            this.m_yesButton = new System.Windows.Forms.Button();
            this.m_noButton = new System.Windows.Forms.Button();
            this.m_backPanel.SuspendLayout();
            this.m_picture.SuspendLayout();
            this.m_messageLabel.SuspendLayout();
            this.m_yesButton.SuspendLayout();
            this.m_noButton.SuspendLayout();
            this.SuspendLayout();

            this.m_backPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_backPanel.AutoSize = true;
            this.m_backPanel.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.m_backPanel.Parent = this;
            this.m_backPanel.ColumnCount = 3;
            this.m_backPanel.RowCount = 2;
            this.m_backPanel.ForeColor = System.Drawing.Color.Black;
            this.m_backPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            this.m_backPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            var columnStyle1 = new ColumnStyle();
            columnStyle1.SizeType = SizeType.Percent;
            columnStyle1.Width = 18.0F;
            this.m_backPanel.ColumnStyles.Add(columnStyle1);
            var columnStyle2 = new ColumnStyle();
            columnStyle2.SizeType = SizeType.Percent;
            columnStyle2.Width = 67.0F;
            this.m_backPanel.ColumnStyles.Add(columnStyle2);
            var columnStyle3 = new ColumnStyle();
            columnStyle3.SizeType = SizeType.Percent;
            columnStyle3.Width = 15.0F;
            this.m_backPanel.ColumnStyles.Add(columnStyle3);

            this.m_picture.Margin = new System.Windows.Forms.Padding(10, 10, 10, 10);
            this.m_picture.Image = ((Image)(s_resources.GetObject("Warning_42x42")));
            this.m_backPanel.Controls.Add(this.m_picture, 0, 0);

            this.m_messageLabel.AutoSize = true;
            this.m_messageLabel.Font = this.m_font;
            this.m_messageLabel.ForeColor = System.Drawing.Color.Black;
            this.m_messageLabel.Text = m_message;
            this.m_messageLabel.Margin = new Padding(0, 10, 0, 0);
            this.m_backPanel.Controls.Add(this.m_messageLabel);
            this.m_backPanel.SetColumnSpan(this.m_messageLabel, 2);

            this.m_yesButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.m_yesButton.Font = this.m_font;
            this.m_yesButton.Size = new System.Drawing.Size(50, 23);
            this.m_yesButton.Text = s_resources.GetString("Yes");
            this.m_yesButton.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.m_yesButton.UseVisualStyleBackColor = true;
            this.m_yesButton.Margin = new Padding(10, 10, 5, 10);
            this.m_backPanel.Controls.Add(this.m_yesButton, 1, 1);

            this.m_noButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.m_noButton.Font = this.m_font;
            this.m_noButton.Size = new System.Drawing.Size(50, 23);
            this.m_noButton.Text = s_resources.GetString("No");
            this.m_noButton.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.m_noButton.UseVisualStyleBackColor = true;
            this.m_noButton.Margin = new Padding(5, 10, 10, 10);
            this.m_backPanel.Controls.Add(this.m_noButton, 2, 1);

            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TabStop = true;

            // The message spans the last two columns (82% of the width) of the first row (60% of
            // the height, below its top margin of 10): a longer one widens or heightens the form.
            Size messageSize = TextRenderer.MeasureText(m_message, m_font);

            this.ClientSize = new System.Drawing.Size(Math.Max(420, messageSize.Width * 100 / 82 + 1), Math.Max(140, (messageSize.Height + 10) * 100 / 60 + 1));
            this.AutoSize = false;
            this.Controls.Add(this.m_backPanel);
            this.Font = this.m_font;
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(s_resources.GetObject("TimeTraveler_100x100_Transparent1")));
            this.Name = s_resources.GetString("ConfirmationBox");
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = s_resources.GetString("ProductName");

            this.m_backPanel.ResumeLayout(false);
            this.m_picture.ResumeLayout(false);
            this.m_messageLabel.ResumeLayout(false);
            this.m_noButton.ResumeLayout(false);
            this.m_yesButton.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        int DpiScaleX(int X)
        {
            // Before the constructor sets m_dpiScale, values pass through unscaled.
            if (m_dpiScale == null)
            {
                return X;
            }
            else
            {
                return m_dpiScale.ScaleX(X);
            }
        }

        int DpiScaleY(int Y)
        {
            if (m_dpiScale == null)
            {
                return Y;
            }
            else
            {
                return m_dpiScale.ScaleY(Y);
            }
        }

        static ConfirmationBox()
        {
            // Runs before any instance is built, because InitializeComponent reads images and
            // strings from s_resources.
            s_resources = new ComponentResourceManager(typeof(TimeTraveler));
        }
    }
}
