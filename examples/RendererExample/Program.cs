using System;
using System.Windows.Forms;
using GalneVan.Widgets.BriroNex.Contacts;

namespace RendererExample
{
    /// <summary>
    /// A window whose toolbar is drawn by MySR: the system look without the border.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ToolStrip objToolStrip = new ToolStrip();
            objToolStrip.Renderer = new MySR();
            objToolStrip.Items.Add("New");
            objToolStrip.Items.Add("Open");
            objToolStrip.Items.Add(new ToolStripSeparator());
            objToolStrip.Items.Add("Export");

            Form objForm = new Form();
            objForm.Text = "MySR toolbar";
            objForm.Controls.Add(objToolStrip);
            Application.Run(objForm);
        }
    }
}
