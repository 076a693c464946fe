/*
 * Builds and caches WinForms images for a paged grid of item panels, stamps tag overlays onto
 * thumbnails, downloads images over HTTP, and keeps page-number labels up to date. Tag artwork is
 * read from disk once and scaled by ComposeAlphaMaskSafe. The result is kept either in the tag
 * fields (CreateAlphaMask) or as 48 clones in one of two image lists (AddClonesToGlobalImageList).
 * LoadImageFromUrlAsync and LoadImage fetch bytes and decode them, then fit the picture with
 * ResizeImageSafe or a square letterbox, optionally add a PRO pill, and swap the result into a
 * control while disposing the image it replaces. The public control fields (formQuick, tabControl,
 * the page labels) are not set here and must be assigned by the caller before the methods that use
 * them run; Dispose releases the image lists, both HTTP clients and the tag bitmaps.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
using ExtractLibrary;


namespace listviewQ
{
    /// <summary>
    /// Owns two HttpClient instances, two ImageLists and three tag images, so callers must call
    /// Dispose when the view is torn down.
    /// </summary>
    public class PaginatedListView : IDisposable
    {
       
        /// <summary>
        /// Static, so appends to imageload_log.txt from every instance in the process are
        /// serialised through one lock; LoadImageLogLock does the same for LoadImage_log.txt.
        /// </summary>
        private static readonly object LogLock = new object();
        private static readonly object LoadImageLogLock = new object();
        /// <summary>
        /// Used by LoadImageFromUrlAsync; the constructor gives it a 5-second timeout and a
        /// browser-style User-Agent, and the instance is reused for every thumbnail request.
        /// </summary>
        private readonly HttpClient SharedHttpClient = new HttpClient();
        /// <summary>
        /// Configured in InitializeUI with a 10-second timeout; it is released in Dispose.
        /// </summary>
        private readonly HttpClient http_Client = new HttpClient();

        /// <summary>
        /// Owner window passed to every SafeMessageBox call, so error dialogs are parented to it.
        /// </summary>
        public Form formQuick;
        public TabControl tabControl;
        public TreeView treeview_downloads;
        public Label lblPage;
        public Label lblPage_downloads;

        /// <summary>
        /// Selects which pager BindListView updates: false means the main list (currentPage,
        /// dataCount, pageSize), true means the downloads list.
        /// </summary>
        public bool listview_id;
        /// <summary>
        /// Zero-based page index; BindListView shows it plus one.
        /// </summary>
        public int currentPage;
        public int dataCount;
        /// <summary>
        /// Starts at -1, so until a caller sets it the downloads label reads "0 of N".
        /// </summary>
        public int currentPage_downloads = -1;
        public int pageSize = 100;
        public int dataCount_downloads;
        public int pageSize_downloads = 100;

        /// <summary>
        /// Blue and green tag lists filled by AddClonesToGlobalImageList with the "blue" and
        /// "green" targets respectively.
        /// </summary>
        public ImageList globalImageList;
        public ImageList globalImageListgr;
        public bool use_quick_download = true;

        /// <summary>
        /// Overlay bitmaps; CreateAlphaMask replaces the blue and green download tags, disposing
        /// the previous ones first.
        /// </summary>
        public Image img_protag;
        public Image img_downloadbluetag;
        public Image img_downloadgreetag;

        /// <summary>
        /// Construction sets up both HTTP clients and creates empty image lists; no controls are
        /// touched, so the public control fields can be assigned afterwards.
        /// </summary>
        public PaginatedListView()
        {
            // This is a process-wide static setting, so it affects every ServicePointManager-based
            // connection in the application, not only this instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    
            
            listview_id = false;
            InitializeUI();

            // Done after InitializeUI, which configures only http_Client, so each client gets its
            // own timeout and User-Agent.
            SharedHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
            SharedHttpClient.Timeout = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// Null-conditional calls let Dispose run even when CreateAlphaMask never created the tag
        /// images; each image list disposes along with the images it holds.
        /// </summary>
        public void Dispose()
        {
            globalImageList?.Dispose();
            globalImageListgr?.Dispose();
            SharedHttpClient.Dispose();
            http_Client.Dispose();
            img_protag?.Dispose();
            img_downloadbluetag?.Dispose();
            img_downloadgreetag?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Creates both image lists empty; their sizes and contents are set later by
        /// InitializeImageList or AddClonesToGlobalImageList.
        /// </summary>
        private void InitializeUI()
        {
            http_Client.Timeout = TimeSpan.FromSeconds(10);
            http_Client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");

            globalImageList = new ImageList();
            globalImageListgr = new ImageList();
        }

        /// <summary>
        /// DrawItem handler hooked up by customTabs: for the tab at e.Index it outlines the tab
        /// rectangle in blue and draws its caption in red bold Arial, clipped to that rectangle.
        /// </summary>
        private void DrawTabHeader(object sender, DrawItemEventArgs e)
        {
                Graphics g = e.Graphics;
                Rectangle tabRect = ((TabControl)sender).GetTabRect(e.Index);
                string tabText = ((TabControl)sender).TabPages[e.Index].Text;

                using (Pen p = new Pen(Color.Blue))
                using (Font font = new Font("Arial", 11, FontStyle.Bold))
                using (Brush brush = new SolidBrush(Color.Red))
                {
                    g.DrawRectangle(p, tabRect);
                    g.DrawString(tabText, font, brush, tabRect);
                }
            
        }

      /// <summary>
      /// Requires tabControl to be assigned. Each call adds two more pages and another DrawItem
      /// subscription, so repeated calls duplicate both.
      /// </summary>
      public void customTabs()
            {


                // OwnerDrawFixed is what makes the control raise DrawItem, letting DrawTabHeader
                // paint every header at the fixed 150x40 item size.
                tabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
                tabControl.SizeMode = TabSizeMode.Fixed;
                tabControl.ItemSize = new Size(150, 40);

                // Set font for tab text
                tabControl.Font = new Font("Segoe UI", 12, FontStyle.Bold);

                // Add tabs
                TabPage tabPage1 = new TabPage("test1");
                TabPage tabPage2 = new TabPage("test2");

                tabControl.TabPages.Add(tabPage1);
                tabControl.TabPages.Add(tabPage2);
                tabControl.GetTabRect(0);

                // Invalidate forces a repaint, so the new owner-drawn headers appear without
                // waiting for another paint.
                tabControl.DrawItem += DrawTabHeader;
                tabControl.Invalidate();
            }

        /// <summary>
        /// Fills the list with count transparent bitmaps so every index up to count-1 is valid
        /// before real images arrive; count 0 just leaves the list empty.
        /// </summary>
        public void InitializeImageList(ImageList imageList, Size size, int count = 48)
        {
            imageList.Images.Clear();

            for (int i = 0; i < count; i++)
            {
                // The bitmap is not disposed here because the image list holds it after Add.
                Bitmap placeholderImage = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);  // Transparent placeholder
                using (Graphics g = Graphics.FromImage(placeholderImage))
                {
                    g.Clear(Color.Transparent);
                }
                imageList.Images.Add(placeholderImage);
            }
        }

        /// <summary>
        /// Draws on the passed image itself and returns the same instance, so the caller's bitmap
        /// is changed in place; any is_pro value other than 1 returns it untouched.
        /// </summary>
        public Image AddProTag(Image image,int is_pro)
        {
            if (is_pro == 1)
                {

                using Font tagFont = new Font("Courier New", 8.25f, FontStyle.Regular);

                using (Graphics g = Graphics.FromImage(image))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    using Brush whiteBrush = new SolidBrush(Color.White);
                    using Brush purpleBrush = new SolidBrush(Color.Purple);

                    string text = "PRO";

                    // Get bounding box
                    SizeF textSize = g.MeasureString(text, tagFont);

                    // Padding and positioning
                    int padding = 1;
                    int x = padding + 1; // Nudge 1px right
                    // Anchors the badge near the bottom-left: with a 100-pixel-high image, y is
                    // 100 minus the measured text height minus 5, and the ellipse starts one pixel
                    // further left and up than the text.
                    int y = image.Height - (int)textSize.Height - padding - 4;

                    // Draw filled purple circle
                    g.FillEllipse(
                        purpleBrush,
                        x - padding,
                        y - padding,
                        textSize.Width + (2 * padding) + 2, // 2px wider
                        textSize.Height + (2 * padding) + 2 // 2px taller
                    );

                    // Draw white "PRO" text
                    g.DrawString(text, tagFont, whiteBrush, x + 1, y); // text +1px right
                }
            }

               return image;
        }

        /// <summary>
        /// Stamps a green check badge in the bottom-right corner of baseImage in place; nothing is
        /// drawn when lvDownloaded is true or baseImage is null.
        /// </summary>
        private void InitializeProgress100(Image baseImage,bool lvDownloaded)
        {
            // The lvDownloaded check comes before the null check, so a true flag returns even for
            // a null image.
            if (lvDownloaded == true)
            {
                return;
              
            }

            
            int size = 18;
            Brush backgroundBrush = new SolidBrush(Color.Green);
            Font font = new Font("Courier New", 7f, FontStyle.Regular);
            Brush textBrush = new SolidBrush(Color.White);
           

            if (baseImage == null)
                return;

            using (Graphics g = Graphics.FromImage(baseImage))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // An 18-pixel circle inset 5 pixels: on a 100x100 image x and y are both 100 - 18
                // - 5 = 77, and the check mark is centred in it, nudged 2 pixels down.
                int x = baseImage.Width - size - 5;
                int y = baseImage.Height - size - 5;

                g.FillEllipse(backgroundBrush, x, y, size, size);

                string text = "✔";
                SizeF textSize = g.MeasureString(text, font);
                PointF textPosition = new PointF(
                    x + (size - textSize.Width) / 2,
                    y + (size - textSize.Height) / 2 + 2
                );

                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                g.DrawString(text, font, textBrush, textPosition);
            }



           
        }

        /// <summary>
        /// Draws a thin green ring in place on img, in the bottom-right corner.
        /// </summary>
        private void drawCircle(Image img)
        {
            int size = 20;
            Pen backgroundBrush = new Pen(Color.Green, 1);

            using (Graphics g = Graphics.FromImage(img))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // With a 100x100 image the ring's box starts at x = 100 - 20 - 5 + 2 = 77 and y =
                // 78, so it ends 3 and 2 pixels inside the right and bottom edges.
                int x = img.Width - size - 5 + 2;
                int y = img.Height - size - 5 + 3;

                g.DrawEllipse(backgroundBrush, x, y, size, size);



            }



           
        }

        /// <summary>
        /// Draws, in place, a crimson ring with a downward arrow in the bottom-right corner of img.
        /// </summary>
        private void drawCircleWithArrow(Image img)
        {
            int size = 18;
            Pen backgroundBrush = new Pen(Color.Crimson, 1); // Outer circle
            Pen arrowPen = new Pen(Color.Crimson, 2);        // Arrow pen
            arrowPen.EndCap = LineCap.Round;                 // Rounded line ends

            using (Graphics g = Graphics.FromImage(img))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;

                int x = img.Width - size - 5 + 2;
                int y = img.Height - size - 5 + 3;

                // Draw outer circle
                g.DrawEllipse(backgroundBrush, x, y, size, size);

                // Draw arrow inside
                float centerX = x + size / 2f;
                // On a 100x100 image the ring box is at (79, 80) and 18 wide, so the centre is
                // (88, 89) and the shaft runs from y 84 to 94.
                float centerY = y + size / 2f;
                float arrowSize = 10;

                // Vertical line
                g.DrawLine(arrowPen, centerX, centerY - arrowSize / 2, centerX, centerY + arrowSize / 2);

                // Arrow head
                PointF point1 = new PointF(centerX - 5, centerY + arrowSize / 2 - 7);
                // Both head points sit 7 pixels above the shaft tip, 5 pixels either side; on the
                // 100x100 example these are (83, 87) and (93, 87), meeting at (88, 94) to form a
                // downward chevron.
                PointF point2 = new PointF(centerX + 5, centerY + arrowSize / 2 - 7);

                // The round end cap on arrowPen smooths the meeting point of the two head strokes.
                g.DrawLine(arrowPen, point1, new PointF(centerX, centerY + arrowSize / 2));
                g.DrawLine(arrowPen, point2, new PointF(centerX, centerY + arrowSize / 2));
            }
        }



        /// <summary>
        /// Returns a new transparent bitmap of exactly the target size with the image scaled to fit
        /// and centred; the caller owns it, and originalImage is left unchanged.
        /// </summary>
        public static Bitmap ResizeImageSafe(Image originalImage, int targetWidth, int targetHeight)
        {
            Bitmap resizedImage = new Bitmap(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(resizedImage))
            {
                g.Clear(System.Drawing.Color.Transparent);
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // Calculate scaling factor
                float scale = Math.Min((float)targetWidth / originalImage.Width, (float)targetHeight / originalImage.Height);

                // Compute new size and position
                int newWidth = (int)(originalImage.Width * scale);
                // The smaller ratio keeps the aspect ratio: 400x200 into 100x100 gives scale 0.25,
                // so 100x50 drawn at (0, 25), leaving transparent bands above and below.
                int newHeight = (int)(originalImage.Height * scale);
                int posX = (targetWidth - newWidth) / 2;
                int posY = (targetHeight - newHeight) / 2;

                // Draw the resized image onto the target
                g.DrawImage(originalImage, posX, posY, newWidth, newHeight);
            }

            // Return the new bitmap
            return resizedImage;
        }

        /// <summary>
        /// Returns a new 32bpp ARGB copy of img scaled by scale, on a transparent background; with
        /// a 64x64 image and scale 0.5 the result is 32x32.
        /// </summary>
        public static Bitmap ComposeAlphaMaskSafe(Image img, float scale)
        {
            // The sizes are truncated, so very small scales can yield zero width or height, and
            // the Bitmap constructor then throws.
            int newWidth = (int)(img.Width * scale);
            int newHeight = (int)(img.Height * scale);

            // Create temporary scaled image to clone
            using (Bitmap tempImage = new Bitmap(img, new Size(newWidth, newHeight)))
            {
                // The scaled temp bitmap is redrawn onto an explicit ARGB canvas so the result has
                // an alpha channel whatever the source pixel format was.
                Bitmap clone = new Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                using (Graphics g = Graphics.FromImage(clone))
                {
                    g.Clear(Color.Transparent);
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // DrawImageUnscaled is enough because tempImage already has the target size;
                    // tempImage is disposed when the using block ends, after the copy.
                    g.DrawImageUnscaled(tempImage, 0, 0);
                }

                return clone;
            }
        }

        /// <summary>
        /// Builds a new canvas: the original is fitted and centred with the same maths as
        /// ResizeImageSafe, then tags are drawn at their own pixel size, never scaled.
        /// </summary>
        public static Bitmap PrepareImageWithTags(
    Image original,
    Size targetSize,
    Image proTag = null,
    Image downloadTag = null,
    bool isDownloaded = false,
    bool isQuickDownload = false)
        {
            Bitmap canvas = new Bitmap(targetSize.Width, targetSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(canvas))
            {
                g.Clear(Color.Transparent);
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // Scale & center original image
                float scale = Math.Min((float)targetSize.Width / original.Width, (float)targetSize.Height / original.Height);
                // Example: a 200x100 original on a 50x50 target gives scale 0.25, drawn at 50x25
                // from (0, 12) because the integer division truncates.
                int newWidth = (int)(original.Width * scale);
                int newHeight = (int)(original.Height * scale);
                int posX = (targetSize.Width - newWidth) / 2;
                int posY = (targetSize.Height - newHeight) / 2;
                g.DrawImage(original, posX, posY, newWidth, newHeight);

                // Optional PRO tag (top-left)
                if (proTag != null)
                {
                    // The PRO tag goes at the top-left corner at its native size, drawn after the
                    // thumbnail so it sits on top.
                    g.DrawImage(proTag, 0, 0);
                }

                // Download icon logic (bottom-right)
                if (isQuickDownload)
                {
                    // The download tag is drawn only when isQuickDownload is true and a tag is
                    // supplied; it is anchored so its bottom-right corner touches the canvas
                    // corner.
                    Image tagToDraw = downloadTag;

                    if (tagToDraw != null)
                    {
                        // A tag larger than the canvas gives negative offsets, and its top-left
                        // part is then clipped.
                        int posXtag =  canvas.Width - tagToDraw.Width;
                        int posYtag =  canvas.Height - tagToDraw.Height;
                        g.DrawImage(tagToDraw, posXtag, posYtag);
                    }
                }
            }

            return canvas;
        }




        /// <summary>
        /// Repaints the list view on its UI thread; Invoke blocks the calling thread until the
        /// refresh finishes, and a null list is ignored.
        /// </summary>
        private void RefreshListViewSafe(ListView listView)
        {
            if (listView == null) return;

            if (listView.InvokeRequired)
            {
                listView.Invoke(new Action(() => { listView.Refresh(); }));
            }
            else
            {
                
                    listView.Refresh();
            }
        }
      

        /// <summary>
        /// Both files are checked up front, so a missing one shows one error and leaves the
        /// existing tag images as they were.
        /// </summary>
        public void CreateAlphaMask(string img2file, float scale2, string img3file, float scale3)
        {



            try
            {
           

                // Checking existence first gives a specific message instead of the generic catch
                // text; a file deleted between the check and the load still lands in the catch.
                if (!File.Exists(img2file) || !File.Exists(img3file))
                {
                    SafeMessageBox.Show( formQuick,"One or more image files are missing!", "listviewQ File Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
                    return;
                }

                // Image.FromFile keeps the file open until the image is disposed, so the using
                // blocks release both files once the scaled copies have been made.
                using (Image baseImageBlue = Image.FromFile(img2file))
                using (Image baseImageGreen = Image.FromFile(img3file))
                {
                    

                    // The new bitmaps replace the tag fields, whose previous pair is disposed first.
                    img_downloadbluetag?.Dispose();
                    img_downloadgreetag?.Dispose();
                    img_downloadbluetag = ComposeAlphaMaskSafe(baseImageBlue, scale2);
                    img_downloadgreetag = ComposeAlphaMaskSafe(baseImageGreen, scale3);

                   

                }
            }
            catch (Exception ex)
            {
                SafeMessageBox.Show( formQuick,"Error creating alpha masks: " + ex.Message, "Alpha Mask Error",MessageBoxButtons.OK, MessageBoxIcon.Error);
               
            }


        }

        /// <summary>
        /// Appends one timestamped line to imageload_log.txt beside the executing assembly; all
        /// errors, including I/O and path errors, are swallowed so logging never interrupts the
        /// caller.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                string logPath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "imageload_log.txt");
                // The lock only orders writers inside this process; another process writing the
                // same file is not coordinated.
                lock (LogLock)
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Empties the same imageload_log.txt that Log appends to; errors are ignored, and the call
        /// does not take LogLock.
        /// </summary>
        public void FlushLogFile()
        {
            try
            {
                string logPath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "imageload_log.txt");

                File.WriteAllText(logPath, string.Empty); // Truncates file to zero bytes
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Works on a copy made with new Bitmap(inputImage), so the input is left unchanged and the
        /// caller owns both images.
        /// </summary>
        public Image DrawProLabel(Image inputImage, int width, int height)
        {
            Bitmap outputImage = new Bitmap(inputImage);

            using (Graphics g = Graphics.FromImage(outputImage))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // Draw with padding: slightly right & down

                


                Rectangle rect = new Rectangle(4, 4, width, height); // x: +4, y: +4
                // AddArc takes the bounding box of the ellipse, so a 10-pixel box rounds each
                // corner with a radius of 5 pixels.
                int radius = 10;

                using (GraphicsPath path = new GraphicsPath())
                {
                    // The arcs run clockwise from the top-left (180°), top-right (270°),
                    // bottom-right (0°) and bottom-left (90°) and join into one rounded rectangle;
                    // for 29x16 it spans from (4, 4) to (33, 20).
                    path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);
                    path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);
                    path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);
                    path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);
                    path.CloseFigure();

                    using (Brush brush = new SolidBrush(Color.Green))
                        g.FillPath(brush, path);

                    using (Font font = new Font("Arial", 7, FontStyle.Bold))
                    using (Brush textBrush = new SolidBrush(Color.White))
                    using (StringFormat format = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        })
                    {

                        // Center text inside pill (also shifted)
                        g.DrawString("PRO", font, textBrush, rect.X + 14, rect.Y + 9, format);
                    }
                }
            }

            return outputImage;
        }

        /// <summary>
        /// target must be exactly "blue" or "green". For any other string no list is cleared or
        /// filled, yet the ternary below still resizes globalImageList.
        /// </summary>
        public void AddClonesToGlobalImageList(string baseImagePath, float tagScale,string target)
        {
            

            // Clearing happens before the file check, so a missing file leaves the selected list
            // empty, not with its old tags.
            if(target== "blue")
            {
                globalImageList.Images.Clear(); 
            }
            if (target== "green")
            {
                globalImageListgr.Images.Clear();
            }

            try
            {
                // The message names the blue tag whatever target is being built.
                if (!File.Exists(baseImagePath))
                {
                    SafeMessageBox.Show( formQuick,"Blue tag image file is missing!", "File Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
                    return;
                }

                using (Image baseImage = Image.FromFile(baseImagePath))
                {
                    // ImageSize is set before any Add because an ImageList stores every image at
                    // its current ImageSize; a 40x40 file at tagScale 0.5 gives 20x20 entries.
                    int newWidth = (int)(baseImage.Width * tagScale);
                    int newHeight = (int)(baseImage.Height * tagScale);

                    (target == "green" ? globalImageListgr : globalImageList).ImageSize = new Size(newWidth, newHeight);

                    // Create once, reuse clones
                    using Bitmap scaledAlphaMask = ComposeAlphaMaskSafe(baseImage, tagScale);

                    for (int i = 0; i < 48; i++) // 48 images hardcoded...
                    {
                        // Each entry gets its own clone of the single scaled bitmap, built once by
                        // ComposeAlphaMaskSafe and disposed by its using statement when the block
                        // ends.
                        Image clone = (Image)scaledAlphaMask.Clone();
                        if (target == "blue")
                        {
                            globalImageList.Images.Add(clone);
                        }
                        else if (target == "green")
                        {
                            globalImageListgr.Images.Add(clone);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SafeMessageBox.Show( formQuick,"Error creating scaled tag images: " + ex.Message, "Clone Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Expects pnl to hold an image panel at child 0 and a button at child 1; with no children
        /// it returns silently, without changing the panel.
        /// </summary>
        public async Task LoadImageFromUrlAsync(string url, FlowLayoutPanel flowLayoutPanel,Panel pnl,bool is_pro,bool isDownloaded)
        {
            if (string.IsNullOrEmpty(url))
            {
                SafeMessageBox.Show( formQuick,("🚫 URL is null."),"Notice",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            Panel imgpnl = null;
            Button but = null;
            // Only the child count is checked here; the casts assume the Panel-then-Button order.
            if (pnl.Controls.Count > 0)
            {
               imgpnl = (Panel)pnl.Controls[0];
               but = (Button)pnl.Controls[1];

            }

            // The earlier return for an empty Controls collection leaves both null, and these
            // checks end the call without a message.
            if (imgpnl == null)
            {
                return ;
            }
            if (but == null)
            {
                return;
            }
            byte[] imageData;
            try
            {
                
                // When awaited from the UI thread, the code after this await runs back on that
                // thread, which lets the rest of the method update pnl, imgpnl and but directly.
                imageData = await SharedHttpClient.GetByteArrayAsync(url);
                if (imageData == null || imageData.Length == 0)
                {
                    SafeMessageBox.Show( formQuick,"🚫 Downloaded imageData is empty.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    pnl.Visible = false; return ;
                }
            }
            catch (Exception)
            {
                // Network failures and timeouts (5 s on SharedHttpClient) hide the card without
                // any message, unlike an empty response, which also shows a notice.
                pnl.Visible = false;
                return;
            }

            try
            {
                using (MemoryStream ms = new MemoryStream(imageData))
                using (Image originalImage = Image.FromStream(ms))
                {
                    // The thumbnail is fitted to the image panel's current size, so the panel must
                    // already be laid out when the download finishes.
                    Image resized = ResizeImageSafe(originalImage, imgpnl.Width, imgpnl.Height);
                    if (resized == null)
                    {
                        SafeMessageBox.Show( formQuick,("🚫 Resize returned null."),"Notice",MessageBoxButtons.OK,MessageBoxIcon.Information);
                        return;
                    }
                    if(is_pro==true)
                    {
                        // DrawProLabel returns a new bitmap, so the using disposes the unlabelled
                        // resize once the labelled copy has replaced it.
                        using (Image plain = resized) resized = DrawProLabel(plain, 29, 16);
                    }

                    try
                    {
                        // The old background is disposed before being replaced, so no other
                        // control may share that image instance.
                        if (imgpnl?.BackgroundImage != null)
                        {
                            imgpnl.BackgroundImage.Dispose();
                        }
                        imgpnl.BackgroundImage = resized;
                    }
                    catch (Exception){ SafeMessageBox.Show( formQuick,"🚫 Backgroundimage error.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information); }

                    
                    try
                    {
                        // For downloaded items the button becomes "Merge", and its first child
                        // control, if present, is hidden.
                        if (isDownloaded == true)
                        {
                            but.Text = "Merge";
                            but.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                            if (but.Controls.Count > 0)
                            {
                                but.Controls[0].Visible = false;
                            }
                        }
                    }
                    catch (Exception) { SafeMessageBox.Show( formQuick,"Show Merge text error.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                    
                }
            }
            catch (Exception ex)
            {
                SafeMessageBox.Show( formQuick,"❌ Outer error:\n" + ex.Message, "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

        }
        
        private async void LoadData()
        { }
       
        /// <summary>
        /// Shows "current of total" on whichever label listview_id selects; a null label means
        /// nothing is updated.
        /// </summary>
        public void BindListView()
        {
            {
                if (listview_id == false)
                {
                    if (lblPage != null)
                    {
                        // Max(dataCount, 1) keeps at least one page: 250 items at 100 per page
                        // gives ceil(2.5) = 3, so page 0 reads "1 of 3", and 0 items reads "1 of
                        // 1".
                        int pageCount = (int)Math.Ceiling((double)Math.Max(dataCount, 1) / pageSize);
                        lblPage.Text = $"{currentPage + 1} of {pageCount}";
                    }
                }
                else
                {
                    if (lblPage_downloads != null)
                    {
                        // The same rule applies to the downloads pager: 101 downloads at 100 per
                        // page gives 2 pages.
                        int pageCount_downloads = (int)Math.Ceiling((double)Math.Max(dataCount_downloads, 1) / pageSize_downloads);
                        lblPage_downloads.Text = $"{currentPage_downloads + 1} of {pageCount_downloads}";
                    }
                }
            }




        }

        /// <summary>
        /// Like Log but writes LoadImage_log.txt under its own lock, so the two log files never
        /// block each other.
        /// </summary>
        private void LogLoadImage(string message)
        {
            try
            {
                string logPath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "LoadImage_log.txt");
                lock (LoadImageLogLock)
                {
                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Quietly skips null arguments, disposed boxes and hidden boxes; in those cases newBitmap
        /// is not assigned and stays owned by the caller.
        /// </summary>
        void AssignImageSafe(PictureBox pictureBox, Bitmap newBitmap)
        {
            if (pictureBox == null || newBitmap == null)
                return;

            if (pictureBox.IsDisposed)
                return;

            if (!pictureBox.Visible)
                return;

            try
            {
                // Invoke marshals the swap onto the control's UI thread and waits for it; disposal
                // is checked again inside because it can happen before the delegate runs.
                if (pictureBox.InvokeRequired)
                {
                    pictureBox.Invoke(new MethodInvoker(() =>
                    {
                        if (!pictureBox.IsDisposed)
                            AssignImageInternal(pictureBox, newBitmap);
                    }));
                }
                else
                {
                    AssignImageInternal(pictureBox, newBitmap);
                }
            }
            catch (ObjectDisposedException)
            {
                // Control was disposed between check and invoke
            }
            catch (InvalidOperationException)
            {
                // Likely handle destroyed or not created yet
            }
        }

        /// <summary>
        /// The previous Image is disposed before the new one is set, so a bitmap already shown in
        /// the box must not be passed again or used elsewhere afterwards.
        /// </summary>
        void AssignImageInternal(PictureBox pictureBox, Bitmap newBitmap)
        {
            // Dispose previous image if needed
            if (pictureBox.Image != null)
            {
                // Setting Image to null right after disposal keeps the box from painting a
                // disposed bitmap before the new one is assigned.
                pictureBox.Image.Dispose();
                pictureBox.Image = null;
            }

            if (newBitmap != null)
                pictureBox.Image = newBitmap;
        }

       
        /// <summary>
        /// async void, so callers cannot await or observe completion; every failure, including an
        /// out-of-range currentIndex, is caught and reported through SafeMessageBox.
        /// </summary>
        public async void LoadImage(PictureBox pictureBox, int currentIndex, string[] imageFiles)
        {
            // A fresh client per call, disposed when the load finishes, and without the shared
            // clients' timeout or User-Agent.
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    byte[] imageData = await httpClient.GetByteArrayAsync(imageFiles[currentIndex]);
                    using (MemoryStream ms = new MemoryStream(imageData))
                    using (Image originalImage = Image.FromStream(ms))
                    {
                        // The picture is letterboxed into a square at its own resolution, not
                        // rescaled: 300x200 becomes 300x300 with 50-pixel dark grey bands above
                        // and below.
                        int maxSide = Math.Max(originalImage.Width, originalImage.Height);
                        Bitmap displayImage = new Bitmap(maxSide, maxSide);

                        using (Graphics g = Graphics.FromImage(displayImage))
                        {
                            g.Clear(Color.FromArgb(56, 56, 56)); // background
                            int offsetX = (maxSide - originalImage.Width) / 2;
                            int offsetY = (maxSide - originalImage.Height) / 2;
                            g.DrawImage(originalImage, offsetX, offsetY, originalImage.Width, originalImage.Height);
                        }

                        // The old image is disposed only after the new one has been fully built,
                        // so a failed download leaves the current picture in place.
                        pictureBox.Image?.Dispose();
                        pictureBox.Image = displayImage;
                    }
                }
                catch (Exception ex)
                {
                    SafeMessageBox.Show( formQuick,"Failed to load image: " + ex.Message, "Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            }
        }

    }
}
