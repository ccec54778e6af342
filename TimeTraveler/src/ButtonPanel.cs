/*
 * Draws a white panel whose background follows the focus state of a neighbouring control. It then
 * asks its link label, and either its picture box or its restore button, to repaint over that
 * background. OnPaint and OnPaintBackground both pass the neighbour's Focused value to
 * DrawingUtilities.PaintBackground, so a change in the neighbour's focus appears at the panel's
 * next repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TimeTraveler
{
	internal class ButtonPanel : Panel
	{

		public ButtonPanel(ref Control neighbor)
		{
			m_neighbor = neighbor;
		}

		public void AddSlave( ref Control slave )
		{
			m_slaveControls.Add( slave );
		}

		protected override void OnPaint( PaintEventArgs arguments )
		{

			Rectangle invalidRectangle = arguments.ClipRectangle;
			if ( invalidRectangle.Width == 0 && invalidRectangle.Height == 0 )
			{
				// Bug on first screen of program - this always happens. Second paint
				// has sensible rectangle values.
				return;
			}

            // Children are read by position: index 0 as the link label, 1 as the restore button
            // and 2 as the picture box. With fewer than three children the indexing below would
            // throw, so painting stops here.
            if (Controls.Count < 3)
            {
                return;
            }

			TransparentLinkLabel linkLabel = Controls[ 0 ] as TransparentLinkLabel;
			RoundButton restoreButton = Controls[ 1 ] as RoundButton;
			TransparentPictureBox liveViewPictureBox = Controls[ 2 ] as TransparentPictureBox;

			// A clip rectangle whose origin matches a child's location is taken as a repaint of
			// that child alone, so the background pass and the child invalidations below are
			// skipped.
			if ( linkLabel != null )
			{
				if ( invalidRectangle.X == linkLabel.Location.X )
				{
					if ( invalidRectangle.Y == linkLabel.Location.Y ) return;
				}
			}

			if ( liveViewPictureBox != null )
			{
				if ( invalidRectangle.X == liveViewPictureBox.Location.X )
				{
					if ( invalidRectangle.Y == liveViewPictureBox.Location.Y ) return;
				}
			}

			if ( restoreButton != null )
			{
				if ( invalidRectangle.X == restoreButton.Location.X )
				{
					if ( invalidRectangle.Y == restoreButton.Location.Y ) return;
				}
			}

			Graphics graphics = arguments.Graphics;
			Rectangle rectangle = ClientRectangle;

			DrawingUtilities.PaintBackground( graphics, rectangle, Color.White, m_neighbor.Focused, true );

			rectangle.Height -= 1;
			rectangle.Width -= 1;

			// The picture box takes priority: the restore button is invalidated only when the
			// picture box is missing or hidden.
			if ( linkLabel != null ) linkLabel.Invalidate();
			if ( liveViewPictureBox != null && liveViewPictureBox.Visible ) liveViewPictureBox.Invalidate();
			else if ( restoreButton != null && restoreButton.Visible ) restoreButton.Invalidate();
		}

		protected override void OnPaintBackground( PaintEventArgs pevent )
		{
			Graphics graphics = pevent.Graphics;
			Rectangle rectangle = ClientRectangle;
			DrawingUtilities.PaintBackground( graphics, rectangle, Color.White, m_neighbor.Focused, true );
		}

		private Control m_neighbor;
		private List<Control> m_slaveControls = new List<Control>();
	}
}
