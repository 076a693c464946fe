using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Net.Http;

namespace listviewQ
{
    /// <summary>
    /// Scrolls listView by moving its Top inside containerPanel and drawing its own track and
    /// thumb; listView is sized to its full content, so it has no scroll bars of its own.
    /// </summary>
    public class scroll_listview : FlowLayoutPanel, IDisposable
    {
        private bool disposed = false;

        public FlowLayoutPanel listView;
        public PictureBox trackBarPictureBox;
        public PictureBox thumbPictureBox;
        public Panel containerPanel;

        const int WM_SETREDRAW = 0x000B;

        private Image handleUp;
        private Image handleDw;

        public int contentHeight;
        public int numVsblPanels;
        public int thumbMaxTravel;
        public int scrollableRange;
        public int visibleHeight;

        private bool isDragging = false;
        private int dragOffsetY;
        private float scrollRatio;
        private Point lastMousePosition;

        private int mouseMoveCounter = 0;
        private const int invalidateFrequency = 2;

        public float value;
        public int picSizepixel;

        private Point lastMousePos = new Point(0,0);
        private Point dragStartMousePos = new Point(0,0);

       
        public int content_extra_space = 9;

        public scroll_listview(
            Panel MainPanel,
            Color back_color,
            System.Drawing.Font tree_font,
            Point container_point,
            Size containerPanel_Size
            )
        {
            this.AutoScroll = true;     // Enables scrolling when content exceeds panel size
            this.Padding = new Padding(10); // Optional padding for better aesthetics

            // Ensure child controls can wrap inside the panel
            this.WrapContents = true; // Allow items to wrap into multiple lines

            // Ensure FlowDirection is set to LeftToRight for proper wrapping behavior
            this.FlowDirection = FlowDirection.LeftToRight;

            // Content height depends on the host's size, so every resize of MainPanel recomputes
            // the scroll range.
            MainPanel.Resize += MainPanel_Resize;

            containerPanel = new Panel();
            containerPanel.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            containerPanel.Location = container_point;
            containerPanel.Size = containerPanel_Size;
            MainPanel.Controls.Add(containerPanel);

            listView = new FlowLayoutPanel();
            listView.Location = new Point(0, 0);
            // Leaves room at the right edge for the 10 px track, which sits 11 px in from the
            // container's right edge.
            listView.Width = containerPanel.Width - 14;
            listView.BackColor = back_color;
            listView.ForeColor = Color.White;
            
            listView.BorderStyle = BorderStyle.None;
            listView.Font = tree_font;
            containerPanel.Controls.Add(listView);

            trackBarPictureBox = new PictureBox();
            trackBarPictureBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            trackBarPictureBox.Width = 10;
            trackBarPictureBox.Height = containerPanel_Size.Height - 150;
            trackBarPictureBox.BackColor = Color.FromArgb(66, 66, 66);
            trackBarPictureBox.Left = containerPanel.Width - trackBarPictureBox.Width;
			trackBarPictureBox.Left -= 1;
            trackBarPictureBox.Top = 0;
            containerPanel.Controls.Add(trackBarPictureBox);

            thumbPictureBox = new PictureBox();
            thumbPictureBox.Width = 10;
            thumbPictureBox.Height = 30;
            thumbPictureBox.BackColor = Color.FromArgb(100, 100, 100);
            thumbPictureBox.Left = 0;
            thumbPictureBox.Top = 0;
            trackBarPictureBox.Controls.Add(thumbPictureBox);
            thumbPictureBox.MouseDown += thumbPictureBox_MouseDown;
            thumbPictureBox.MouseMove += thumbPictureBox_MouseMove;
            thumbPictureBox.MouseUp += thumbPictureBox_MouseUp;

            // ========= handle ============== //
            // Obtain the directory of the executing assembly
            string rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Combine the directory with the image file name
            string imagePath = System.IO.Path.Combine(rootPath, "handle.bmp");
            // Safety check: ensure the file exists
            if (System.IO.File.Exists(imagePath))
            {
                // Image.FromFile keeps the file open until the image is disposed. If a file is
                // missing, a message is shown and that image stays null.
                handleUp = Image.FromFile(imagePath);
                thumbPictureBox.BackgroundImage = handleUp;
            }
            else
            {
                MessageBox.Show("Image not found at: " + imagePath);
            }
            string imagePath_2 = System.IO.Path.Combine(rootPath, "handleDw.bmp");
            if (System.IO.File.Exists(imagePath_2))
            {
                // Load the image if it exists
                handleDw = Image.FromFile(imagePath_2);
            }
            else
            {
                MessageBox.Show("Image not found at: " + imagePath_2);
            }
            // listView has no children yet, so the content height is 0, the thumb gets height 0
            // and the thumb travel is 0.
            calc_thumbMaxTravel_and_contentHeight(0, 0);
			listView.MouseWheel += listView_MouseWheel;

        }

