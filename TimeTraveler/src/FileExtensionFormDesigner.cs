/*
 * Lays out the picker: the list spans both table columns above a fixed 45-pixel row holding
 * Select, which starts disabled, and Cancel.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TimeTraveler
{
    partial class FileExtensionForm
    {
        private TableLayoutPanel m_panel;
        private ListView m_list;
        private Button m_cancelButton;
        private Button m_selectButton;

        /// <summary>
        /// MultiSelect is set twice; the later true takes effect.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_panel = new TableLayoutPanel();
            this.m_list = new ListView();
            this.m_cancelButton = new Button();
            this.m_selectButton = new Button();
            this.m_panel.SuspendLayout();
            this.SuspendLayout();
            //
            // FileExtensionForm
            //
            this.Controls.Add(this.m_panel);
            //
            // m_panel
            //
            this.m_panel.Name = "m_panel";
            this.m_panel.BackColor = System.Drawing.SystemColors.ControlLight;
            this.m_panel.Dock = DockStyle.Fill;
            this.m_panel.RowCount = 2;
            this.m_panel.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.m_panel.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 45F));
            this.m_panel.ColumnCount = 2;
            this.m_panel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.m_panel.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 90F));
            this.m_panel.TabIndex = 0;
            //
            // m_list
            //
            this.m_panel.Controls.Add(this.m_list,0,0);
            this.m_panel.SetColumnSpan(this.m_list, 2);
            this.m_panel.BackColor = System.Drawing.SystemColors.Control;
            this.m_list.Dock = DockStyle.Fill;
            this.m_list.Name = "m_list";
            this.m_list.Font = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.m_list.MultiSelect = false;
            this.m_list.TabIndex = 0;

            // Size the list
            this.m_list.AutoSize = true;
            this.m_list.FullRowSelect = true;
            this.m_list.HeaderStyle = ColumnHeaderStyle.Clickable;
            this.m_list.View = View.Details;

            // Set up columns
            this.m_list.Columns.Add(s_resources.GetString("Name"), 140);
            this.m_list.Columns.Add(s_resources.GetString("Description"), 467);
            this.m_list.Sorting = SortOrder.Ascending;
            this.m_list.MultiSelect = true;
            //
            // m_selectButton
            //
            this.m_panel.Controls.Add(this.m_selectButton, 0, 1);
            this.m_selectButton.Name = "m_selectButton";
            this.m_selectButton.AutoSize = true;
            this.m_selectButton.TabIndex = 2;
            this.m_selectButton.Text = "Select";
            this.m_selectButton.UseVisualStyleBackColor = true;
            this.m_selectButton.Margin = new Padding(0, 0, 15, 10);
            this.m_selectButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.m_selectButton.Enabled = false;
            //
            // m_cancelButton
            //
            this.m_panel.Controls.Add(this.m_cancelButton, 1, 1);
            this.m_cancelButton.Name = "m_cancelButton";
            this.m_cancelButton.AutoSize = true;
            this.m_cancelButton.TabIndex = 1;
            this.m_cancelButton.Text = "Cancel";
            this.m_cancelButton.UseVisualStyleBackColor = true;
            this.m_cancelButton.Margin = new Padding(0, 0, 20, 10);
            this.m_cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            //
            // Form
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(650, 300);
            this.MaximizeBox = false;
            this.MaximumSize = this.ClientSize;
            this.MinimumSize = this.ClientSize;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Name = "FileExtensionForm";
            this.Text = s_resources.GetString("FileExtensionFormTitle");
            this.Icon = (Icon)s_resources.GetObject("TimeTravelerWindowIcon");
            this.Font = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.m_panel.ResumeLayout(false);
            
            this.ResumeLayout(false);
        }
    }
}
