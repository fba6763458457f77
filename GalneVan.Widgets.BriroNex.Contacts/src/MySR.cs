using System.Collections.Generic;using System.Text;using System.Diagnostics;using System.Collections;using System.Windows.Forms;
using System.Drawing;using System.Data;using System.ComponentModel;using System; 


namespace GalneVan.Widgets.BriroNex.Contacts {
    /// <summary>
    /// Renderer for toolbars; inherits every system drawing step except the border.
    /// </summary>
    public class MySR : ToolStripSystemRenderer {
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        public MySR
()     {        }

/// <summary>
/// Empty override: the base renderer would draw the system border here, so skipping it leaves
/// toolbars drawn with this renderer borderless while all other parts keep the system look.
/// </summary>
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)        {        }
    }
}