        /// <summary>
        /// WM_SETREDRAW with wParam 0 stops the window repainting. Reading Handle creates the
        /// window if it does not exist yet.
        /// </summary>
        public static void SuspendDrawing(FlowLayoutPanel cntr)
        {
            Message msgSuspendUpdate = Message.Create(cntr.Handle, WM_SETREDRAW,
                IntPtr.Zero, IntPtr.Zero);

            NativeWindow window = NativeWindow.FromHandle(cntr.Handle);
            window.DefWndProc(ref msgSuspendUpdate);
        }

        public static void ResumeDrawing(FlowLayoutPanel cntr)
        {
            // Create a C "true" boolean as an IntPtr
            IntPtr wparam = new IntPtr(1);
            Message msgResumeUpdate = Message.Create(cntr.Handle, WM_SETREDRAW,
                wparam, IntPtr.Zero);

            NativeWindow window = NativeWindow.FromHandle(cntr.Handle);
            window.DefWndProc(ref msgResumeUpdate);

            // Changes made while drawing was off were never painted, so the panel and its children
            // are invalidated after redraw is turned back on.
            cntr.Invalidate(true);
        }

		private void listView_MouseWheel(object sender, MouseEventArgs e)
		{
			
			// Only the sign of Delta is used: each wheel event moves the list 30 px, however far
			// the wheel turned.
			int delta = e.Delta;

			// Calculate Control Values Based on Actual Panel and Container Sizes
			int maxScrollValue = this.scrollableRange;
			// scrollableRange is negative when the content is shorter than the container; that
			// counts as nothing to scroll.
			if (maxScrollValue < 0)
				maxScrollValue = 0;

			if (delta <= 0)  // Image down              
			{
				int temp_listview_top = listView.Top - 30;
				if (temp_listview_top > -maxScrollValue)
				{
					listView.Top = temp_listview_top;
				}
				else
					listView.Top = -maxScrollValue;
			}
			else if (delta > 0) // Image up
			{
				int temp_listview_top = listView.Top + 30;
				if ((temp_listview_top > -maxScrollValue) && (temp_listview_top <= 0))
				{
					listView.Top = temp_listview_top;
				}
				if (temp_listview_top > 0)
				{
					listView.Top = 0;
				}
			}

			if (maxScrollValue != 0)
			{
				// Maps the list offset onto the thumb track. For example, range 600, travel 270
				// and Top -300 give a thumb Top of 135.
				float val = -(float)listView.Top / maxScrollValue * thumbMaxTravel;

				thumbPictureBox.Top = (int)val;
			}
		}



		// After Panel resize the widht and height recalaculations

		private void AfterSizeChanged()
        { 
            // The following sequence of calculations in invariant
            calc_thumbMaxTravel_and_contentHeight(numVsblPanels, numVsblPanels);

            // The first thbumbPitureBox should be set in upper end.
            thumbPictureBox.Top = 0;
            // The old offset does not match the new range, so the view goes back to the top after
            // each recalculation.
            listView.Top = 0;
            value = 0;
        }

        private void MainPanel_Resize(object sender, EventArgs e)
        {
            // width of panel has been changed, -14 for thumb box
            listView.Width = containerPanel.Width - 14;
            // The width is set before recalculating so that the row count is taken after the
            // children have rewrapped.
            AfterSizeChanged();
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
                handleUp?.Dispose();
                handleDw?.Dispose();
            }
            disposed = true;
        }

