/*
 * Checks that MySR draws a ToolStrip exactly as ToolStripSystemRenderer does, except for the
 * bottom border rows. The same two-button strip is drawn with each renderer into a bitmap, and the
 * bitmaps are compared pixel by pixel.
 */
using System.Drawing;
using System.Windows.Forms;
using GalneVan.Widgets.BriroNex.Contacts;
using Xunit;

namespace Tests
{
    public class RendererTests
    {
        /// <summary>
        /// Draws a 160 by 25 strip with the given renderer; the ToolStrip is disposed, and the
        /// caller gets the bitmap.
        /// </summary>
        private static Bitmap Draw(ToolStripRenderer p_objRenderer)
        {
            using (ToolStrip objToolStrip = new ToolStrip())
            {
                objToolStrip.Renderer = p_objRenderer;
                objToolStrip.Items.Add("New");
                objToolStrip.Items.Add("Open");
                objToolStrip.Size = new Size(160, 25);
                Bitmap objBitmap = new Bitmap(160, 25);
                objToolStrip.DrawToBitmap(objBitmap, new Rectangle(0, 0, 160, 25));
                return objBitmap;
            }
        }

        [Fact]
        public void MySR_DrawsTheSystemToolbarWithoutItsBorder()
        {
            Bitmap objSystem = Draw(new ToolStripSystemRenderer());
            Bitmap objMySR = Draw(new MySR());
            // The system border takes the two bottom rows; MySR leaves the background there.
            int iBorderTop = objSystem.Height - 2;
            // MySR's colour at (150, 2), near the right end of the top row, serves as its
            // background colour.
            Color objBackground = objMySR.GetPixel(150, 2);

            bool bSystemBorder = false;
            for (int x = 0; x < objSystem.Width; x++)
            {
                for (int y = 0; y < objSystem.Height; y++)
                {
                    if (y < iBorderTop)
                        Assert.Equal(objSystem.GetPixel(x, y), objMySR.GetPixel(x, y));
                    else
                    {
                        Assert.Equal(objBackground, objMySR.GetPixel(x, y));
                        bSystemBorder |= objSystem.GetPixel(x, y) != objBackground;
                    }
                }
            }
            // The system renderer must really draw something other than that background in the
            // bottom rows; otherwise the comparison there would prove nothing.
            Assert.True(bSystemBorder);
        }
    }
}
