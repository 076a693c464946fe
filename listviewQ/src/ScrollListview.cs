/*
 * Builds a custom-scrolled tile list inside a given panel: a container panel holds a ListView with
 * its own scrolling turned off, plus a narrow track with a draggable thumb. The ListView is made
 * as tall as all its rows, and scrolling moves it upward by giving it a negative Top.
 * calc_thumbMaxTravel_and_contentHeight derives the sizes that dragging and ScrollToValue both
 * read, so it must run after items or sizes change; it runs at construction and on each host panel
 * resize.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using System.Net.Http;
using ExtractLibrary;

namespace listviewQ
{
	public class ScrollListview : IDisposable
	{
		private bool disposed = false;

		public ListView listView;
		public PictureBox trackBarPictureBox;
		public PictureBox thumbPictureBox;
		private Panel containerPanel;

		public Form formQuick;
		public bool isLoadingItems = false;

		/// <summary>
		/// Height of all tile rows plus content_extra_space; visibleHeight is the container's
		/// client height, and scrollableRange is their difference, never below zero.
		/// </summary>
		private int contentHeight;
		private int thumbMaxTravel;
		private int scrollableRange;
		private int visibleHeight;

		private Point dragOffset;
		private bool isDragging = false;
		private int dragOffsetY;
		private bool scrollPending = false;
		private float scrollRatio;
		private int thumbHeight = 30;

		private Point lastMousePosition = new Point(0, 0);
		private Point dragStartMousePos = new Point(0, 0);

		private int onclick_thumb_pos;
		/// <summary>
		/// Current scroll offset in content pixels, from 0 to scrollableRange; the drag handler and
		/// ScrollToValue set listView.Top to its negation.
		/// </summary>
		public float value;
		public int content_extra_space = 9;

		public ScrollListview(Panel MainPanel, Size tile_size, Color back_color, ImageList imgList,
			Point container_point, Size containerPanel_Size)
		{   
			MainPanel.Resize += MainPanel_Resize;

			containerPanel = new Panel();
			containerPanel.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			containerPanel.Location = container_point;
			containerPanel.Size = containerPanel_Size;
			containerPanel.BackColor = Color.FromArgb(56, 56, 56);

			MainPanel.Controls.Add(containerPanel);


			listView = new ListView();
			listView.View = View.Tile;
			listView.TileSize = tile_size;
			listView.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
			listView.Location = new Point(0, 0);
			listView.Width = containerPanel.Width - 12;
			listView.BorderStyle = BorderStyle.None;
			listView.BackColor = back_color;
			listView.Alignment = ListViewAlignment.Top;
			// With the list's own scrollbars off, scrolling is done only by moving the list's Top
			// inside the clipping container.
			listView.Scrollable = false;
			listView.LargeImageList = imgList;
			containerPanel.Controls.Add(listView);


			trackBarPictureBox = new PictureBox();
			trackBarPictureBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
			trackBarPictureBox.Width = 10;
			trackBarPictureBox.BackColor = Color.FromArgb(66, 66, 66);
			trackBarPictureBox.Left = containerPanel.Width - trackBarPictureBox.Width;
			trackBarPictureBox.Left -= 1;
			trackBarPictureBox.Top = 0;
			containerPanel.Controls.Add(trackBarPictureBox);

			thumbPictureBox = new PictureBox();
			thumbPictureBox.Width = 10;
			thumbPictureBox.Height = thumbHeight;
			thumbPictureBox.BackColor = Color.FromArgb(100, 100, 100);
			trackBarPictureBox.Controls.Add(thumbPictureBox);
			thumbPictureBox.MouseDown += thumbPictureBox_MouseDown;
			thumbPictureBox.MouseMove += thumbPictureBox_MouseMove;
			thumbPictureBox.MouseUp += thumbPictureBox_MouseUp;

			calc_thumbMaxTravel_and_contentHeight();
		}



		private void MainPanel_Resize(object sender, EventArgs e)
		{
			calc_thumbMaxTravel_and_contentHeight();
		}
		// Implement IDisposable.
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
			{
				listView?.Dispose();
				containerPanel?.Dispose();
				trackBarPictureBox?.Dispose();
				thumbPictureBox?.Dispose();
			}
			disposed = true;
		}

		public int calc_thumbMaxTravel_and_contentHeight()
		{
			// we can calculate panel height
			contentHeight = GetTileContentHeight(this.listView, content_extra_space);

			visibleHeight = containerPanel.ClientSize.Height;

			if (visibleHeight <= 0)
			{
				SafeMessageBox.Show(formQuick, $"{containerPanel.Height}!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
				SafeMessageBox.Show(formQuick, $"VisibleHeight should be greater than 0.\n{visibleHeight}!", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
				// Leaves all scroll fields unchanged and signals failure with -1 when the
				// container has no height.
				return -1;
			}
			// thumbMaxTravel and side_panel.Top grow together.
			scrollableRange = contentHeight - visibleHeight;
			// IMP - Sometimes contentHeight <  visibleHeight !
			if (scrollableRange < 0)
			{
				// Content shorter than the view cannot scroll; a range of 0 also makes thumb drags
				// return early, which covers an empty list whose content height is 0.
				scrollableRange = 0;
			}

			if (listView.Items.Count == 0)
			{
				thumbPictureBox.Height = 1;
				trackBarPictureBox.Height = containerPanel.ClientSize.Height;
				thumbMaxTravel = 0;
				listView.Height = containerPanel.ClientSize.Height;
			}
			else
			{
				trackBarPictureBox.Height = visibleHeight;
				thumbPictureBox.Height = thumbHeight;
				// Example: a visible height of 400 and a 30-pixel thumb give 370 pixels of travel.
				thumbMaxTravel = visibleHeight - thumbPictureBox.Height;
				listView.Height = contentHeight;
			}

			return 0;
		}

		private void thumbPictureBox_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				isDragging = true;
				thumbPictureBox.Capture = true;
				// Where on the thumb it was grabbed, clamped to 0..thumb height; each move is
				// measured against this point.
				dragOffsetY = Math.Max(0, Math.Min(e.Y, thumbPictureBox.Height));
				// Holds the thumb's Top at grab time, the base that each move adds to.
				dragStartMousePos.Y = thumbPictureBox.Top;
			}
		}

		private void thumbPictureBox_MouseMove(object sender, MouseEventArgs e)
		{
			if (!isDragging || scrollableRange <= 0)
				return;

			// e.Y is relative to the thumb, which moves with it: the distance from the grab point
			// is added to the thumb's Top, within 0..thumbMaxTravel.
			int top = Math.Max(0, Math.Min(dragStartMousePos.Y + e.Y - dragOffsetY, thumbMaxTravel));
			// Skips the update when the clamped position is unchanged, such as when dragging past
			// either end.
			if (top == dragStartMousePos.Y)
				return;
			dragStartMousePos.Y = top;
			thumbPictureBox.Top = top;
			// value is in content pixels, 0 to scrollableRange; the thumb at the bottom shows the
			// end of the list.
			value = (float)top / thumbMaxTravel * scrollableRange;
			// Example: with range 600 and travel 370, a thumb Top of 185 gives value 300, so the
			// list's Top becomes -300.
			listView.Top = -(int)value;
		}

		private void thumbPictureBox_MouseUp(object sender, MouseEventArgs e)
		{
			isDragging = false;
			thumbPictureBox.Capture = false;
		}

		public void ScrollToValue(float val)
		{
			// Clamps the offset to 0..scrollableRange and places the thumb by the inverse of the
			// drag mapping; val 900 with range 600 and travel 370 gives value 600 and thumb Top
			// 370.
			value = Math.Max(0, Math.Min(val, scrollableRange));
			listView.Top = -(int)value;
			thumbPictureBox.Top = scrollableRange > 0 ? (int)(value / scrollableRange * thumbMaxTravel) : 0;
		}

		// Here we will use fast and simple  property Height
		public int GetTileContentHeight(ListView lV, int cont_extr)
		{
			// Returns 0 for non-tile views or an empty list, so an empty list gets no scroll
			// range.
			if (lV.View != View.Tile || lV.Items.Count == 0)
				return 0;

			HashSet<int> uniqueYPositions = new HashSet<int>();

			foreach (ListViewItem item in lV.Items)
			{
				int itemY = item.Bounds.Y; // Get the row position
				// Items in one row share a Bounds.Y, so the set's size is the row count; 10 items
				// at 3 per row give 4 distinct values.
				uniqueYPositions.Add(itemY);
			}

			// HashSet automatically removes duplicates
			int numRows = uniqueYPositions.Count;
			int tileHeight = listView.TileSize.Height;

			return (numRows * tileHeight) + cont_extr; // Total scrollable height
		}
	}
}