        /// <summary>
        /// Takes the item count from num_child, or from count_vis_ctr when num_child is 0. Returns
        /// -1 when the container has no height; contentHeight is then already updated but the other
        /// fields keep their old values.
        /// </summary>
        public int calc_thumbMaxTravel_and_contentHeight(int count_vis_ctr, int num_child)
        {
            // we can calculate panel height
            int ctn = 0;
            if (num_child == 0)
            { 
                ctn = count_vis_ctr;
                contentHeight = GetContentHeight(ctn, content_extra_space);
            }
            else
            {
                ctn = num_child;
				contentHeight = GetContentHeight(ctn, content_extra_space);
			}

            visibleHeight = containerPanel.Height;

            if (visibleHeight <= 0)
            {
                return -1;
            }

            if (contentHeight < visibleHeight)
			{ 
				listView.Top = 0;
				thumbPictureBox.Top = 0;
			}
			// thumbMaxTravel and side_panel.Top grow together.
			scrollableRange = contentHeight - visibleHeight;

			if (num_child == 0)
            {
                // With no children the thumb is hidden (height 0) and cannot travel, and the track
                // fills the client area.
                if (listView.Controls.Count == 0)
                {
                    thumbPictureBox.Height = 0;
                    trackBarPictureBox.Height = containerPanel.ClientSize.Height-1;
                    thumbMaxTravel = 0;
                }
                else
                {
                    trackBarPictureBox.Height = visibleHeight;
                    thumbPictureBox.Height = 30;
                    // Now, we can calculate the thumb_Max_travel
                    thumbMaxTravel = visibleHeight - thumbPictureBox.Height;
                }
            }
            else
            {
                trackBarPictureBox.Height = visibleHeight;
                thumbPictureBox.Height = 30;
                // Now, we can calculate the thumb_Max_travel
                thumbMaxTravel = visibleHeight - thumbPictureBox.Height;
            }

            // Accidentle case: 1/no one ctr, 2/no records
            if ( num_child == 0 &&  listView.Controls.Count == 0 )
			{
				// Search result has been NULL records !!!!
				listView.Height = containerPanel.ClientSize.Height - 1;
			}
			// Accidentle case: 1/no one ctr, 2/no records
			if (num_child == 0 && listView.Controls.Count != 0)
			{
				// Search result has been NULL records !!!!
				listView.Height = contentHeight;
			}

			if (num_child != 0)
            {
                listView.Height = contentHeight;
            }

            return 0;
        }


        // Drag with Mouse
        private void thumbPictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Color the thumb button when Mouse Down
                thumbPictureBox.BackColor = Color.DarkBlue;

                isDragging = true;
                // Capturing the mouse keeps MouseMove arriving while the pointer is outside the
                // thumb during a drag.
                thumbPictureBox.Capture = true;

                // important
                dragOffsetY = e.Y;
                // Clamp the drag offset to the thumb height constraints
                dragOffsetY = Math.Max(0, Math.Min(dragOffsetY, thumbPictureBox.Height));

                lastMousePosition.Y = e.Y;
                lastMousePos.Y = 0;
                // Dragging adds to the thumb's current Top, so it starts from where the thumb is
                // now.
                dragStartMousePos.Y = thumbPictureBox.Top;

                if (thumbMaxTravel > 0)
                {
                    // Pixels of list movement per pixel of thumb movement; for example, 600 / 270
                    // ≈ 2.22.
                    scrollRatio =  (float)scrollableRange / thumbMaxTravel;
                }
                else
                {
                    scrollRatio = 0;
                }

