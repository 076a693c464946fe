using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ExtractLibrary;
using Xunit;

[Collection("stub")]
public class DownloadTests
{
    const string Good = "active@example.com", Password = "secret";
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly ExtractClass extract = new ExtractClass { UseLocalHost = true, treeview_downloaded = new TreeView() };

    /// <summary>
    /// Clicks Download as a host does and waits for the async void handler to finish: an async
    /// void method reports its end to the synchronization context it started on.
    /// </summary>
    sealed class Click : SynchronizationContext
    {
        readonly ManualResetEventSlim done = new ManualResetEventSlim();
        public override void OperationCompleted() => done.Set();

        public static Button Run(ExtractClass extract, int productId, string email, string password, string category, string archive, string outDir, string csvDir, int filesize)
        {
            var button = new Button { Tag = productId };
            button.Controls.Add(new ProgressBar());
            var panel = new scroll_panel { ImageInfo = $"Product {productId}\nhttp://localhost:5000/download/{productId}\n{archive}\n{outDir}\nrenders" };
            var click = new Click();
            var previous = Current;
            SetSynchronizationContext(click);
            try { extract.ListView_MouseClick(button, null, new[] { email, password, "", category, csvDir }, filesize, panel); }
            finally { SetSynchronizationContext(previous); }
            Assert.True(click.done.Wait(60000));
            return button;
        }
    }

    Button Download(int productId, string email, string password, int filesize = 336) =>
        Click.Run(extract, productId, email, password, "Category " + productId, Path.Combine(root, productId + ".zip"), Path.Combine(root, "out" + productId), root, filesize);

    [Fact]
    public void GoodLoginExtractsRenamesAndRecordsOnce()
    {
        int downloadsLeft = -1;
        extract.DownloadsLeftChanged += (s, e) => downloadsLeft = e.DownloadsLeft;
        Download(3, Good, Password);
        // The caller's filesize is smaller than the archive: the progress bar stays full.
        Button button = Download(1, Good, Password, filesize: 10);

        Assert.Equal("Merge", button.Text);
        Assert.False(File.Exists(Path.Combine(root, "1.zip")));
        Assert.Equal(2, downloadsLeft);
        string folder = Directory.GetDirectories(Path.Combine(root, "out1")).Single();
        Assert.StartsWith("folder_", Path.GetFileName(folder));
        Assert.Equal(new[] { ".jpg", ".max" }, Directory.GetFiles(folder).Select(Path.GetExtension).OrderBy(x => x));
        Assert.Contains(Path.Combine(folder, "armchair.max"), Directory.GetFiles(folder));
        Assert.Contains("Category 1", extract.treeview_downloaded.Nodes.Cast<TreeNode>().Select(n => n.Text));

        Download(2, Good, Password);
        Download(4, Good, Password); // images only: extracted, but not recorded for merging
        Assert.True(File.Exists(Path.Combine(root, "out4", "oak", "studio.hdr")));
        Download(1, Good, Password);
        string[] records = File.ReadAllLines(Path.Combine(root, "product_data.csv"));
        Assert.Equal(new[] { "3", "1", "2" }, records.Where((line, i) => i % 3 == 0));
        Assert.Equal(new[] { "Category 1", Path.Combine(root, "out1") }, records.Skip(4).Take(2));
        Assert.DoesNotContain("Category 4", extract.treeview_downloaded.Nodes.Cast<TreeNode>().Select(n => n.Text));
    }

    [Theory]
    [InlineData(Good, "wrong")]             // the shop answers with its short login text
    [InlineData("expired@example.com", Password)] // the shop answers with an HTML page
    public void NothingIsExtractedWithoutAnArchive(string email, string password)
    {
        Button button = Download(1, email, password);
        Assert.Equal("Working...", button.Text);
        Assert.False(File.Exists(Path.Combine(root, "1.zip")));
        Assert.False(Directory.Exists(Path.Combine(root, "out1")));
    }

    [Fact]
    public void ListViewMouseClickLogAnswersForBothLibraries()
    {
        var login = new LoginLibrary.loginClass { UseLocalHost = true };
        string info = $"Product 2\nhttp://localhost:5000/download/2\n{Path.Combine(root, "2.zip")}\n{Path.Combine(root, "out2")}";
        var extractPanel = new scroll_panel { ImageInfo = info };
        var loginPanel = new LoginLibrary.scroll_panel { ImageInfo = info };

        Assert.Equal("okok", extract.ListView_MouseClick_log(new Button(), new[] { Good, Password }, 0, extractPanel).Result);
        Assert.Equal("okok", login.ListView_MouseClick_log(new Button(), new[] { Good, Password }, 0, loginPanel).Result);
        Assert.Equal("Login failed or unauthorized.", extract.ListView_MouseClick_log(new Button(), new[] { Good, "wrong" }, 0, extractPanel).Result);
        Assert.Equal("Login failed or unauthorized.", login.ListView_MouseClick_log(new Button(), new[] { Good, "wrong" }, 0, loginPanel).Result);
        Assert.False(File.Exists(Path.Combine(root, "2.zip")));
    }

    [Fact]
    public void ExtractZipFileSkipsEntriesThatLeaveTheOutputFolder()
    {
        string zip = Path.Combine(root, "slip.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (string name in new[] { "../outside.txt", "inside.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
        }
        extract.ExtractZipFile(zip, Path.Combine(root, "out"));
        Assert.True(File.Exists(Path.Combine(root, "out", "inside.txt")));
        Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
    }
}
