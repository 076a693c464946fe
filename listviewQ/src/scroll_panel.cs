/*
 * Panel subclass that adds only a settable string property, ImageInfo, backed by a private field,
 * with no other change to panel behavior.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Net.Http;

namespace listviewQ
{
    public class scroll_panel : Panel
    {
        private string imageInfo;

        public scroll_panel() 
        {
        }
        // Property to get/set the ImageInfo (image folder path)
        public string ImageInfo
        {
            get => imageInfo;
            set => imageInfo = value;
        }
    }
}
