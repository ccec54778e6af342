using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;

namespace TimeTraveler
{
    /// <summary>
    /// Simple form for displaying a message and a progress bar moving
    /// across the screen.
    /// </summary>
    public class ProgressForm : Form
    {
        /// <summary>
        /// Shared by all instances; the window title is read from it as the resource string named
        /// TimeTraveler.
        /// </summary>
        static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(ProgressForm));
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private Label m_messageLabel;
        private ProgressBar m_progressBar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent(string message, int width)
        {
            this.m_progressBar = new ProgressBar();

            m_messageLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // progressBar
            m_progressBar.Location = new Point(12, 35);
            m_progressBar.Name = "m_progressBar";
            m_progressBar.Size = new Size(width - 22, 13);
            m_progressBar.Style = ProgressBarStyle.Marquee;
            m_progressBar.TabIndex = 0;

            this.m_progressBar.BackColor = SystemColors.ControlLightLight;
            
            this.m_messageLabel.Location = new System.Drawing.Point(10, 10);
            this.m_messageLabel.Name = "m_message";
            this.m_messageLabel.Size = new System.Drawing.Size(100, 23);
            this.m_messageLabel.TabIndex = 0;
            this.m_messageLabel.Text = message;
            this.m_messageLabel.AutoSize = true;
            this.m_messageLabel.BackColor = SystemColors.ControlLightLight;
            // ProgressForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            this.BackColor = SystemColors.ControlLightLight;
            this.ClientSize = new System.Drawing.Size(width, 80);
            this.Controls.Add(this.m_messageLabel);
            this.Text = s_resources.GetString("TimeTraveler");
            this.Controls.Add(this.m_progressBar);
            this.Name = "ProgressForm";
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Create a new form with the specified message. The caller is responsible to
        /// Dispose the form.
        /// </summary>
        /// <param name="message">The message to display to the end-user</param>
        public ProgressForm(string message, int width)
        {
            // Width is the client width in pixels; the bar starts at x 12 and spans width - 22, so
            // 300 gives a 278-pixel bar with 10 pixels spare on the right.
            InitializeComponent(message, width);
        }

    }
}
