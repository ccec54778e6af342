/*
 * Builds the general settings page: a filling panel holding product, settings and activation
 * sections, an auto-load check box and an activation button, with gray separator lines drawn on
 * paint. The constructor creates the resource manager before the tracer that reads from it, builds
 * the controls, and then attaches the event handlers. It finally asks the ITimeTraveler for the
 * activation state and writes it into the activation label. Handler failures are logged rather
 * than rethrown, and out-of-memory failures are dropped silently.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows.Forms;

namespace TimeTraveler
{
	/// <summary>
	/// Configuration control for general TimeTraveler options.
	/// </summary>
	internal class GeneralConfigurationControl : Control
	{
		/// <summary>
		/// Fills the control and parents every other child; its Paint handler draws the section
		/// separators.
		/// </summary>
		private Panel m_panel;
		private Button m_activationButton;
		private CheckBox m_autoLoadBox;
		private Label m_productLabel;
		private Label m_versionLabel;
		private Label m_copyrightLabel;
		private Label m_settings;
		private Label m_activation;
		private Label m_activationLabel;
		private ComponentResourceManager m_resources;
		/// <summary>
		/// Supplies the activation state and opens the activation form.
		/// </summary>
		private ITimeTraveler m_iTimeTraveler;
		private MessagePublisher m_publisher;
		private Tracer m_tracer;	// ensure the tracer is instantiated after resource manager
		/// <summary>
		/// Light gray, 204 on each channel, used for the separator lines.
		/// </summary>
		private Color m_lineGray = Color.FromArgb (204, 204, 204);

		public GeneralConfigurationControl (TraceForm traceForm, ITimeTraveler iTimeTraveler, MessagePublisher publisher)
		{
			m_resources = new ComponentResourceManager (typeof (TimeTraveler));
			m_iTimeTraveler = iTimeTraveler;
			m_publisher = publisher;
			m_tracer = new Tracer (m_resources.GetString ("ProductName"), traceForm);

			InitializeComponent ();

			// Handlers are attached only after InitializeComponent, so the Checked value set there
			// raises no CheckedChanged and triggers no toggle.
			m_panel.Paint += new PaintEventHandler (PanelPaint);
			m_autoLoadBox.CheckedChanged += new EventHandler (AutoLoadBoxCheckedChanged);
			m_activationButton.Click += new EventHandler (ActivationButtonClick);

			ZenbeRix.ActivationState state;
			DateTime expirationTime;
			// The state is read only after the controls exist, because it is written into
			// m_activationLabel, replacing the placeholder set there.
			m_iTimeTraveler.GetActivationState (out state, out expirationTime);
			m_activationLabel.Text = ToString (state, expirationTime);
		}

		/// <summary>
		/// Maps each activation state to label text. Only Trial shows the expiration time, and
		/// Unknown or any unlisted value gives the unknown message.
		/// </summary>
		private static string ToString (ZenbeRix.ActivationState state, DateTime expirationTime)
		{
			switch (state)
			{
				case ZenbeRix.ActivationState.Activated:
					return "TimeTraveler is activated";

				case ZenbeRix.ActivationState.Deactivated:
					return "TimeTraveler is deactivated";

				case ZenbeRix.ActivationState.Dormant:
					return "TimeTraveler trial period has expired";

				case ZenbeRix.ActivationState.Trial:
					return "TimeTraveler is activated until " + expirationTime.ToString ();

				case ZenbeRix.ActivationState.Unknown:
				default:
					return "TimeTraveler activition state is unknown";
			}
		}

		#region Event Handlers ------------------------------------------------
		[SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Exceptions simply recorded in the debug log.")]
		private void ActivationButtonClick (object sender, EventArgs arguments)
		{
			try
			{
				// The publisher is looked up three parents above this control; if that ancestor is
				// not a MessagePublisher, null is passed.
				m_iTimeTraveler.SpawnActivationForm (Parent.Parent.Parent as MessagePublisher);
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)	// exceptions are safely logged
			{
				// Failures go both to trace output and to the Windows event log, with the product
				// name as the source.
				string message = string.Format (m_resources.GetString ("LogException"), e.ToString ());
				Trace.TraceError (message);
				EventLog.WriteEntry (m_resources.GetString ("ProductName"), message, EventLogEntryType.Error);
			}
		}

		// Anti-aliased digit dimensions vary depending on screen DPI (which is controlled in the
		// Display control panel). This means offsets used to align UI elements in the properties
		// panel must be recalculated when the DPI varies. The code seems to work at 96 and 120 DPI
		// but there may be more problems lurking around. 
		[SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Exceptions simply recorded in the debug log.")]
		private void PanelPaint (object sender, PaintEventArgs arguments)
		{
			try
			{
				Graphics g = arguments.Graphics;
				DpiScale dpi = new DpiScale (g);

				// Separators span the panel's client area, inset 30 units from the left and 15
				// from the right, each scaled by the DPI.
				Rectangle bounds = m_panel.ClientRectangle;
				using (Pen pen = new Pen (m_lineGray, 0.0f))
				{
					pen.Alignment = PenAlignment.Outset;
					pen.DashStyle = DashStyle.Solid;

					bounds.Height -= dpi.ScaleY (2);	// sometimes we miss the pixel at the bottom
					// The three lines sit 20, 100 and 160 scaled units from the top, between each
					// heading placed at y 10, 90 and 150 and the content of its section.
					int y = bounds.Top + dpi.ScaleY (20);
					g.DrawLine (pen, new Point (bounds.X + dpi.ScaleX (30), y), new Point (bounds.Right	- dpi.ScaleX (15), y));

					y = bounds.Top + dpi.ScaleY (100);
					g.DrawLine (pen, new Point (bounds.X + dpi.ScaleX (30), y), new Point (bounds.Right	- dpi.ScaleX (15), y));

					y = bounds.Top + dpi.ScaleY (160);
					g.DrawLine (pen, new Point (bounds.X + dpi.ScaleX (30), y), new Point (bounds.Right	- dpi.ScaleX (15), y));
				}
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)	// exceptions shouldn't happen but if we throw the CLR will kill the app
			{
				string message = string.Format (m_resources.GetString ("LogException"), e.ToString ());
				Trace.TraceError (message);
				EventLog.WriteEntry (m_resources.GetString ("ProductName"), message, EventLogEntryType.Error);
			}
		}

		[SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Exceptions displayed with trace form or message box.")]
		private void AutoLoadBoxCheckedChanged (object sender, EventArgs arguments)
		{
			try
			{
				// Toggle flips the stored setting instead of reading Checked, so it relies on the
				// box having started in sync with AutoLoadEnabled.
				AutoLoad.Toggle ();
			}
			catch (OutOfMemoryException)
			{
			}
			catch (Exception e)
			{
				// Errors here go through the tracer with the message and stack trace, not to the
				// event log as in the other handlers.
				m_tracer.Log (string.Format (m_resources.GetString ("LogException"), e.Message), e.StackTrace, Tracer.TraceType.Error);
			}
		}
		#endregion

		#region Private Methods (visual studio generated code) ----------------
		/// <summary>
		/// Only the panel is added to Controls directly; every other child joins the panel by
		/// setting its Parent.
		/// </summary>
		private void InitializeComponent ()
		{
			m_panel = new System.Windows.Forms.Panel ();
			m_activationButton = new System.Windows.Forms.Button ();
			m_autoLoadBox = new System.Windows.Forms.CheckBox ();
			m_productLabel = new System.Windows.Forms.Label ();
			m_versionLabel = new System.Windows.Forms.Label ();
			m_copyrightLabel = new System.Windows.Forms.Label ();
			m_settings = new System.Windows.Forms.Label ();
			m_activation = new System.Windows.Forms.Label ();
			m_activationLabel = new System.Windows.Forms.Label ();

			Controls.Add (m_panel);

			m_panel.BackColor = System.Drawing.SystemColors.ControlLightLight;
			m_panel.Dock = System.Windows.Forms.DockStyle.Fill;
			m_panel.Name = "m_panel";
			m_panel.Padding = new System.Windows.Forms.Padding (15, 15, 15, 15);

			m_productLabel.Parent = m_panel;
			m_productLabel.Text = "TimeTraveler";
			m_productLabel.Text += " version";
			m_productLabel.Name = "m_productName";
			m_productLabel.Location = new System.Drawing.Point (20, 10);
			m_productLabel.AutoSize = true;
			m_productLabel.Padding = new System.Windows.Forms.Padding (0);

			m_versionLabel.Parent = m_panel;
			m_versionLabel.Text = "TimeTraveler version 1.4.1.38"; 
			m_versionLabel.Name = "m_versionLabel";
			m_versionLabel.Location = new System.Drawing.Point (50, 40);
			m_versionLabel.AutoSize = true;

			m_copyrightLabel.Parent = m_panel;
			m_copyrightLabel.Text = "© Fabrikam Software.  All rights reserved.";
			m_copyrightLabel.Name = "m_copyrightLabel";
			m_copyrightLabel.Location = new System.Drawing.Point (50, 60);
			m_copyrightLabel.AutoSize = true;

			m_settings.Parent = m_panel;
			m_settings.Text = "TimeTraveler settings";
			m_settings.Name = "m_settings";
			m_settings.Location = new System.Drawing.Point (20, 90);
			m_settings.AutoSize = true;
			m_settings.Padding = new System.Windows.Forms.Padding (0);

			m_autoLoadBox.Parent = m_panel;
			m_autoLoadBox.Location = new System.Drawing.Point (50, 120);
			m_autoLoadBox.Text = "Load TimeTraveler automatically";
			m_autoLoadBox.Name = "m_autoLoadBox";
			m_autoLoadBox.AutoSize = true;
			// The starting state mirrors the stored auto-load setting, which the change handler
			// later toggles.
			m_autoLoadBox.Checked = AutoLoad.AutoLoadEnabled ();

			m_activation.Parent = m_panel;
			m_activation.Text = "TimeTraveler activation";
			m_activation.Name = "m_activation";
			m_activation.Location = new System.Drawing.Point (20, 150);
			m_activation.AutoSize = true;
			m_activation.Padding = new System.Windows.Forms.Padding (0);

			m_activationLabel.Parent = m_panel;
			m_activationLabel.Text = "TimeTraveler is activated until " + DateTime.Now.ToString();
			m_activationLabel.Name = "m_activationLabel";
			m_activationLabel.Location = new System.Drawing.Point (50, 180);
			m_activationLabel.AutoSize = true;

			m_activationButton.Parent = m_panel;
			m_activationButton.Size = new System.Drawing.Size (70, 25);
			m_activationButton.UseVisualStyleBackColor = true;
			m_activationButton.Location = new System.Drawing.Point (50, 210);
			// The button caption comes from resources, unlike the fixed label texts above.
			m_activationButton.Text = m_resources.GetString ("Activation");
			m_activationButton.Name = "m_activationButton";
			m_activationButton.Padding = new System.Windows.Forms.Padding (0);
			m_activationButton.Enabled = true;

			// The font is set last on the control itself; children that do not set their own font
			// take it from here.
			this.Font = new System.Drawing.Font ("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
		}
		#endregion
	}
}
