/*
 * Builds one window with a category tree, a grid of 48 reusable product tiles, a tree of
 * downloaded items and status labels, then wires them to the API helper, the page counter and the
 * extract class. On load it logs in with the two arguments and fills the category tree from
 * "id;name" lines. Selecting a category fetches product ids, deserializes up to 48 product records
 * and writes each one into the tile at the same index. A tile's button hands its download to the
 * extract class with the credentials, the selected category name and the downloads folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ExtractLibrary;
using listviewQ;
using scroll_panel = ExtractLibrary.scroll_panel;
using my_api_lib;

// The host's part, which the 3D modelling program's script plays: it builds the window and calls
// the libraries against the stub server (stubs/server.py). Start: mono example.exe EMAIL PASSWORD
class Program
{
    const int PicSize = 120;

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            MessageBox.Show("Usage: example.exe EMAIL PASSWORD");
            return;
        }
        // CreateDirectory returns the existing folder when it is already there, so later runs
        // reuse the same downloads folder.
        string downloads = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "downloads")).FullName;
        var api = new ApiHelper { UseLocalHost = true };
        var form = new Form { Text = "Products", ClientSize = new Size(960, 640), BackColor = Color.FromArgb(56, 56, 56), ForeColor = Color.White };
        var status = new Label { Location = new Point(10, 10), Size = new Size(600, 20) };
        var downloadsLeft = new Label { Location = new Point(620, 10), Size = new Size(330, 20) };
        var page = new Label { Location = new Point(220, 615), Size = new Size(200, 20) };
        var categoriesPanel = new Panel { Location = new Point(10, 40), Size = new Size(200, 300) };
        var tilesPanel = new Panel { Location = new Point(220, 40), Size = new Size(530, 570) };
        var downloaded = new TreeView { Location = new Point(760, 40), Size = new Size(190, 570), BackColor = Color.FromArgb(66, 66, 66) };
        form.Controls.AddRange(new Control[] { status, downloadsLeft, page, categoriesPanel, tilesPanel, downloaded });

        var categories = new ScrollTreeview(categoriesPanel, Color.FromArgb(56, 56, 56), form.Font, new Point(0, 0), categoriesPanel.Size);
        var tiles = new scroll_listview(tilesPanel, Color.FromArgb(56, 56, 56), form.Font, new Point(0, 0), tilesPanel.Size) { picSizepixel = PicSize };
        var pages = new PaginatedListView { formQuick = form, lblPage = page, pageSize = 48 };
        var extract = new ExtractClass { UseLocalHost = true, formq = form, treeview_downloaded = downloaded };
        // BeginInvoke posts the label update to the form's thread and does not wait for it, so the
        // handler works from whichever thread raises the event.
        extract.DownloadsLeftChanged += (s, e) => form.BeginInvoke(new Action(() => downloadsLeft.Text = $"DownloadsLeftChanged: {e.DownloadsLeft}"));

        // The 48 tiles are made once; a category shows as many of them as it has products.
        for (int i = 0; i < 48; i++)
        {
            var tile = new scroll_panel { Size = new Size(PicSize, PicSize + 31), BackColor = Color.FromArgb(66, 66, 66) };
            var button = new Button { Location = new Point(0, PicSize + 3), Size = new Size(PicSize, 28), BackColor = Color.Green };
            button.Controls.Add(new ProgressBar { Dock = DockStyle.Bottom, Height = 6 });
            // The image panel must be child 0 and the button child 1, because the selection
            // handler and LoadImageFromUrlAsync cast the children by index.
            tile.Controls.Add(new Panel { Size = new Size(PicSize, PicSize) });
            tile.Controls.Add(button);
            // tile.Tag is read at click time, so it carries the file_size written by the latest
            // category selection.
            button.Click += (s, e) => extract.ListView_MouseClick(button, null,
                new[] { args[0], args[1], "", categories.treeView.SelectedNode?.Text ?? "", downloads },
                (int)tile.Tag, tile);
            tiles.listView.Controls.Add(tile);
        }

        form.Load += async (s, e) =>
        {
            string login = await new LoginLibrary.loginClass { UseLocalHost = true }.Main_login(args, new LoginLibrary.loginClass.HttpClientHelper());
            // Only the first line of the login response is shown, trimmed.
            status.Text = login.Split('\n')[0].Trim();
            // Lines without ';' are skipped. The numeric id goes into the node's Tag, which the
            // selection handler casts back to int.
            foreach (string line in (await api.GetCategories()).Split('\n').Where(l => l.Contains(";")))
            {
                string[] parts = line.Split(';');
                categories.treeView.Nodes.Add(new TreeNode(parts[1]) { Tag = int.Parse(parts[0]) });
            }
            categories.calc_thumbMaxTravel_and_contentHeight();
            tiles.calc_thumbMaxTravel_and_contentHeight(0, 0);
        };

        categories.treeView.AfterSelect += async (s, e) =>
        {
            string ids = await api.GetFilteredProductIdsAsync("", "", 0, 0, (int)e.Node.Tag, null);
            var products = new List<Dictionary<string, object>>();
            // Every comma-separated piece must parse. An empty response splits into one empty
            // piece, which fails, so products stays empty and no product request is made.
            if (ids.Split(',').All(id => int.TryParse(id, out _)))
                products = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(
                    await api.GetProduct(ids.Split(',').Select(int.Parse).Take(48).ToArray()));

            tiles.calc_thumbMaxTravel_and_contentHeight(products.Count, products.Count);
            for (int i = 0; i < products.Count; i++)
            {
                var product = products[i];
                var tile = (scroll_panel)tiles.listView.Controls[i];
                var button = (Button)tile.Controls[1];
                int id = (int)product["id"];
                button.Tag = id;
                button.Text = "Download";
                button.Controls[0].Visible = true;
                tile.Tag = (int)product["file_size"];
                // For id 12 the five fields are the name, the file URL, downloads/12.zip, the
                // folder downloads/12 and an empty last field.
                tile.ImageInfo = string.Join("\n", product["name"], product["file_url"], Path.Combine(downloads, id + ".zip"),
                    Path.Combine(downloads, id.ToString()), "");
                // The task is discarded, so thumbnails load concurrently and this loop does not
                // wait for them.
                _ = pages.LoadImageFromUrlAsync((string)product["image_url"], tiles.listView, tile, (int)product["is_pro"] == 1, false);
            }
            // dataCount is set before BindListView, so the label counts this category. 30 products
            // at a page size of 48 read "1 of 1".
            pages.dataCount = products.Count;
            pages.BindListView();
        };

        // Run blocks until the form closes.
        Application.Run(form);
    }
}
