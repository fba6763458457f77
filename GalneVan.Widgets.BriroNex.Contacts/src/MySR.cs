/*
 * Renders tool strips in the system style but paints no border.
 */
using System.Windows.Forms;

namespace GalneVan.Widgets.BriroNex.Contacts {
    public class MySR : ToolStripSystemRenderer {
        public MySR()
        {
        }

        /// <summary>
        /// Left empty without calling base, so the border is skipped.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
        }
    }
}
