using System;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using System.ComponentModel;

namespace TimeTraveler
{
  public class ActivationForm: Form
  {
    static public int    s_nbInstances = 0;
    static ComponentResourceManager s_resources = new ComponentResourceManager(typeof(TimeTraveler));

    static Color s_lineGray = Color.FromArgb(160, 160, 160);

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent(bool deactivate, string emailAddress, string productKey, ITimeTraveler activation, ref TraceForm traceForm)
    {
       ComponentResourceManager resources = new ComponentResourceManager(typeof(ActivationForm));
       this.m_activationControl = new ActivationControl(deactivate, emailAddress, 
									productKey, activation, ref traceForm);
       this.Controls.Add(this.m_activationControl);
       this.m_activationControl.Dock = System.Windows.Forms.DockStyle.Fill;
       this.m_activationControl.Name = "m_activationControl";
       this.m_activationControl.Margin = new Padding(0, 0, 5, 0);
       this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
       this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
       this.MaximizeBox = true;
       this.ClientSize = new System.Drawing.Size(575, 350);
       this.MinimumSize = new System.Drawing.Size(575, 350);
       this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
       this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
       this.Name = "ActivationForm";
       this.Text = s_resources.GetString("ProductName") + " Activation";
	      
       this.ResumeLayout(false);

    }
    System.ComponentModel.IContainer components;
    ActivationControl m_activationControl;
    ITimeTraveler m_activation;
    bool          m_deactivate;
    Tracer m_tracer;

    public ActivationForm(bool deactivate, string emailAddress, string productKey, ITimeTraveler activation, ref TraceForm traceForm)
    {
      s_nbInstances++;
      m_deactivate = deactivate;
      m_activation = activation;
      m_tracer = new Tracer(s_resources.GetString("ProductName"), traceForm);
      this.InitializeComponent(deactivate, emailAddress, productKey, activation, ref traceForm);
      this.Disposed += new EventHandler(ActivationFormDisposed);
    }

    public void ActivationFormDisposed(object sender, EventArgs arguments)
    {
      s_nbInstances--;
    }

 }

}
