/*
 * Draws a volume's space usage as one vertical stacked bar with a colour legend and two measuring
 * brackets. Update copies the sizes from a VolumeInformation and invalidates the control. OnPaint
 * then lays out four segments from top to bottom: free space, future shadow space, shadow copy
 * space and file data, each sized by its bytes over the volume size. DrawRectangle paints each
 * segment and adds its legend row. DrawMarkerLines then draws the used-space bracket and the
 * maximum-shadow-space bracket. The DPI scale is created lazily on the first paint, so the scale
 * helpers return unscaled values until then.
 */
namespace TimeTraveler
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    internal class StoragePanel : Panel
    {
        /// <summary>
        /// Double.MinValue is the sentinel for "no temporary maximum", meaning the stored
        /// MaxForShadowCopiesSize is drawn in black. Values 0 and -1 hide the maximum bracket
        /// entirely.
        /// </summary>
        double m_tempMaxForShadowCopiesSize = Double.MinValue;

        double m_volumeSize;
        double m_freeSpaceAvailable;
        double m_maxForShadowCopiesSize;
        double m_allocatedForShadowCopiesSize;
        double m_occupiedByShadowCopiesSize;

        /// <summary>
        /// Stays null until the first OnPaint, because only then is a Graphics available to measure
        /// DPI.
        /// </summary>
        DpiScale m_dpiScale = null;
        int m_minimumHeightForRectangle;

        Font m_font = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point, 0);
        PictureBox pictureBox1;
        /// <summary>
        /// Counts the legend rows drawn during the current paint. OnPaint resets it and each
        /// DrawStringsInLegend call increments it, which places every entry one text row below the
        /// previous one.
        /// </summary>
        int m_nbLegendEntries;

        static System.ComponentModel.ComponentResourceManager s_resources =
          new System.ComponentModel.ComponentResourceManager(
            typeof(TimeTraveler));

        /// <summary>
        /// Describes one bar segment. When discontinuous is set, DrawRectangle draws it broken by a
        /// wavy gap and GetScale ignores it; strings holds the legend words.
        /// </summary>
        struct RectangleInfo
        {
            public Rectangle rectangle;
            public double nbBytes;
            public bool discontinuous;
            public bool augmented;
            public string[] strings;
        }

        public StoragePanel()
        {
            // m_dpiScale is still null here, so DpiScaleY returns 60 unscaled.
            m_minimumHeightForRectangle += DpiScaleY(60);

            // Together these two styles send all drawing through OnPaint and skip the separate
            // background erase; OnPaint fills the client area white itself.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        }

        public double VolumeSize
        {
            get
            {
                return m_volumeSize;
            }

            set
            {
                m_volumeSize = value;
            }
        }

        public double FreeSpaceAvailable
        {
            get
            {
                return m_freeSpaceAvailable;
            }

            set
            {
                m_freeSpaceAvailable = value;
            }
        }

        public double MaxForShadowCopiesSize
        {
            get
            {
                return m_maxForShadowCopiesSize;
            }

            set
            {
                m_maxForShadowCopiesSize = value;
            }
        }

        public double TempMaxForShadowCopiesSize
        {
            get
            {
                return m_tempMaxForShadowCopiesSize;
            }

            set
            {
                m_tempMaxForShadowCopiesSize = value;
            }
        }

        public double AllocatedForShadowCopiesSize
        {
            get
            {
                return m_allocatedForShadowCopiesSize;
            }

            set
            {
                m_allocatedForShadowCopiesSize = value;
            }
        }

        public double OccupiedByShadowCopiesSize
        {
            get
            {
                return m_occupiedByShadowCopiesSize;
            }

            set
            {
                m_occupiedByShadowCopiesSize = value;
            }
        }

        public void Update(TimeInformation.VolumeInformation volume)
        {
            VolumeSize = volume.m_volumeSize;
            FreeSpaceAvailable = volume.m_freeSpaceAvailable;
            MaxForShadowCopiesSize = volume.m_maxForShadowCopiesSize;
            // The temporary maximum is reset to its sentinel, so after each update the bracket
            // shows the stored maximum in black.
            TempMaxForShadowCopiesSize = Double.MinValue;
            OccupiedByShadowCopiesSize = volume.m_occupiedByShadowCopiesSize;
            AllocatedForShadowCopiesSize = volume.m_allocatedForShadowCopiesSize;
            // Invalidate only queues a repaint, and the new values are drawn by the next OnPaint.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs arguments)
        {
            try
            {
                Graphics graphics = arguments.Graphics;
                if (m_dpiScale == null)
                {
                    m_dpiScale = new DpiScale(graphics);
                }

                // Resetting the legend counter on each paint makes the legend start again at its
                // first row.
                m_nbLegendEntries = 0;
                Rectangle region = this.ClientRectangle;
                Brush backgroundBrush = Brushes.White;
                graphics.FillRectangle(backgroundBrush, region);
                Pen edgePen = new Pen(new SolidBrush(Color.FromArgb(145, 145, 145)));

                graphics.DrawLine(edgePen, region.Location, new Point(region.Left, region.Bottom));
                // The bar is 70 scaled pixels wide and 70% of the client height tall; left centres
                // it horizontally.
                Size graphicSize = new Size(DpiScaleX(70), (int)(0.7f * region.Height));

                int left = region.X + (region.Width - graphicSize.Width) / 2;
                // A zero volume size stops after the background and left edge are drawn, which
                // keeps every height computation below from dividing by zero.
                if (VolumeSize == 0)
                {
                    return;
                }

                RectangleInfo[] rectangles = new RectangleInfo[4];
                for (int i = 0; i < 4; i++)
                {
                    rectangles[i] = new RectangleInfo();
                    rectangles[i].rectangle = new Rectangle();
                    rectangles[i].discontinuous = false;
                    rectangles[i].augmented = false;
                }

                // free space available
                rectangles[0].rectangle.X = left;
                // The bar top sits 20% of the way into the vertical slack. For example, a client
                // height of 200 gives a 140-pixel bar, 60 pixels of slack and a top at Y+12.
                rectangles[0].rectangle.Y = region.Y + (int)((region.Height - graphicSize.Height) * 0.2);
                rectangles[0].nbBytes = FreeSpaceAvailable;
                // Height is proportional to the bytes. For example, 25 GB free on a 100 GB volume
                // with a 140-pixel bar gives 35 pixels.
                double height = (rectangles[0].nbBytes / VolumeSize) * graphicSize.Height;

                // A non-zero segment smaller than one pixel is raised to 1 pixel so it stays
                // visible. A zero-byte segment stays at height 0, and DrawRectangle later skips it
                // together with its legend entry.
                if ((height < 1) && (height > 0))
                {
                    height = 1;
                }

                rectangles[0].rectangle.Size = new Size(graphicSize.Width, (int)height);
                rectangles[0].strings = new string[2];
                rectangles[0].strings[0] = s_resources.GetString("Free");
                rectangles[0].strings[1] = s_resources.GetString("Space");

                // free space used by future shadow copies
                rectangles[1].rectangle.X = left;
                // Each segment starts at the previous segment's bottom. Because of truncation and
                // the one-pixel minimum, the stack can end a few pixels away from the full bar
                // height.
                rectangles[1].rectangle.Y = rectangles[0].rectangle.Bottom;
                // Future shadow space is the allocated shadow storage not yet occupied by shadow
                // copies.
                rectangles[1].nbBytes = AllocatedForShadowCopiesSize - OccupiedByShadowCopiesSize;
                height = (rectangles[1].nbBytes / VolumeSize) * graphicSize.Height;

                if ((height < 1) && (height > 0))
                {
                    height = 1;
                }

                rectangles[1].rectangle.Size = new Size(graphicSize.Width, (int)height);
                rectangles[1].strings = new string[3];
                rectangles[1].strings[0] = s_resources.GetString("Future");
                rectangles[1].strings[1] = s_resources.GetString("Shadow");
                rectangles[1].strings[2] = s_resources.GetString("Space");

                // space used by shadow copies
                rectangles[2].rectangle.X = left;
                rectangles[2].rectangle.Y = rectangles[1].rectangle.Bottom;
                rectangles[2].nbBytes = OccupiedByShadowCopiesSize;
                height = (rectangles[2].nbBytes / VolumeSize) * graphicSize.Height;
                if ((height < 1) && (height > 0))
                {
                    height = 1;
                }
                rectangles[2].rectangle.Size = new Size(graphicSize.Width, (int)height);
                rectangles[2].strings = new string[3];
                rectangles[2].strings[0] = s_resources.GetString("Shadow");
                rectangles[2].strings[1] = s_resources.GetString("Copies");
                rectangles[2].strings[2] = s_resources.GetString("Space");

                // space used by other files (of type data)
                rectangles[3].rectangle.X = left;
                rectangles[3].rectangle.Y = rectangles[2].rectangle.Bottom;
                // File data is whatever is left after free space and all allocated shadow storage
                // are taken away.
                rectangles[3].nbBytes = VolumeSize - FreeSpaceAvailable - AllocatedForShadowCopiesSize;
                height = (rectangles[3].nbBytes / VolumeSize) * graphicSize.Height;
                if ((height < 1) && (height > 0))
                {
                    height = 1;
                }
                rectangles[3].rectangle.Size = new Size(graphicSize.Width, (int)height);
                rectangles[3].strings = new string[3];
                rectangles[3].strings[0] = s_resources.GetString("File");
                rectangles[3].strings[1] = s_resources.GetString("Data");
                rectangles[3].strings[2] = s_resources.GetString("Space");

                // The order of these calls sets the legend order, because each call adds the next
                // legend row. The marker lines are drawn last so they lie on top of the bar.
                DrawRectangle(rectangles[0], Color.CornflowerBlue, ref graphics, graphicSize);
                DrawRectangle(rectangles[1], Color.Yellow, ref graphics, graphicSize);
                DrawRectangle(rectangles[2], Color.Lavender, ref graphics, graphicSize);
                DrawRectangle(rectangles[3], Color.Lime, ref graphics, graphicSize);
                DrawMarkerLines(ref rectangles, ref graphics, graphicSize);
            }
            catch (OutOfMemoryException)
            {
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.TraceError(exception.ToString());
                // Besides the trace output, the full exception text is written to the event log
                // under the "ProductName" source.
                System.Diagnostics.EventLog.WriteEntry(s_resources.GetString("ProductName"), exception.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Fills a segment and outlines it in black, then adds its legend row; a zero-height
        /// segment draws neither. A discontinuous segment is drawn as two closed shapes. The upper
        /// shape ends in a wave around Y+17 and the lower one starts at a matching wave around
        /// Y+22, leaving a wavy break near the top of the segment.
        /// </summary>
        void DrawRectangle(RectangleInfo rectangle, Color color, ref Graphics graphics, Size graphicSize)
        {
            if (rectangle.rectangle.Height == 0)
            {
                return;
            }

            int borderSize = 1;
            Pen outlinePen = new Pen(Brushes.Black, borderSize);
            SolidBrush fill = new SolidBrush(color);

            if (rectangle.discontinuous)
            {
                System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddLine(rectangle.rectangle.X, rectangle.rectangle.Y,
                                  rectangle.rectangle.X, rectangle.rectangle.Y + DpiScaleY(17));
                // Control points at 25% and 75% of the width, pulled to Y+4 and Y+30, bend the
                // curve between the two Y+17 ends into an S-shaped wave.
                path.AddBezier(rectangle.rectangle.X, rectangle.rectangle.Y + DpiScaleY(17),
                                     rectangle.rectangle.X + (int)(0.25 * rectangle.rectangle.Width), rectangle.rectangle.Y + DpiScaleY(4),
                                     rectangle.rectangle.X + (int)(0.75 * rectangle.rectangle.Width), rectangle.rectangle.Y + DpiScaleY(30),
                                     rectangle.rectangle.X + rectangle.rectangle.Width, rectangle.rectangle.Y + DpiScaleY(17));
                path.AddLine(rectangle.rectangle.X + rectangle.rectangle.Width, rectangle.rectangle.Y + DpiScaleY(17),
                                  rectangle.rectangle.X + rectangle.rectangle.Width, rectangle.rectangle.Y);
                path.AddLine(rectangle.rectangle.X + rectangle.rectangle.Width, rectangle.rectangle.Y,
                                  rectangle.rectangle.X, rectangle.rectangle.Y);
                graphics.FillPath(fill, path);
                graphics.DrawPath(outlinePen, path);
                path.Dispose();

                // The lower shape runs from the bottom-left corner up to the wave, across it, down
                // the right side and back along the bottom. Its wave is the upper one shifted 5
                // scaled pixels down, which leaves the white gap.
                path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddLine(rectangle.rectangle.X, rectangle.rectangle.Y + rectangle.rectangle.Height,
                                  rectangle.rectangle.X, rectangle.rectangle.Y + DpiScaleY(22));
                path.AddBezier(rectangle.rectangle.X, rectangle.rectangle.Y + DpiScaleY(22),
                                    rectangle.rectangle.X + (int)(0.25 * rectangle.rectangle.Width), rectangle.rectangle.Y + DpiScaleY(7),
                                    rectangle.rectangle.X + (int)(0.75 * rectangle.rectangle.Width), rectangle.rectangle.Y + DpiScaleY(35),
                                    rectangle.rectangle.X + rectangle.rectangle.Width, rectangle.rectangle.Y + DpiScaleY(22));
                path.AddLine(rectangle.rectangle.X + rectangle.rectangle.Width, rectangle.rectangle.Y + DpiScaleY(22),
                                  rectangle.rectangle.X + rectangle.rectangle.Width, rectangle.rectangle.Y + rectangle.rectangle.Height);
                path.AddLine(rectangle.rectangle.X + rectangle.rectangle.Width, rectangle.rectangle.Y + rectangle.rectangle.Height,
                                  rectangle.rectangle.X, rectangle.rectangle.Y + rectangle.rectangle.Height);
                graphics.FillPath(fill, path);
                graphics.DrawPath(outlinePen, path);
                path.Dispose();
            }
            else
            {
                graphics.FillRectangle(fill, rectangle.rectangle);
                graphics.DrawRectangle(outlinePen, rectangle.rectangle);
            }
            fill.Dispose();
            outlinePen.Dispose();

            DrawStringsInLegend(ref rectangle, ref graphics, graphicSize, color);
        }

        /// <summary>
        /// Draws one legend row: a 12 by 8 scaled colour swatch, followed by the segment's words
        /// joined by spaces, placed below the bar. The row height comes from measuring the first
        /// word.
        /// </summary>
        void DrawStringsInLegend(ref RectangleInfo rectangle, ref Graphics graphics, Size graphicSize, Color color)
        {
            if (rectangle.strings.Length == 0)
            {
                return;
            }
            Size size = TextRenderer.MeasureText(rectangle.strings[0], m_font);
            int left = this.ClientRectangle.X + (this.ClientRectangle.Width - graphicSize.Width) / 4;
            // The row top is the client bottom minus 90% of the vertical slack, plus (2 + rows
            // already drawn) text rows. For example, Bottom 200, Height 200, a 140-pixel bar and
            // 15-pixel text give 200 - 54 + 30 = 176 for the first row.
            int top = (int)(this.ClientRectangle.Bottom - (this.ClientRectangle.Height - graphicSize.Height) * 0.9 + (2 + m_nbLegendEntries) * size.Height);
            Rectangle legendRectangle = new Rectangle(left, top, DpiScaleX(12), DpiScaleY(8));
            graphics.FillRectangle(new SolidBrush(color), legendRectangle);
            Pen pen = new Pen(Brushes.Black);
            graphics.DrawRectangle(pen, legendRectangle);
            string combinedString = "";
            for (int k = 0; k < rectangle.strings.Length; k++)
            {
                if (k != 0)
                {
                    combinedString += " ";
                }
                combinedString += rectangle.strings[k];
            }
            // The text starts 18 unscaled pixels right of the swatch and is raised 5 pixels to
            // line up with it.
            graphics.DrawString(combinedString, m_font, Brushes.Black, new Point(left + 18, top - 5));
            m_nbLegendEntries++;
        }

        /// <summary>
        /// Centres strings vertically inside a rectangle. n is half the line count rounded up, and
        /// line k sits at middle + (k - n + 0.5) rows, so three lines with n = 2 land at -1.5, -0.5
        /// and +0.5 rows from the middle.
        /// </summary>
        void DrawStrings(string[] strings, bool discontinuity, Rectangle rectangle, ref Graphics graphics)
        {
            int n = strings.Length / 2;
            if ((strings.Length % 2) != 0)
            {
                n++;
            }
            Size size = TextRenderer.MeasureText(strings[0], m_font);
            int middle = rectangle.Height / 2;
            if (discontinuity)
            {
                // For a broken segment, if the first line would end above 42 scaled pixels from
                // the top, the middle is pushed down just enough that it ends there, keeping the
                // text below the wavy gap.
                int top = middle + (int)((0.5 - n) * size.Height);
                if (top + size.Height < DpiScaleY(42))
                {
                    middle += DpiScaleY(42) - top - size.Height;
                }
            }
            for (int k = 0; k < strings.Length; k++)
            {
                Size lineSize = TextRenderer.MeasureText(strings[k], m_font);
                int x = rectangle.X + (rectangle.Width - lineSize.Width) / 2;
                int y = rectangle.Y + (int)(middle + (k - n + 0.5) * lineSize.Height);
                graphics.DrawString(strings[k], m_font, Brushes.Black, new Point(x, y));
            }
        }

        /// <summary>
        /// Draws the left bracket for used space (volume size minus free space), spanning from the
        /// bar bottom up to the top of the future shadow segment. Then, unless the temporary
        /// maximum is 0 or -1, it draws the right bracket for the maximum shadow space. Both
        /// brackets are placed one quarter of the horizontal slack outside the bar. The formatted
        /// values are truncated to whole numbers.
        /// </summary>
        void DrawMarkerLines(ref RectangleInfo[] rectangles, ref Graphics graphics, Size graphicSize)
        {
            Rectangle region = this.ClientRectangle;
            int left = region.X + (region.Width - graphicSize.Width) / 2;
            int shift = (region.Width - graphicSize.Width) / 4;

            int x = region.X + shift;
            string[] strings = new string[2];
            strings[0] = s_resources.GetString("UsedSpace");
            double value;
            string key;
            ConversionUtilities.FormatSize(m_volumeSize - m_freeSpaceAvailable, out value, out key);
            strings[1] = ((int)value).ToString();
            strings[1] += " ";
            strings[1] += key;
            DrawMarkerLine(new Point(x, rectangles[3].rectangle.Bottom), new Point(x, rectangles[1].rectangle.Top), strings, Color.Black, ref graphics);
            if ((TempMaxForShadowCopiesSize == 0) || (TempMaxForShadowCopiesSize == -1))
            {
                return;
            }
            x = left + graphicSize.Width + shift;
            // Scale is in bytes per pixel, so byte amounts can be turned into pixel offsets on the
            // bar.
            double scale = GetScale(ref rectangles);
            int minBottom = rectangles[2].rectangle.Bottom;
            // The sentinel resolves to the stored maximum; any other value is a temporary maximum
            // being shown instead.
            double tempMaxForShadowCopiesSize = (TempMaxForShadowCopiesSize == Double.MinValue) ? MaxForShadowCopiesSize : TempMaxForShadowCopiesSize;
            string unit;
            ConversionUtilities.FormatSize(tempMaxForShadowCopiesSize, out value, out unit);
            // When the maximum exceeds allocated plus free space, it must also reach into file
            // data, so the bracket bottom moves below the shadow segment by the excess divided by
            // scale. It is capped at the bar bottom. For example, a 10 GB excess at 0.5 GB per
            // pixel moves it 20 pixels down.
            if (tempMaxForShadowCopiesSize > AllocatedForShadowCopiesSize + FreeSpaceAvailable)
            {
                double height = (tempMaxForShadowCopiesSize - AllocatedForShadowCopiesSize - FreeSpaceAvailable) / scale;
                // A quotient too large for an int, including an infinite one, is not cast; the
                // bracket goes straight to the bar bottom.
                if (height > Int32.MaxValue)
                {
                    minBottom = rectangles[3].rectangle.Bottom;
                }
                else
                {
                    minBottom = Math.Min(rectangles[3].rectangle.Bottom, (int)(rectangles[2].rectangle.Bottom + height));
                }
                double volumeSize;
                ConversionUtilities.FormatSize(VolumeSize, out volumeSize, out key);
                // Only the whole-number parts of the two formatted sizes are compared, not their
                // units. When they match, the bracket reaches the bar bottom.
                if ((int)value == (int)volumeSize)
                {
                    minBottom = rectangles[3].rectangle.Bottom;
                }
            }
            // The top of the bracket rises from the shadow segment's top by the unoccupied part of
            // the maximum, converted to pixels. It never goes above the top of the bar.
            double upwardHeight = (tempMaxForShadowCopiesSize - OccupiedByShadowCopiesSize) / scale;
            int maxTop;
            if (upwardHeight > Int32.MaxValue)
            {
                maxTop = rectangles[0].rectangle.Top;
            }
            else
            {
                maxTop = Math.Max((int)(rectangles[2].rectangle.Top - upwardHeight), rectangles[0].rectangle.Top);
            }
            strings = new string[3];
            strings[0] = s_resources.GetString("MaxShadow");
            strings[1] = s_resources.GetString("Space");
            strings[2] = ((int)value).ToString();
            strings[2] += " ";
            strings[2] += unit;
            Color color;
            // Black marks the stored maximum; cornflower blue marks a different temporary maximum.
            if ((TempMaxForShadowCopiesSize == Double.MinValue) || (TempMaxForShadowCopiesSize == MaxForShadowCopiesSize))
            {
                color = Color.Black;
            }
            else
            {
                color = Color.CornflowerBlue;
            }
            DrawMarkerLine(new Point(x, minBottom), new Point(x, maxTop), strings, color, ref graphics);
        }

        /// <summary>
        /// Starts from the free-space segment and picks the tallest segment that is not
        /// discontinuous. It returns that segment's bytes per pixel, the most precise ratio
        /// available. If the chosen height is 0 the double division gives infinity or NaN rather
        /// than throwing.
        /// </summary>
        double GetScale(ref RectangleInfo[] rectangles)
        {
            int maxIndex = 0; // zero is the index of the rectangle for free space
            for (int k = 0; k < rectangles.Length; k++)
            {
                if (rectangles[k].discontinuous)
                {
                    continue;
                }
                if (rectangles[k].rectangle.Height > rectangles[maxIndex].rectangle.Height)
                {
                    maxIndex = k;
                }
            }
            return rectangles[maxIndex].nbBytes / rectangles[maxIndex].rectangle.Height;
        }

        /// <summary>
        /// Draws a vertical bracket from p1 (bottom) up to p2 (top), with crossbars 16 scaled
        /// pixels wide and a text label. Spans under 5 pixels are skipped.
        /// </summary>
        void DrawMarkerLine(Point p1, Point p2, string[] strings, Color color, ref Graphics graphics)
        {
            if (Math.Abs(p2.Y - p1.Y) < 5)
            {
                return;
            }
            int xBorderLength = DpiScaleX(16);
            int lineWidth = 1;
            Pen pen = new Pen(color, lineWidth);

            Size size = TextRenderer.MeasureText(strings[0], m_font);

            int lineCount = strings.Length;

            string[] shownStrings = null;
            int labelTop = 0;
            int labelHeight = 0;

            int h = p1.Y - p2.Y;
            // This counts how many text rows fit while keeping one row of margin. For example, h
            // 100 with 15-pixel text gives 5. If none fit, the margin drops to half a row, so h 25
            // gives (25 - 7) / 15 = 1.
            int nbLines = (h - size.Height) / size.Height;
            if (nbLines < 1)
            {
                nbLines = (h - size.Height / 2) / size.Height;
            }
            nbLines = (nbLines < 0) ? 0 : nbLines;

            // When every line fits, the label block is one row taller than the text and is centred
            // between the crossbars. A gap under 4 scaled pixels sets labelTop to 0, which centres
            // the text without drawing connecting lines.
            if (nbLines >= lineCount)
            {
                shownStrings = strings;

                // the label is placed between the two cross-bar
                // shownStrings.Length entries and shownStrings.Length+1 lines
                labelHeight = (1 + strings.Length) * size.Height;
                labelTop = (p1.Y - p2.Y - labelHeight) / 2;
                if (labelTop < DpiScaleY(4))
                {
                    labelTop = 0;
                }
            }
            else
            {
                // When lines must be dropped, one row shows only the last string (the size value)
                // and two rows show the first and last strings. With no rows, nothing is drawn,
                // not even the crossbars.
                shownStrings = new string[nbLines];
                if (nbLines == 1)
                {
                    shownStrings[0] = strings[strings.Length - 1];
                }
                else if (nbLines == 2)
                {
                    shownStrings[0] = strings[0];
                    shownStrings[1] = strings[strings.Length - 1];
                }
            }

            if (nbLines > 0)
            {
                graphics.DrawLine(pen, p1.X - xBorderLength / 2, p1.Y, p1.X + xBorderLength / 2, p1.Y);
                graphics.DrawLine(pen, p2.X - xBorderLength / 2, p2.Y, p2.X + xBorderLength / 2, p2.Y);
            }

            // With room around the label, the code draws a line from the bottom crossbar up to the
            // label and another from the label up to the top crossbar. Each line gets an arrowhead
            // at its crossbar end.
            if (labelTop != 0)
            {
                // draw line between crossbars
                graphics.DrawLine(pen, p1.X, p1.Y - lineWidth, p2.X, p2.Y + labelTop + labelHeight);
                DrawLineEnd(p1.X, p1.Y - lineWidth, p2.X, p2.Y + labelTop + labelHeight, color, true, ref graphics);
                graphics.DrawLine(pen, p2.X, p2.Y + labelTop, p2.X, p2.Y + lineWidth);
                DrawLineEnd(p2.X, p2.Y + labelTop, p2.X, p2.Y + lineWidth, color, false, ref graphics);
            }

            lineCount = shownStrings.Length;
            for (int k = 0; k < lineCount; k++)
            {
                string s = shownStrings[k];
                size = TextRenderer.MeasureText(s, m_font);
                int x = p2.X - size.Width / 2;
                double n;
                if (labelTop == 0)
                {
                    // Without connecting lines, the text block is centred in the span minus the
                    // two line widths; otherwise each line sits half a row below the label top
                    // plus its index.
                    n = (p1.Y - p2.Y - 2 * lineWidth - lineCount * size.Height) / 2;
                    n += k * size.Height;
                }
                else
                {
                    n = labelTop + (0.5 + k) * size.Height;
                }
                int y = (int)(p2.Y + n);
                graphics.DrawString(s, m_font, new SolidBrush(color), new Point(x, y));
            }
        }

        /// <summary>
        /// Draws a small filled triangle at one end of a vertical segment; non-vertical or
        /// zero-length segments are ignored. "increasing" means y1 lies below y2 on screen. When
        /// begin and increasing agree, the apex is at (x1, y1) with its base 5 scaled pixels above.
        /// Otherwise the apex is at (x2, y2) with its base below. In DrawMarkerLine's calls, this
        /// makes both arrowheads point out toward the crossbars.
        /// </summary>
        void DrawLineEnd(int x1, int y1, int x2, int y2, Color color, bool begin, ref Graphics graphics)
        {
            if (x1 != x2)
            {
                return;
            }
            if (y1 == y2)
            {
                return;
            }
            bool increasing = true;
            if (y1 < y2)
            {
                increasing = false;
            }

            Point[] triangle = new Point[3];
            int w = DpiScaleX(5); // triangle width
            int h = DpiScaleY(5); // triangle height
            if ((begin && increasing) || (!begin && (increasing == false)))
            {
                triangle[0].X = x1;
                triangle[0].Y = y1;
                triangle[1].X = x1 - w;
                triangle[1].Y = y1 - h;
                triangle[2].X = x1 + w;
                triangle[2].Y = y1 - h;
            }
            else
            {
                triangle[0].X = x2;
                triangle[0].Y = y2;
                triangle[1].X = x2 - w;
                triangle[1].Y = y2 + h;
                triangle[2].X = x2 + w;
                triangle[2].Y = y2 + h;
            }

            graphics.FillPolygon(new SolidBrush(color), triangle);
            Pen pen = new Pen(color);
            graphics.DrawPolygon(pen, triangle);
        }

        /// <summary>
        /// Until the first paint creates m_dpiScale, values pass through unscaled; DpiScaleY does
        /// the same.
        /// </summary>
        int DpiScaleX(int X)
        {
            if (m_dpiScale == null)
            {
                return X;
            }
            return m_dpiScale.ScaleX(X);
        }

        int DpiScaleY(int Y)
        {
            if (m_dpiScale == null)
            {
                return Y;
            }
            return m_dpiScale.ScaleY(Y);
        }

        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(100, 50);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
