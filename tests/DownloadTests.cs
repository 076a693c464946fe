/*
 * Drives ExtractClass's download paths against the stub server. These are the button handler
 * ListView_MouseClick, the logged ListView_MouseClick_log of ExtractClass and of
 * LoginLibrary.loginClass, and ExtractZipFile. Each download gets its archive path and output
 * folder through the panel's newline-separated ImageInfo, and its credentials, category and CSV
 * folder through an args array. The nested Click context counts the handler's async operations, so
 * a test can block until the async void handler has finished. The button can also be hosted in a
 * Window whose message loop runs on its own thread. The tests then check the button text, the
 * files on disk, product_data.csv and the treeview.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExtractLibrary;
using Xunit;

[Collection("stub")]
public class DownloadTests
{
    /// <summary>
    /// The stub lets Good download with Password. The other emails used here get a failure answer.
    /// </summary>
    const string Good = "active@example.com", Password = "secret";
    /// <summary>
    /// A fresh random temp folder for each test instance keeps every archive, out folder and
    /// product_data.csv apart from those of other tests.
    /// </summary>
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    /// <summary>
    /// treeview_downloaded is given a TreeView so the categories of recorded downloads can be read
    /// back.
    /// </summary>
    readonly ExtractClass extract = new ExtractClass { UseLocalHost = true, treeview_downloaded = new TreeView() };

    /// <summary>
    /// Clicks Download as a host does, in a window or not, and waits for the async void handlers
    /// to finish: an async void method reports its start and end to the synchronization context it
    /// started on.
    /// </summary>
    sealed class Click : WindowContext
    {
        readonly ManualResetEventSlim done = new ManualResetEventSlim();
        int running;
        /// <summary>
        /// OffThreadPaints is static, so it sums over every click in the process. The window test
        /// expects it to stay 0.
        /// </summary>
        public static int OffThreadPaints;
        /// <summary>
        /// Every async void method started under this context raises the count, and each completion
        /// lowers it. done is set when the count returns to 0, so async void calls nested inside
        /// the handler are waited for too.
        /// </summary>
        public override void OperationStarted() => Interlocked.Increment(ref running);
        public override void OperationCompleted() { if (Interlocked.Decrement(ref running) == 0) done.Set(); }

        /// <summary>
        /// Creates the button and its progress bar on the thread that runs the handler, runs the
        /// click under a Click context, and waits up to a minute for it.
        /// </summary>
        public static Button Run(ExtractClass extract, int productId, string email, string password, string category, string archive, string outDir, string csvDir, int filesize, Form window = null)
        {
            Button button = null;
            // ImageInfo holds one value per line: a title, the download URL, the archive path, the
            // output folder and the word renders.
            var panel = new scroll_panel { ImageInfo = $"Product {productId}\nhttp://localhost:5000/download/{productId}\n{archive}\n{outDir}\nrenders" };
            var click = new Click { Window = window };
            Action start = () =>
            {
                button = new Button { Tag = productId };
                var bar = new ProgressBar();
                // InvokeRequired is true only on a thread other than the bar's own, so only
                // repaints started from another thread are counted.
                bar.Invalidated += (s, e) => { if (bar.InvokeRequired) Interlocked.Increment(ref OffThreadPaints); };
                button.Controls.Add(bar);
                window?.Controls.Add(button);
                // The args array holds, in order, email, password, an empty slot, the category and
                // the folder that receives product_data.csv.
                click.Run(() => extract.ListView_MouseClick(button, null, new[] { email, password, "", category, csvDir }, filesize, panel));
            };
            // Without a window the handler starts on the test thread. With one, Invoke runs start
            // on the window's thread, and the context's Post sends the handler's continuations
            // back there.
            if (window == null) start(); else window.Invoke(start);
            Assert.True(click.done.Wait(60000));
            return button;
        }
    }

    /// <summary>
    /// Product N downloads to root/N.zip and extracts to root/outN, with root as the CSV folder.
    /// The default caller-side filesize is 336.
    /// </summary>
    Button Download(int productId, string email, string password, int filesize = 336, Form window = null) =>
        Click.Run(extract, productId, email, password, "Category " + productId, Path.Combine(root, productId + ".zip"), Path.Combine(root, "out" + productId), root, filesize, window);

    [Fact]
    public void GoodLoginExtractsRenamesAndRecordsOnce()
    {
        // The starting value of -1 shows whether DownloadsLeftChanged was raised at all.
        int downloadsLeft = -1;
        extract.DownloadsLeftChanged += (s, e) => downloadsLeft = e.DownloadsLeft;
        Download(3, Good, Password);
        // The caller's filesize is smaller than the archive: the progress bar stays full.
        Button button = Download(1, Good, Password, filesize: 10);

        // Merge is the button text after a download that extracted and was recorded. Failed
        // downloads leave it at Working....
        Assert.Equal("Merge", button.Text);
        Assert.False(File.Exists(Path.Combine(root, "1.zip")));
        Assert.Equal(2, downloadsLeft);
        // The archive unpacks into a single folder_… subfolder, which holds the .max scene and a
        // .jpg.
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
        // Each record is three lines: id, category and output folder. Every third line is
        // therefore an id, giving 3, 1, 2. The second download of product 1 adds no record, and
        // product 4 adds none.
        Assert.Equal(new[] { "3", "1", "2" }, records.Where((line, i) => i % 3 == 0));
        Assert.Equal(new[] { "Category 1", Path.Combine(root, "out1") }, records.Skip(4).Take(2));
        Assert.DoesNotContain("Category 4", extract.treeview_downloaded.Nodes.Cast<TreeNode>().Select(n => n.Text));
    }

    [Theory]
    [InlineData(Good, "wrong")]             // the shop answers with its short login text
    [InlineData("expired@example.com", Password)] // the shop answers with an HTML page
    public void NothingIsExtractedWithoutAnArchive(string email, string password)
    {
        // Without an archive the handler stops early. The button keeps Working..., and neither the
        // zip nor out1 is created.
        Button button = Download(1, email, password);
        Assert.Equal("Working...", button.Text);
        Assert.False(File.Exists(Path.Combine(root, "1.zip")));
        Assert.False(Directory.Exists(Path.Combine(root, "out1")));
    }

    [Fact]
    public void ListViewMouseClickLogAnswersForBothLibraries()
    {
        var login = new LoginLibrary.loginClass { UseLocalHost = true };
        string info = $"Product 2\nhttp://localhost:5000/download/2\n{Path.Combine(root, "2.zip")}\n";
        var extractPanel = new scroll_panel { ImageInfo = info + Path.Combine(root, "out2") };
        var loginPanel = new LoginLibrary.scroll_panel { ImageInfo = info + Path.Combine(root, "login2") };

        // okok is the logged path's success answer. Both libraries answer the same strings for the
        // same inputs.
        Assert.Equal("okok", extract.ListView_MouseClick_log(new Button(), new[] { Good, Password }, 0, extractPanel).Result);
        Assert.Equal("okok", login.ListView_MouseClick_log(new Button(), new[] { Good, Password }, 0, loginPanel).Result);
        Assert.Equal("Login failed or unauthorized.", extract.ListView_MouseClick_log(new Button(), new[] { Good, "wrong" }, 0, extractPanel).Result);
        Assert.Equal("Login failed or unauthorized.", login.ListView_MouseClick_log(new Button(), new[] { Good, "wrong" }, 0, loginPanel).Result);
        // After the successful calls the downloaded archive has been removed from root.
        Assert.False(File.Exists(Path.Combine(root, "2.zip")));
        // The archive is extracted before it is deleted.
        Assert.Equal("modern armchair scene", File.ReadAllText(Path.Combine(root, "out2", "modern_armchair", "modern_armchair.max")));
        Assert.Equal("modern armchair scene", File.ReadAllText(Path.Combine(root, "login2", "modern_armchair", "modern_armchair.max")));
    }

    [Fact]
    public void DownloadsInAWindowShowTheirMessagesThroughIt()
    {
        var window = new Window();
        Assert.Equal("Merge", Download(3, Good, Password, window: window.Form).Text);
        Assert.Equal(0, Click.OffThreadPaints); // the progress bar is changed only on its own thread

        // The logged path, clicked in the window: post-processing tells the expired user through it.
        var login = new LoginLibrary.loginClass { UseLocalHost = true, formq = window.Form };
        extract.formq = window.Form;
        string info = $"Product 1\nhttp://localhost:5000/download/1\n{Path.Combine(root, "1.zip")}\n{Path.Combine(root, "out1")}";
        string loginInfo = $"Product 1\nhttp://localhost:5000/download/1\n{Path.Combine(root, "login1.zip")}\n{Path.Combine(root, "login1")}";
        // BeginInvoke starts both logged calls on the window's thread and returns their tasks as
        // soon as they are started.
        var calls = window.Form.BeginInvoke(new Func<Task<string>[]>(() => new[] {
            extract.ListView_MouseClick_log(new Button(), new[] { "expired@example.com", Password }, 0, new scroll_panel { ImageInfo = info }),
            login.ListView_MouseClick_log(new Button(), new[] { "expired@example.com", Password }, 0, new LoginLibrary.scroll_panel { ImageInfo = loginInfo }) }));
        Assert.True(calls.AsyncWaitHandle.WaitOne(10000)); // the window's thread is not held
        // EndInvoke gives back the delegate's task array. Both tasks must finish within 30
        // seconds.
        Assert.True(Task.WaitAll((Task<string>[])window.Form.EndInvoke(calls), 30000));
        // Window closes each message box that opens on its thread and keeps the box's caption: one
        // "Error" box from each library.
        Assert.Equal(new[] { "Error", "Error" }, window.Answered);
        // Close runs on the window's thread, which ends Application.Run there.
        window.Form.Invoke(new MethodInvoker(window.Form.Close));
    }

    [Fact]
    public void AnUnreadableDownloadAcceptedForMax2026IsReported()
    {
        // With is_for_max2026 set, the expired user's answer is still written as a download.
        // Extraction then produces nothing: out1 exists but holds no files.
        extract.is_for_max2026 = true;
        Button button = Download(1, "expired@example.com", Password);
        Assert.Equal("Working...", button.Text);
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "out1"), "*", SearchOption.AllDirectories));
        // The logged path reports it too, and keeps the file.
        string info = $"Product 1\nhttp://localhost:5000/download/1\n{Path.Combine(root, "1.zip")}\n{Path.Combine(root, "out1")}";
        Assert.Equal("Login failed or unauthorized.", extract.ListView_MouseClick_log(new Button(), new[] { "expired@example.com", Password }, 0, new scroll_panel { ImageInfo = info }).Result);
        Assert.True(File.Exists(Path.Combine(root, "1.zip")));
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
        // ../outside.txt would resolve to root itself, outside out, so it is skipped, while
        // inside.txt is written.
        extract.ExtractZipFile(zip, Path.Combine(root, "out"));
        Assert.True(File.Exists(Path.Combine(root, "out", "inside.txt")));
        Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
    }
}
