using System.Windows.Forms;

namespace ExtractLibrary
{
    /// <summary>
    /// A panel that carries its product's newline-separated info text in ImageInfo.
    /// </summary>
    public class scroll_panel : Panel
    {
        private string imageInfo;
        // Constructor
        public scroll_panel()
        {
        
        }
        /// <summary>
        /// Readers split this on '\n'; a null value makes them throw.
        /// </summary>
        public string ImageInfo
        {
            get => imageInfo;
            set
            {
                imageInfo = value;
            }
        }

        
    }

}
