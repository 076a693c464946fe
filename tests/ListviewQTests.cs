/*
 * Checks listviewQ's scrolling controls. ScrollListview and ScrollTreeview move their inner list
 * by thumb drags, the mouse wheel and ScrollToValue. scroll_listview shows panels up to a count
 * and derives its content height. CustomTileListViewControl keeps its scrollbar maximum in step
 * with its items, and PaginatedListView labels pages and fills tag image lists. Each control sits
 * on a Panel that fills a shown Form, and calc_thumbMaxTravel_and_contentHeight runs after Show,
 * once the sizes are final. The last test loads a thumbnail in a Window under WindowContext and
 * checks that every change to the tile happens on the window's thread.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using listviewQ;
using Xunit;

[Collection("stub")]
public class ListviewQTests
{
    /// <summary>
    /// The panel is docked to fill the form, so it takes the form's client size and follows its
    /// resizes.
    /// </summary>
    static Panel HostPanel(Form form)
    {
        var main = new Panel { Dock = DockStyle.Fill };
        form.Controls.Add(main);
        return main;
    }

    [Fact]
    public void ScrollListviewThumbDragMovesTheList()
    {
        using (var form = new Form { ClientSize = new Size(400, 300) })
        {
            var list = new ScrollListview(HostPanel(form), new Size(100, 100), Color.Gray, new ImageList(), new Point(0, 0), new Size(300, 200));
            for (int i = 0; i < 30; i++) list.listView.Items.Add("item " + i);
            form.Show();
            list.calc_thumbMaxTravel_and_contentHeight();
            // range is how far the list can scroll: its grown height less the 200 px viewport.
            int range = list.listView.Height - 200;
            Assert.True(range > 0);

            // The thumb moves by the mouse's travel from where it was pressed. Pressed at 10 and
            // moved to 95, its top lands at 85. That is 85/170 of its travel, and the list moves
            // by the same fraction of range.
            Ui.Raise(list.thumbPictureBox, "OnMouseDown", Ui.Left(10));
            Ui.Raise(list.thumbPictureBox, "OnMouseMove", Ui.Left(10 + 85));
            Assert.Equal(85, list.thumbPictureBox.Top);
            Assert.Equal(-(int)(85f / 170 * range), list.listView.Top);
            // A move far past the end clamps the thumb at its 170 px travel and the list at
            // -range, and value then equals range.
            Ui.Raise(list.thumbPictureBox, "OnMouseMove", Ui.Left(10 + 1000));
            Ui.Raise(list.thumbPictureBox, "OnMouseUp", Ui.Left(0));
            Assert.Equal(170, list.thumbPictureBox.Top);
            Assert.Equal(-range, list.listView.Top);
            Assert.Equal(range, list.value);

            // Released: moving the mouse no longer drags.
            Ui.Raise(list.thumbPictureBox, "OnMouseMove", Ui.Left(-500));
            Assert.Equal(-range, list.listView.Top);
        }
    }

    [Fact]
    public void ScrollTreeviewWheelAndScrollToValueKeepTreeAndThumbInStep()
    {
        using (var form = new Form { ClientSize = new Size(400, 300) })
        {
            var main = HostPanel(form);
            var tree = new ScrollTreeview(main, Color.Gray, form.Font, new Point(0, 0), new Size(200, 200));
            for (int i = 0; i < 40; i++) tree.treeView.Nodes.Add("node " + i);
            form.Show();
            tree.calc_thumbMaxTravel_and_contentHeight();
            // The tree's content is 40 rows of ItemHeight plus 9 px, and 200 px of that stays in
            // view.
            int range = 40 * tree.treeView.ItemHeight + 9 - 200;

            // A wheel delta of -120 scrolls down by 30 px, and the thumb moves 30/range of its 170
            // px travel. Two notches back up stop at the top, not above it.
            Ui.Raise(tree.treeView, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
            Assert.Equal(-30, tree.treeView.Top);
            Assert.Equal((int)(30f / range * 170), tree.thumbPictureBox.Top);
            Ui.Raise(tree.treeView, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
            Ui.Raise(tree.treeView, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
            Assert.Equal(0, tree.treeView.Top);

            // A value past the end clamps to range, with the thumb at the end of its travel.
            tree.ScrollToValue(100000);
            Assert.Equal(-range, tree.treeView.Top);
            Assert.Equal(170, tree.thumbPictureBox.Top);
            tree.ScrollToValue(range / 2f);
            Assert.Equal(-(int)(range / 2f), tree.treeView.Top);

            // A resize of the host keeps the position.
            form.ClientSize = new Size(420, 300);
            Assert.Equal(-(int)(range / 2f), tree.treeView.Top);
            // value keeps the float that was asked for, even though Top holds the truncated int.
            Assert.Equal(range / 2f, tree.value);
        }
    }

    [Fact]
    public void ScrollTreeviewGrowsWithTheNodesOfAnExpandedChild()
    {
        using (var form = new Form { ClientSize = new Size(400, 300) })
        {
            var tree = new ScrollTreeview(HostPanel(form), Color.Gray, form.Font, new Point(0, 0), new Size(200, 200));
            TreeNode root = tree.treeView.Nodes.Add("root");
            TreeNode child = root.Nodes.Add("child");
            child.Nodes.Add("a");
            child.Nodes.Add("b");
            tree.treeView.Nodes.Add("other");
            form.Show();
            root.Expand();
            child.Expand();
            // Rows of both expanded levels count: root, child, a, b and other make 5 rows, plus
            // the same 9 px.
            Assert.Equal(5 * tree.treeView.ItemHeight + 9, tree.treeView.Height);
        }
    }

    [Fact]
    public void ScrollListviewPanelsShowUpToACountAndGiveTheContentHeight()
    {
        using (var form = new Form { ClientSize = new Size(400, 300) })
        {
            var list = new scroll_listview(HostPanel(form), Color.Gray, form.Font, new Point(0, 0), new Size(340, 300)) { picSizepixel = 100 };
            for (int i = 0; i < 48; i++) list.listView.Controls.Add(new Panel { Size = new Size(100, 132) });
            form.Show();

            // 326 px wide: three 106 px panels a row, so 10 panels take 4 rows of 138 px.
            list.calc_thumbMaxTravel_and_contentHeight(10, 10);
            // Only the first 10 panels are shown, and the rest of the 48 stay hidden.
            Assert.True(list.listView.Controls[9].Visible);
            Assert.False(list.listView.Controls[10].Visible);
            Assert.False(list.listView.Controls[47].Visible);
            // 4 rows of 138 px plus 3 px give 555 px, which is 255 px past the 300 px view.
            Assert.Equal(4 * 138 + 3, list.contentHeight);
            Assert.Equal(4 * 138 + 3 - 300, list.scrollableRange);
            Assert.Equal(270, list.thumbMaxTravel);

            // A count above the 48 panels shows them all.
            list.ShowItemsUpTo(60);
            Assert.True(list.listView.Controls[47].Visible);
        }
    }

    [Fact]
    public void CustomTileListStaysOpenAfterLoadAndSetsTheScrollRange()
    {
        using (var form = new Form { ClientSize = new Size(400, 300) })
        {
            var tiles = new CustomTileListViewControl(new Size(130, 130), 12) { Size = new Size(300, 200) };
            bool loaded = false;
            tiles.Load += (s, e) => loaded = true; // runs after the control's own Load handler
            form.Controls.Add(tiles);
            form.Show();
            Application.DoEvents();
            Assert.True(loaded);
            // The form is still visible after its Load handler has run.
            Assert.True(form.Visible);

            tiles.listViewTiles.Width = 260;
            for (int i = 0; i < 5; i++) tiles.AddItem(new ListViewItem("tile " + i));
            // At 260 px wide, two 130 px tiles fit in a row, so 5 tiles need 3 rows. The maximum
            // is 3*130 + 20 - 200 = 210.
            Assert.Equal(3 * 130 + 20 - 200, tiles.customScrollBar.Maximum);
            tiles.RemoveAt(0);
            // Index 10 is past the end and removes nothing. After the one real removal, 4 tiles
            // fill 2 rows and the maximum drops to 60.
            tiles.RemoveAt(10);
            Assert.Equal(4, tiles.NumberOfItems);
            Assert.Equal(2 * 130 + 20 - 200, tiles.customScrollBar.Maximum);
        }
    }

    [Fact]
    public void PaginatedListViewPageLabelsAndTagImageLists()
    {
        using (var pages = new PaginatedListView { lblPage = new Label(), lblPage_downloads = new Label(), dataCount = 250 })
        {
            pages.BindListView();
            // With dataCount 250 the page label reads "1 of 3". With listview_id set, the
            // downloads label is written instead.
            Assert.Equal("1 of 3", pages.lblPage.Text);
            pages.listview_id = true;
            pages.BindListView();
            Assert.Equal("0 of 1", pages.lblPage_downloads.Text);

            string tag = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            using (var bmp = new Bitmap(40, 20)) bmp.Save(tag);
            // Each color fills its own list with 48 clones, scaled by the factor: 40×20 at 0.5
            // gives 20×10, and at 0.25 gives 10×5.
            pages.AddClonesToGlobalImageList(tag, 0.5f, "blue");
            pages.AddClonesToGlobalImageList(tag, 0.25f, "green");
            Assert.Equal(48, pages.globalImageList.Images.Count);
            Assert.Equal(new Size(20, 10), pages.globalImageList.ImageSize);
            Assert.Equal(48, pages.globalImageListgr.Images.Count);
            Assert.Equal(new Size(10, 5), pages.globalImageListgr.ImageSize);
        }
    }

    [Fact]
    public void ThumbnailLoadedInAWindowChangesTheTileOnItsThread()
    {
        var window = new Window();
        var context = new WindowContext { Window = window.Form };
        var image = new Panel { Size = new Size(100, 100) };
        var button = new Button();
        bool offThread = false;
        // InvokeRequired is true only off the window's thread, so offThread records any change
        // made elsewhere.
        image.BackgroundImageChanged += (s, e) => offThread |= image.InvokeRequired;
        button.TextChanged += (s, e) => offThread |= button.InvokeRequired;
        Task load = null;
        window.Form.Invoke(new MethodInvoker(() =>
        {
            var tile = new Panel();
            tile.Controls.Add(image);
            tile.Controls.Add(button);
            window.Form.Controls.Add(tile);
            // Started inside context.Run on the window's thread, the load's continuations return
            // through WindowContext.Post to that thread.
            context.Run(() => load = new PaginatedListView().LoadImageFromUrlAsync("http://localhost:5000/images/1.png", null, tile, true, true));
        }));
        Assert.True(load.Wait(10000));
        Assert.NotNull(image.BackgroundImage);
        // The tile's button reads Merge, and no message box was opened on the window.
        Assert.Equal("Merge", button.Text);
        Assert.False(offThread);
        Assert.Empty(window.Answered);
        window.Form.Invoke(new MethodInvoker(window.Form.Close));
    }
}
