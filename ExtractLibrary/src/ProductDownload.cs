using System.Drawing;
using System.Windows.Forms;

namespace ExtractLibrary
{
	 /// <summary>
	 /// Per-product download state, kept in ExtractClass.downloads and reused when the same product
	 /// is downloaded again, so its fields carry over between attempts.
	 /// </summary>
	 public class ProductDownload
    {
        public int ProductId { get; set; }
        public string mergeFileA;
		public Form formquick;
        private static readonly Brush CircleBrush = new SolidBrush(Color.Green);
        private static readonly Brush TextBrush = new SolidBrush(Color.White);

        public Image DrawProLabel(Image inputImage, int width, int height)
        {
            // Draws on a copy, so the caller's image is left unchanged; the caller owns and must
            // dispose the returned bitmap.
            Bitmap bitmap = new Bitmap(inputImage);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // The badge covers width by height from the top-left corner; the text is centred
                // in this same rectangle.
                Rectangle rect = new Rectangle(0, 0, width, height);
                int cornerRadius = 10;

                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // The four arcs go clockwise from the top-left, so CloseFigure joins them with
                    // straight edges into one rounded rectangle. The radius of 10 is used as the
                    // arc diameter, so each corner is 5 pixels round.
                    path.AddArc(rect.X, rect.Y, cornerRadius, cornerRadius, 180, 90);
                    path.AddArc(rect.Right - cornerRadius, rect.Y, cornerRadius, cornerRadius, 270, 90);
                    path.AddArc(rect.Right - cornerRadius, rect.Bottom - cornerRadius, cornerRadius, cornerRadius, 0, 90);
                    path.AddArc(rect.X, rect.Bottom - cornerRadius, cornerRadius, cornerRadius, 90, 90);
                    path.CloseFigure();

                    using (Brush brush = new SolidBrush(Color.Green))
                    {
                        g.FillPath(brush, path);
                    }

                    using (Font font = new Font("Arial", 12, FontStyle.Bold))
                    using (Brush textBrush = new SolidBrush(Color.White))
                    using (StringFormat format = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        })
                    {
                        g.DrawString("PRO", font, textBrush, rect, format);
                    }
                }
            }

            return bitmap;

        }
        public string previewText = "Download"; // default button text
        
        /// <summary>
        /// Plain int byte counts keep this in step with ProgressBar.Maximum and Value, which are
        /// ints; archives over about 2 GB would overflow them.
        /// </summary>
        public int _totalFileSize = 0;
        public int _downloadedBytes = 0;

        /// <summary>
        /// imageSize is accepted but not stored.
        /// </summary>
        public ProductDownload(int productId, int imageSize, Form form)
        {
            ProductId = productId;
			formquick = form ;
        }
    }

}
