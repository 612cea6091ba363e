using System.Drawing;
using System.Windows.Forms;

namespace MyDownloader.Core.UI
{
    /// <summary>
    /// A label whose background lets the window's picture show through.
    /// </summary>
    public class TransparentLabel : Label
    {
        public TransparentLabel()
        {
            this.BackColor = Color.Transparent;
        }
    }
}