                thumbPictureBox.BackgroundImage = handleDw;
                thumbPictureBox.Refresh();
            }
        }

        private void thumbPictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isDragging)
                return;

			if (scrollableRange <= 0)
				return;

			lastMousePos = dragStartMousePos;

			// e.Location is relative to the thumb, which moves with the mouse, so e.Y minus the
			// grab offset is the movement since the thumb was last placed.
			dragStartMousePos.Y += e.Location.Y - dragOffsetY;

			// Clamp the thumb's position within its travel range
			dragStartMousePos.Y = Math.Max(0, Math.Min(dragStartMousePos.Y, thumbMaxTravel));

            // Early exit if the mouse hasn't moved
            if (dragStartMousePos.Y == lastMousePos.Y)
            {
				return;
            }

            // Minimize redundant updates
            thumbPictureBox.Location = dragStartMousePos;

            // Throttle redraws using a counter
            mouseMoveCounter++;
            // Repaints happen only on every second moved event, to cut redraw cost while dragging.
            if (mouseMoveCounter % invalidateFrequency == 0) // adjust frequency
            {
				// Invalidate only the regions affected by the apperiance of new thumb position
				thumbPictureBox.Refresh();
                trackBarPictureBox.Refresh();

            }
            // the int() conversion is a floor function          

            // Mouse Drag
            listView.Top = -(int)(scrollRatio * dragStartMousePos.Y);

            // thumboxPictureBox.Top for returning
            if (thumbMaxTravel > 0)
            {
                // Uses thumbPictureBox.Top, which was set just above, so value follows the thumb's
                // new position.
                value = (float)thumbPictureBox.Top / thumbMaxTravel * scrollableRange;
            }
        }

        private void thumbPictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            // Recpver the thumb button color
            thumbPictureBox.BackColor = Color.FromArgb(100, 100, 100);

            // reset the drag state
            isDragging = false;
            thumbPictureBox.Capture = false;

            mouseMoveCounter = 0;
            dragStartMousePos.X = 0;
            dragStartMousePos.Y = 0;

            thumbPictureBox.BackgroundImage = handleUp;
        }


        // Here we will use fast and simple  property Height
        public int GetContentHeight(int count_vis_ctr, int cont_extr)
        {
            // Directly return the total content height using the tile height + spacing.
            if (this == null)
                return 0;

			if (cont_extr != 9)
				MessageBox.Show("GetContentHeight fn\ncont_extr != 9");

			// Must be checked before ShowItemsUpTo, which indexes the children directly.
			if (listView.Controls.Count == 0)
				return 0; // Return zero if there are no items

			// The -100 start value makes the first visible child open the first row.
			int row_top = -100;
			int i = 0;
			int row_count = 0;

			// ShowItemsUpTo resumes layout, so the Top values read below already reflect the new
			// visibility.
			ShowItemsUpTo(count_vis_ctr);

			// Only the first 48 children are counted. A new row is counted each time a visible
			// child's Top differs from the one before it.
			for (i = 0; i < listView.Controls.Count; i++)
			{
				if (i < 48)
				{
					if (listView.Controls[i].Visible)
					{
						int panel_y = listView.Controls[i].Top;
						if (panel_y != row_top)
						{
							row_count++;
							row_top = panel_y;
						}
					}
				}
			}

			// For example, picSizepixel 100 and 5 rows give 5 * 138 + 3 = 693.
			int rowHeight = picSizepixel + 31 + 7;
			return row_count * rowHeight + 3;
		}

		// Method to set the visibility of the first "count" child controls
		public void ShowItemsUpTo(int count)
        {
            // Expects at least 48 children when count is below 48. Children from index count to 47
            // are hidden, and at most the first 48 are shown.
            listView.SuspendLayout();

			// It should be max 48.
			for (int i = 47; i >= count; i--)
			{
                listView.Controls[i].Visible = false;
			}
			for (int i = 0; i < count; i++)
			{
				if (i < 48)
					listView.Controls[i].Visible = true;
			}

			listView.ResumeLayout(true);
        }


        // Needed to avoid flickering
		public static void EnableDoubleBuffering(Panel pnl)
        {
            // DoubleBuffered is a protected member of Control, so it is set through reflection.
            typeof(Control).InvokeMember("DoubleBuffered",
            BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
            null, pnl, new object[] { true });
        }

		public static void EnableDoubleBuffering(Button but)
		{
			typeof(Control).InvokeMember("DoubleBuffered",
			BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
			null, but, new object[] { true });
		}
	}
}
