namespace TimeTraveler
{
    partial class TraceForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TraceForm));
            this.serviceController1 = new System.ServiceProcess.ServiceController();
            this.m_view = new System.Windows.Forms.DataGridView();
            this.Id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Severity = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SourceLocation = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Message = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.m_view)).BeginInit();
            this.SuspendLayout();
            // 
            // m_view
            // 
            this.m_view.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_view.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Id,
            this.Severity,
            this.SourceLocation,
            this.Message});
            this.m_view.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_view.Location = new System.Drawing.Point(0, 0);
            this.m_view.Name = "m_view";
            this.m_view.ReadOnly = true;
            this.m_view.Size = new System.Drawing.Size(284, 264);
            this.m_view.TabIndex = 0;
            this.m_view.UseWaitCursor = true;
            // 
            // Id
            // 
            this.Id.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.Id.HeaderText = "Id";
            this.Id.Name = "Id";
            this.Id.ReadOnly = true;
            this.Id.Width = 50;
            // 
            // Severity
            // 
            this.Severity.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.ColumnHeader;
            this.Severity.HeaderText = "Severity";
            this.Severity.Name = "Severity";
            this.Severity.ReadOnly = true;
            this.Severity.Width = 70;
            // 
            // SourceLocation
            // 
            this.SourceLocation.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.SourceLocation.FillWeight = 200F;
            this.SourceLocation.HeaderText = "Location";
            this.SourceLocation.Name = "SourceLocation";
            this.SourceLocation.ReadOnly = true;
            this.SourceLocation.Width = 200;
            // 
            // Message
            // 
            this.Message.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Message.HeaderText = "Trace";
            this.Message.Name = "Message";
            this.Message.ReadOnly = true;
            // 
            // TraceForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.Controls.Add(this.m_view);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TraceForm";
            this.Text = "TraceForm";
            ((System.ComponentModel.ISupportInitialize)(this.m_view)).EndInit();
            this.ResumeLayout(false);
        }

        private System.ServiceProcess.ServiceController serviceController1;
        private System.Windows.Forms.DataGridView m_view;
        private System.Windows.Forms.DataGridViewTextBoxColumn Id;
        private System.Windows.Forms.DataGridViewTextBoxColumn Severity;
        private System.Windows.Forms.DataGridViewTextBoxColumn SourceLocation;
        private System.Windows.Forms.DataGridViewTextBoxColumn Message;
    }
}
