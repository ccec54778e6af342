using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TimeTraveler
{
	/// <summary>
	/// The content of the activation form: the e-mail address and product key, and the button that
	/// activates TimeTraveler with them, or deactivates it when the form was opened to deactivate.
	/// The outcome, a refusal included, is shown under the button.
	/// </summary>
	internal class ActivationControl : UserControl
	{
		private TextBox m_emailBox;
		private TextBox m_productKeyBox;
		private Button m_activationButton;
		private Label m_messageLabel;
		private bool m_deactivate;
		private ITimeTraveler m_activation;
		private ComponentResourceManager m_resources;
		private Tracer m_tracer;

		public ActivationControl (bool deactivate, string emailAddress, string productKey, ITimeTraveler activation, ref TraceForm traceForm)
		{
			m_deactivate = deactivate;
			m_activation = activation;
			m_resources = new ComponentResourceManager (typeof (TimeTraveler));
			m_tracer = new Tracer (m_resources.GetString ("ProductName"), traceForm);

			InitializeComponent ();

			m_emailBox.Text = emailAddress;
			m_productKeyBox.Text = productKey;
			// Deactivation is for the address and key TimeTraveler is activated with.
			m_emailBox.ReadOnly = deactivate;
			m_productKeyBox.ReadOnly = deactivate;
			m_activationButton.Text = deactivate ? "Deactivate" : "Activate";
			m_activationButton.Click += new EventHandler (ActivationButtonClick);
		}

		private void ActivationButtonClick (object sender, EventArgs arguments)
		{
			string email = m_emailBox.Text.Trim ();
			string productKey = m_productKeyBox.Text.Trim ();
			if (email.Length == 0 || productKey.Length == 0)
			{
				ShowMessage ("Enter the e-mail address and the product key.", true);
				return;
			}

			Cursor = Cursors.WaitCursor;
			try
			{
				// Both throw with the service's message when it refuses.
				if (m_deactivate)
				{
					m_activation.Deactivate (email, productKey);
				}
				else
				{
					m_activation.Activate (email, productKey);
				}
				ShowMessage (m_deactivate ? "TimeTraveler is deactivated" : "TimeTraveler is activated", false);
				m_activationButton.Enabled = false;
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				ShowMessage (e.Message, true);
				m_tracer.Log (string.Format (m_resources.GetString ("LogException"), e.Message), e.StackTrace, Tracer.TraceType.Error);
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		private void ShowMessage (string message, bool error)
		{
			m_messageLabel.ForeColor = error ? Color.DarkRed : SystemColors.ControlText;
			m_messageLabel.Text = message;
		}

		private void InitializeComponent ()
		{
			TableLayoutPanel layout = new TableLayoutPanel ();
			Label titleLabel = new Label ();
			Label emailLabel = new Label ();
			Label productKeyLabel = new Label ();
			m_emailBox = new TextBox ();
			m_productKeyBox = new TextBox ();
			m_activationButton = new Button ();
			m_messageLabel = new Label ();

			SuspendLayout ();
			layout.Dock = DockStyle.Fill;
			layout.Padding = new Padding (15);
			layout.ColumnCount = 2;
			layout.ColumnStyles.Add (new ColumnStyle (SizeType.AutoSize));
			layout.ColumnStyles.Add (new ColumnStyle (SizeType.Percent, 100F));

			titleLabel.AutoSize = true;
			titleLabel.Font = new Font ("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
			titleLabel.Text = m_deactivate ? "Deactivate TimeTraveler" : "Activate TimeTraveler";
			titleLabel.Margin = new Padding (0, 0, 0, 15);
			layout.Controls.Add (titleLabel, 0, 0);
			layout.SetColumnSpan (titleLabel, 2);

			emailLabel.AutoSize = true;
			emailLabel.Anchor = AnchorStyles.Left;
			emailLabel.Text = "E-mail address:";
			layout.Controls.Add (emailLabel, 0, 1);
			m_emailBox.Name = "m_emailBox";
			m_emailBox.Dock = DockStyle.Fill;
			layout.Controls.Add (m_emailBox, 1, 1);

			productKeyLabel.AutoSize = true;
			productKeyLabel.Anchor = AnchorStyles.Left;
			productKeyLabel.Text = "Product key:";
			layout.Controls.Add (productKeyLabel, 0, 2);
			m_productKeyBox.Name = "m_productKeyBox";
			m_productKeyBox.Dock = DockStyle.Fill;
			layout.Controls.Add (m_productKeyBox, 1, 2);

			m_activationButton.Name = "m_activationButton";
			m_activationButton.AutoSize = true;
			m_activationButton.Anchor = AnchorStyles.Right;
			m_activationButton.Margin = new Padding (0, 15, 0, 10);
			layout.Controls.Add (m_activationButton, 1, 3);

			m_messageLabel.Name = "m_messageLabel";
			m_messageLabel.Dock = DockStyle.Fill;
			m_messageLabel.AutoSize = true;
			layout.Controls.Add (m_messageLabel, 0, 4);
			layout.SetColumnSpan (m_messageLabel, 2);

			Controls.Add (layout);
			BackColor = SystemColors.ControlLightLight;
			ResumeLayout (false);
		}
	}
}
