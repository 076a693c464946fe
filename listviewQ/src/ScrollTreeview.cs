/*
 * Provides a custom vertical scrollbar for a WinForms TreeView whose own scrollbar is turned off.
 * The tree sits inside a clipping panel and is made as tall as its shown rows, so scrolling means
 * moving its Top to a negative offset. A thumb PictureBox inside a track PictureBox mirrors that
 * offset. calc_thumbMaxTravel_and_contentHeight refreshes the content height, scroll range and
 * thumb travel that the wheel, drag and ScrollToValue math read. It runs at construction, after
 * expand or collapse, and when the host panel resizes. Dragging relies on MouseDown, MouseMove and
 * MouseUp running in that order and sharing isDragging, the thumb position and scrollRatio.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.ExceptionServices;
namespace listviewQ
{
	public class ScrollTreeview : IDisposable
	{
		private bool disposed = false;
		private Point lastMousePos = new Point(0, 0);
		private Point dragStartMousePos = new Point(0, 0);
		public TreeView treeView;
		public PictureBox trackBarPictureBox;
		public PictureBox thumbPictureBox;
		private Panel containerPanel;
		private Image handle;
		private Image handleDw;
		/// <summary>
		/// Height in pixels of all shown rows plus content_extra_space, as computed by
		/// GetTreeContentHeight.
		/// </summary>
		private int contentHeight;
		/// <summary>
		/// Pixels the thumb can move down from the track top: visible height minus the 30-pixel
		/// thumb, or 0 for an empty tree.
		/// </summary>
		private int thumbMaxTravel;
		/// <summary>
		/// How far the tree can move up, in content pixels; it is 0 whenever the content fits the
		/// panel.
		/// </summary>
		private int scrollableRange;
		private int visibleHeight;
		private bool isDragging;
		private int dragOffsetY;
		/// <summary>
		/// Content pixels per thumb pixel, taken at MouseDown; for example, a range of 200 over a
		/// travel of 170 gives about 1.18.
		/// </summary>
		private float scrollRatio;
		private Point lastMousePosition;
		private int mouseMoveCounter;
		/// <summary>
		/// MouseMove repaints the thumb and track on every second step that actually moves the
		/// thumb.
		/// </summary>
		private const int invalidateFrequency = 2;
		public int content_extra_space = 9;
		// ---
		public float value;
		// ---
		public ScrollTreeview(Panel MainPanel, Color back_color, Font tree_font,
			Point container_point, Size containerPanel_Size)
		{
			MainPanel.Tag = "API v1.0.0";
			// The container is anchored top and bottom, so its height follows MainPanel, and the
			// scroll figures are recomputed on each resize.
			MainPanel.Resize += MainPanel_Resize;
			
			containerPanel = new Panel();
			containerPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			containerPanel.Location = container_point;
			containerPanel.Size = containerPanel_Size;
			containerPanel.BackColor = Color.FromArgb(56, 56, 56);
			MainPanel.Controls.Add(containerPanel);

			treeView = new TreeView();
			treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			treeView.Location = new System.Drawing.Point(0, 0);
			// Leaves 13 pixels on the right for the 10-pixel track and its 1-pixel margins.
			treeView.Width = containerPanel.Width - 12 - 1;
			treeView.BackColor = back_color;
			treeView.ForeColor = System.Drawing.Color.White;
			treeView.BorderStyle = BorderStyle.None; // Remove default border
			treeView.Font = tree_font;
			treeView.Scrollable = false; // Disable default scrollbar
			containerPanel.Controls.Add(treeView);

			trackBarPictureBox = new PictureBox();
			trackBarPictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom;
			trackBarPictureBox.Width = 10;
			trackBarPictureBox.BackColor = Color.FromArgb(66, 66, 66);
			trackBarPictureBox.Left = containerPanel.Width - trackBarPictureBox.Width - 1;
			trackBarPictureBox.Top = 0;
			containerPanel.Controls.Add(trackBarPictureBox);

			thumbPictureBox = new PictureBox();
			thumbPictureBox.Width = 10;
			thumbPictureBox.Height = 30;
			thumbPictureBox.BackColor = Color.FromArgb(100, 100, 100);
			thumbPictureBox.Left = 0;
			thumbPictureBox.Top = 0;
			
			// Both thumb images are read from the directory of the running assembly; if either
			// file is absent, a message is shown and that image field stays null.
			string handle_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "handle.bmp");
			if (File.Exists(handle_path))
			{
				handle = Image.FromFile(handle_path);
				thumbPictureBox.BackgroundImage = handle;
			}
			else
			{
				MessageBox.Show($"Image not found at: {handle_path}");
			}

			string handleDw_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "handleDw.bmp");
			if (File.Exists(handleDw_path))
			{
				handleDw = Image.FromFile(handleDw_path);
			}
			else
			{
				MessageBox.Show($"Image not found at: {handleDw_path}");
			}
			
			
			// The thumb is a child of the track, so its Top is measured from the track's top edge.
			trackBarPictureBox.Controls.Add(thumbPictureBox);

			// Attach event handlers for scrollbar functionality
			this.thumbPictureBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.thumbPictureBox_MouseDown);
			this.thumbPictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.thumbPictureBox_MouseMove);
			this.thumbPictureBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.thumbPictureBox_MouseUp);

			// Runs only after the panel, tree, track and thumb all exist, because it sizes each of
			// them.
			calc_thumbMaxTravel_and_contentHeight();

			// add event handler functions
			treeView.AfterExpand += treeView_AfterExpand;
			treeView.AfterCollapse += treeView_AfterCollapse;
			treeView.MouseWheel += treeView_MouseWheel;
		}
		/// <summary>
		/// Each wheel notch moves the tree 30 pixels, clamped between 0 and -scrollableRange; the
		/// thumb is then placed in proportion to the new offset.
		/// </summary>
		private void treeView_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			int delta = e.Delta;
			int _scrollableRange = scrollableRange;
			if (_scrollableRange < 0)
			{
				_scrollableRange = 0;
			}
			if (delta <= 0)
			{
				int _top = this.treeView.Top - 30;
				if (_top > -_scrollableRange)
				{
					this.treeView.Top = _top;
				}
				else
				{
					this.treeView.Top = -_scrollableRange;
				}
			}
			else if (delta > 0)
			{
				int _top = this.treeView.Top + 30;
				if (_top > -_scrollableRange && _top <= 0)
				{
					this.treeView.Top = _top;
				}
				if (_top > 0)
				{
					this.treeView.Top = 0;
				}
			}

			if (_scrollableRange != 0)
			{
				// Example: range 200, travel 170, tree Top -60 gives a thumb Top of 60 / 200 * 170
				// = 51.
				float _top = -(float)this.treeView.Top / _scrollableRange * thumbMaxTravel;
				this.thumbPictureBox.Top = (int)_top;
			}
		}
		/// <summary>
		/// After the row count changes, replays a tiny drag so the tree is placed again from the
		/// thumb position using the new scroll ratio.
		/// </summary>
		private void treeView_AfterExpand(object sender, TreeViewEventArgs e)
		{
			calc_thumbMaxTravel_and_contentHeight();

			System.Windows.Forms.MouseEventArgs eleft = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, 0, 0, 0);
			this.thumbPictureBox_MouseDown(thumbPictureBox, eleft);
			
			// The arguments are button, clicks, x, y and delta, so y is -1: MouseMove moves the
			// thumb up one pixel, clamped at 0, and sets the tree offset from it.
			System.Windows.Forms.MouseEventArgs emove = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, 0, -1, 0);
			this.thumbPictureBox_MouseMove(thumbPictureBox, emove);
			
			System.Windows.Forms.MouseEventArgs eup = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, 0, 0, 0);
			this.thumbPictureBox_MouseUp(thumbPictureBox, eup);
		}
		/// <summary>
		/// Same resync as treeView_AfterExpand. If the content now fits, calc has already reset the
		/// tree to the top and MouseMove returns early.
		/// </summary>
		private void treeView_AfterCollapse(object sender, TreeViewEventArgs e)
		{
			calc_thumbMaxTravel_and_contentHeight();

			System.Windows.Forms.MouseEventArgs eleft = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, 0, 0, 0);
			this.thumbPictureBox_MouseDown(thumbPictureBox, eleft);
			
			System.Windows.Forms.MouseEventArgs emove = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, 0, -1, 0);
			this.thumbPictureBox_MouseMove(thumbPictureBox, emove);
			
			System.Windows.Forms.MouseEventArgs eup = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, 0, 0, 0);
			this.thumbPictureBox_MouseUp(thumbPictureBox, eup);
		}

		private void MainPanel_Resize(object sender, System.EventArgs e)
		{
			calc_thumbMaxTravel_and_contentHeight(); 
			// Reapplies the stored content offset, clamped to the range that the resize may have
			// shrunk.
			ScrollToValue(value);
		}
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// The disposed flag turns repeated calls into no-ops; the two bitmaps come from
		/// Image.FromFile, which keeps their files open until they are disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Dispose managed resources
					treeView?.Dispose();
					containerPanel?.Dispose();
					trackBarPictureBox?.Dispose();
					thumbPictureBox?.Dispose();
					handle?.Dispose();
					handleDw?.Dispose();
				}
				disposed = true;
			}
		}

		/// <summary>
		/// Returns -1 and changes nothing else while the panel has no client height; otherwise
		/// returns 0.
		/// </summary>
		public int calc_thumbMaxTravel_and_contentHeight()
		{
			contentHeight = GetTreeContentHeight(treeView, content_extra_space);

			visibleHeight = containerPanel.ClientSize.Height;
			if (visibleHeight <= 0)
			{
				return -1;
			}
			
			// When the content fits, the tree and thumb go back to the top, so scrolling stops.
			if (contentHeight < visibleHeight)
			{
				treeView.Top = 0;
				thumbPictureBox.Top = 0;
				scrollableRange = 0;
			}
			else
			{
				scrollableRange = contentHeight - visibleHeight;
			}

			if (treeView.Nodes.Count == 0)
			{
				thumbPictureBox.Height = 30;
				trackBarPictureBox.Height = containerPanel.ClientSize.Height - 1;
				thumbMaxTravel = 0;
			}
			else
			{
				trackBarPictureBox.Height = visibleHeight;
				thumbPictureBox.Height = 30;
				thumbMaxTravel = visibleHeight - thumbPictureBox.Height;
			}

			if (treeView.Nodes.Count == 0)
			{
				treeView.Height = containerPanel.ClientSize.Height - 1;
			}
			else
			{
				// The tree is made as tall as its content so all shown rows draw, and the
				// container clips what lies outside it.
				treeView.Height = contentHeight;
			}
			return 0;
		}

		/// <summary>
		/// Records the thumb's Top as the start of the drag and clamps the grab point to the
		/// thumb's height; the ratio set here is used for the whole drag.
		/// </summary>
		private void thumbPictureBox_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// change color, see MouseUp
				thumbPictureBox.BackColor = Color.DarkBlue;
				isDragging = true;
				thumbPictureBox.Capture = true;
				dragOffsetY = e.Y;
				dragOffsetY = Math.Max(0, Math.Min(dragOffsetY, thumbPictureBox.Height));
				lastMousePosition.Y = e.Y;
				lastMousePos.Y = 0;
				dragStartMousePos.Y = thumbPictureBox.Top;

				if (thumbMaxTravel > 0)
				{
					scrollRatio = (float)scrollableRange / thumbMaxTravel;
				}
				else
				{
					scrollRatio = 0;
				}
				// change image for thumbPictureBox 
				thumbPictureBox.BackgroundImage = handleDw;
			}
		}

		/// <summary>
		/// e.Y is relative to the thumb, which itself moves, so e.Y minus the grab point is the
		/// step since the last event. Example: thumb at 50 grabbed at 10, with the mouse now at 14,
		/// gives 54 and a tree Top of -(int)(1.176 * 54) = -63.
		/// </summary>
		private void thumbPictureBox_MouseMove(object sender, MouseEventArgs e)
		{
			if (!isDragging)
				return;
				
			if (scrollableRange<= 0)
				return;

			lastMousePos = dragStartMousePos;
			this.dragStartMousePos.Y += e.Location.Y - dragOffsetY;
			this.dragStartMousePos.Y = Math.Max(0, Math.Min(this.dragStartMousePos.Y, thumbMaxTravel));

			// A clamped step that leaves the thumb where it was is ignored, so nothing moves or
			// repaints.
			if (dragStartMousePos.Y == lastMousePos.Y)
			{
				return;
			}

			thumbPictureBox.Location = dragStartMousePos;

			mouseMoveCounter++;
			if (mouseMoveCounter % invalidateFrequency == 0)
			{
				thumbPictureBox.Refresh();
				trackBarPictureBox.Refresh();
			}

			treeView.Top = -(int)(scrollRatio * dragStartMousePos.Y);
			
			// Update value property based on thumb position
			if (thumbMaxTravel > 0)
			{
				// value is kept in content pixels, the same unit that ScrollToValue takes.
				value = (float)thumbPictureBox.Top / thumbMaxTravel * scrollableRange;
			}
		}
 
		/// <summary>
		/// Ends the drag and restores the idle colour and image; zeroing the drag position is safe
		/// because MouseDown reloads it from the thumb.
		/// </summary>
		private void thumbPictureBox_MouseUp(object sender, MouseEventArgs e)
		{
			// change color, see MouseDown 
			thumbPictureBox.BackColor = Color.FromArgb(100, 100, 100);
			isDragging = false;
			thumbPictureBox.Capture = false;
			mouseMoveCounter = 0;
			dragStartMousePos.X = 0;
			dragStartMousePos.Y = 0;
			// change image for thumbPictureBox 
			thumbPictureBox.BackgroundImage = handle;
		}

		// Additional methods you can call externally
		public void ScrollToValue(float val)
		{
			// val is in content pixels; the tree, the thumb and value follow it within the range.
			value = Math.Max(0, Math.Min(val, scrollableRange));
			treeView.Top = -(int)value;
			// Example: range 200, travel 170, value 100 places the thumb at 85.
			thumbPictureBox.Top = scrollableRange > 0 ? (int)(value / scrollableRange * thumbMaxTravel) : 0;
		}

		/// <summary>
		/// Returns 0 for a null or empty tree; otherwise returns the number of shown rows times
		/// ItemHeight, plus cont_extr.
		/// </summary>
		public int GetTreeContentHeight(TreeView treeView, int cont_extr)
		{
			if (treeView == null)
			{
				return 0;
			}

			if (cont_extr != 9)
			{
				MessageBox.Show("GetTreeContentHeight fn\ncont_extr != 9");
			}
			
			if (treeView.Nodes.Count == 0)
			{
				return 0;
			}

			// Each root counts as one row; only an expanded node adds its children, and CountShown
			// descends only through expanded children.
			int node_count = 0;
			foreach (TreeNode node in treeView.Nodes)
			{
				node_count++;

				if (node.IsExpanded)
				{
					node_count += CountShown(node.Nodes);
				}
			}

			// The children of an expanded node, with those of each expanded child in turn.
			int CountShown(TreeNodeCollection nodes)
			{
				int count = nodes.Count;
				foreach (TreeNode child in nodes)
				{
					if (child.IsExpanded) count += CountShown(child.Nodes);
				}
				return count;
			}

			int treeview_item_height = treeView.ItemHeight;

			// Counts every shown node: top-level nodes and the children of expanded ones at any
			// depth. Example: 5 roots, one expanded with 3 children, ItemHeight 20 gives
			// 8 * 20 + 9 = 169.
			return (node_count * treeview_item_height) + cont_extr;
		}
	}
}
