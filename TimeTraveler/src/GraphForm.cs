using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;

namespace TimeTraveler
{
	public class GraphForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private Dictionary<DateTime, ulong> m_data;
		private ZedGraph.ZedGraphControl m_graphControl;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			AutoScaleMode = AutoScaleMode.Font;
			Text = "GraphForm";
			Size = new System.Drawing.Size(600, 400);
		}

		public GraphForm(string timeId, Dictionary<DateTime, ulong> data)
		{
			m_data = data;
			InitializeComponent();
			m_graphControl = new ZedGraph.ZedGraphControl();
			Controls.Add(m_graphControl);
			m_graphControl.Dock = DockStyle.Fill;

			ZedGraph.GraphPane graphPane = m_graphControl.GraphPane;
			ZedGraph.PointPairList pointPairList = new ZedGraph.PointPairList();
			double minUnitBytes = double.MaxValue;
			string axisUnit = "";
			foreach (KeyValuePair<DateTime, ulong> pair in m_data) {
				double scaledSize;
				string unitName;
				double unitBytes;
				ConversionUtilities.FormatSize(pair.Value, out scaledSize, out unitName, out unitBytes);
				// The smallest divisor over all readings sets the one unit for the axis. With no
				// data, minUnitBytes stays double.MaxValue and the unit stays empty.
				if (unitBytes < minUnitBytes) {
					minUnitBytes = unitBytes;
					axisUnit = unitName;
				}
			}
			double scaledValue = 0;
			foreach (KeyValuePair<DateTime, ulong> pair in m_data) {
				if (pair.Value != ulong.MaxValue) {
					// Times are OLE Automation dates, as the Date axis expects.
					double time = pair.Key.ToOADate();
					scaledValue = pair.Value / minUnitBytes;
					pointPairList.Add(time, scaledValue);
				}
			}
			// A single reading is repeated at the current time so a line appears. This is skipped
			// when that reading is zero or equal to ulong.MaxValue, since scaledValue stays 0.
			if (m_data.Count == 1 && scaledValue != 0) // add the future data point
			{
				double time = DateTime.Now.ToOADate();
				pointPairList.Add(time, scaledValue);
			}
			graphPane.Title.Text = "Shadow Copy of ";
			graphPane.Title.Text += timeId;

			graphPane.XAxis.Title.Text = "Time";
			graphPane.YAxis.Title.Text = "Size (";
			graphPane.YAxis.Title.Text += axisUnit;
			graphPane.YAxis.Title.Text += ")";
			string dateFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
			// Only the first run of 'y' is removed, with one separator before it. "M/d/yyyy"
			// becomes "M/d", but "yyyy-MM-dd" keeps its leading dash as "-MM-dd".
			int index = dateFormat.IndexOf('y'); // just remove the year part
			if (index != -1) {
				// and extra separators
				if (index > 0
					&& !char.IsLetter(dateFormat[index - 1])
					&& dateFormat[index - 1] != ' ') {
					index--;
				}
				int end = index + 1;
				while (end < dateFormat.Length && dateFormat[end] == 'y') {
					end++;
				}
				dateFormat = dateFormat.Remove(index, end - index);
			}
			string timeFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
			graphPane.XAxis.Scale.Format = dateFormat + " " + timeFormat;

			graphPane.Legend.IsVisible = false;

			ZedGraph.LineItem curve = graphPane.AddCurve("label",
				pointPairList, System.Drawing.Color.Red, ZedGraph.SymbolType.Circle);
			curve.Line.Width = 2.0F;
			curve.Line.IsAntiAlias = true;
			curve.Symbol.Fill = new ZedGraph.Fill(System.Drawing.Color.White);
			curve.Symbol.Size = 7;
			graphPane.Chart.Fill = new ZedGraph.Fill(System.Drawing.Color.White,
				 System.Drawing.Color.FromArgb(255, System.Drawing.Color.Azure), 45F);
			graphPane.XAxis.Type = ZedGraph.AxisType.Date;
			// Leaves headroom above the highest point.
			graphPane.YAxis.Scale.MaxGrace = 0.2;
			m_graphControl.AxisChange();
		}
	}
}
