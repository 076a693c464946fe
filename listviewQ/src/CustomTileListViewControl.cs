using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace listviewQ
{
    /// <summary>
    /// A composite UserControl that hosts a large icon/tile ListView with a custom
    /// scroll bar. Use NumberOfItems to control virtual scroll extent and
    /// ListView.Items to add and remove items.
    /// </summary>
    public class CustomTileListViewControl : UserControl
    {
        // ── Number of virtual items reported to the scroll bar ───────────────────
        private int _numberOfItems = 0;

        /// <summary>
        /// The number of virtual items used to calculate scrollbar extent.
        /// Defaults to 0 and is kept in sync by AddItem, RemoveAt and ClearItems.
        /// </summary>
        public int NumberOfItems
        {
            get => _numberOfItems;
            // Every assignment re-runs the layout. A value that differs from the real item count
            // still sets the scroll extent from that value.
            set
            {
                _numberOfItems = value;
                RecalculateLayout();
            }
        }

        // ── Public ListView so callers can add/remove items directly ─────────────
        public ListView listViewTiles;
        public VScrollBar customScrollBar;

        [DllImport("user32.dll")]
        private static extern int ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        /// <summary>
        /// Large image list of the inner ListView.
        /// </summary>
        public ImageList LargeImageList
        {
            get { return listViewTiles.LargeImageList; }
            set { listViewTiles.LargeImageList = value; }
        }

        /// <summary>
        /// Tile size applied to the inner ListView.
        /// </summary>
        public Size ItemSize { get; set; } = new Size(130, 130);

        /// <summary>
        /// tileSize becomes both the ListView tile size and ItemSize, so the layout math uses the
        /// same dimensions the tiles are drawn with.
        /// </summary>
        public CustomTileListViewControl(Size tileSize, int scrollwidth)
        {
            //anchor docking
            this.Anchor =
                        AnchorStyles.Top |
                        AnchorStyles.Bottom |
                        AnchorStyles.Left |
                        AnchorStyles.Right;
            // icon setup
            this.ItemSize = tileSize;
            // Create the inner ListView in Large / Tile view
            this.listViewTiles = new ListView
            {
                View = View.Tile,
                Anchor =
                        AnchorStyles.Top |
                        AnchorStyles.Bottom |
                        AnchorStyles.Left |
                        AnchorStyles.Right,
                TileSize = tileSize,
                BackColor = Color.FromArgb(56, 56, 56),
                BorderStyle = BorderStyle.None
            };

            // Create the custom vertical scroll bar
            this.customScrollBar = new VScrollBar
            {
                Dock = DockStyle.Right,
                Width = scrollwidth
            };

            // Add child controls
            Controls.Add(listViewTiles);
            Controls.Add(customScrollBar);

            // ── Events ───────────────────────────────────────────────────────────

            // Recalculate on resize so the user control keeps its fill layout
            Resize += (s, e) => RecalculateLayout();

            // Scroll the inner ListView by adjusting its Top property
            customScrollBar.Scroll += (s, e) =>
            {
                // Scrolling works by sliding the whole inner ListView upward inside this control.
                // A value of 60 puts its top edge 60 pixels above the visible area.
                listViewTiles.Top = -customScrollBar.Value;
            };

            HideNativeScrollBars();

            UpdateScrollBarVisual();
        }

        // ── Layout ───────────────────────────────────────────────────────────────

        private void RecalculateLayout()
        {
            // Tiles per row based on inner list width and item width
            int itemsPerRow = Math.Max(1, listViewTiles.Width / ItemSize.Width);
            // Total virtual grid rows from the caller-specified item count
            int totalRows = (int)Math.Ceiling((double)NumberOfItems / itemsPerRow);
            // Height of the inner view, padded for any bottom spacing
            int contentHeight = totalRows * ItemSize.Height + 20;
            // Pin the inner ListView's top edge so that negating Top gives the scroll offset
            listViewTiles.Height = contentHeight;
            // Top is the negated scroll value, so re-applying it after resizing keeps the list at
            // the current scroll offset instead of snapping back to the top.
            listViewTiles.Top = -customScrollBar.Value;
            // Scroll range is content minus the visible window
            customScrollBar.Maximum = Math.Max(0, contentHeight - this.Height);
            customScrollBar.LargeChange = 20;
            customScrollBar.SmallChange = 2;
            UpdateScrollBarVisual();
        }

        private void UpdateScrollBarVisual()
        {
            customScrollBar.BackColor = Color.FromArgb(45, 45, 48);
            customScrollBar.ForeColor = Color.FromArgb(204, 204, 204);
        }

        /// <summary>
        /// The native bars are hidden only once, when the control loads, so the custom bar is the
        /// only one shown.
        /// </summary>
        private void HideNativeScrollBars()
        {
            // Hide ListView's own scrollbars using ShowScrollBar API
            Load += (s, e) =>
            {
                // The handle is read only once Load fires, and the calls use wBar 0 for the
                // horizontal bar and 1 for the vertical bar.
                ShowScrollBar(listViewTiles.Handle, 0, false); // SB_HORZ
                ShowScrollBar(listViewTiles.Handle, 1, false); // SB_VERT            
            };
        }

        public void RemoveAt(int index)
        {
            // An index outside the current items is ignored, leaving the count and layout
            // unchanged.
            if (index >= 0 && index < listViewTiles.Items.Count)
            {
                listViewTiles.Items.RemoveAt(index);
                // Sync NumberOfItems with actual ListView items count
                NumberOfItems = listViewTiles.Items.Count;
                // Setting NumberOfItems has already recalculated the layout, so this runs the
                // layout a second time.
                RecalculateLayout();
            }
        }

        /// <summary>
        /// Each add resizes the inner list to fit the new count, so bulk adds redo the layout once
        /// per item.
        /// </summary>
        public void AddItem(ListViewItem item)
        {
            listViewTiles.Items.Add(item);
            NumberOfItems = listViewTiles.Items.Count;
            RecalculateLayout();
        }

        public void ClearItems()
        {
            listViewTiles.Items.Clear();
            // The count is reset directly to zero because the list is already empty.
            NumberOfItems = 0;
            RecalculateLayout();
        }
    }
}
