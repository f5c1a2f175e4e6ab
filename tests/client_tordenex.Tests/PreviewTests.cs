/*
 * Tests the print preview window. One test clicks each zoom item and checks the zoom it sets. The
 * other opens a preview through MessageProcess's private show handler, presses print and waits for
 * a PDF file. Both build their document with Lines.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace client_tordenex.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one at a time and gives them the same ClientFixture.
    /// </summary>
    [Collection("client")]
    public class PreviewTests
    {
        private readonly ClientFixture _client;

        public PreviewTests(ClientFixture client)
        {
            _client = client;
        }

        /// <summary>
        /// Reads a private instance field of the form by name. A misspelt name makes GetField
        /// return null, and the call then throws.
        /// </summary>
        private static T Field<T>(PrintPreviewForm form, string name)
        {
            return (T)typeof(PrintPreviewForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static PrintDocument Lines()
        {
            PrintDocument document = new PrintDocument();
            // HasMorePages stays false, so the document has one page.
            document.PrintPage += (s, e) => e.Graphics.DrawString("first line\nsecond line", new Font(FontFamily.GenericSansSerif, 12), Brushes.Black, 50, 50);
            return document;
        }

        [Fact]
        public void ZoomItemsSetTheirLevelAndTheSplitButtonZoomsAutomatically()
        {
            _client.Ui(() =>
            {
                using (PrintPreviewForm preview = new PrintPreviewForm())
                {
                    preview.Document = Lines();
                    preview.Show();
                    foreach (var level in new[] { Tuple.Create("zoom_500", 5.0), Tuple.Create("zoom_200", 2.0), Tuple.Create("zoom_150", 1.5), Tuple.Create("zoom_100", 1.0),
                        Tuple.Create("zoom_75", 0.75), Tuple.Create("zoom_50", 0.5), Tuple.Create("zoom_25", 0.25), Tuple.Create("zoom_10", 0.1) })
                    {
                        // Each item must set Zoom to its factor, compared to six decimal places
                        // (for example, zoom_75 gives 0.75), and turn AutoZoom off.
                        Field<ToolStripMenuItem>(preview, level.Item1).PerformClick();
                        Assert.Equal(level.Item2, preview.print_content.Zoom, 6);
                        Assert.False(preview.print_content.AutoZoom);
                    }
                    // PerformButtonClick clicks the button part of the split button, not its
                    // dropdown, and that must turn AutoZoom back on.
                    Field<ToolStripSplitButton>(preview, "btn_zoom").PerformButtonClick();
                    Assert.True(preview.print_content.AutoZoom);
                }
            });
        }

        // The print button prints and closes the window with OK, which the main window hands back to MessageProcess.
        [Fact]
        public void PrintClosesThePreviewWithOk()
        {
            var handler = (ShowPrintPreview_Handler)typeof(MessageProcess).GetField("OnShowPrintPreview", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MessageProcess.Instance);
            // Task.Run leaves this thread free to find the form and click print. The handler's
            // bool result is read only after that click.
            Task<bool> shown = Task.Run(() => handler(Lines()));
            PrintPreviewForm preview = null;
            // Polls until a PrintPreviewForm is open and keeps the first one found.
            ClientFixture.WaitFor(() => (preview = _client.Ui(() => Application.OpenForms.OfType<PrintPreviewForm>().FirstOrDefault())) != null);
            string pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            // Counting the files already there means only a newly written file passes the check at
            // the end.
            int printed = Directory.Exists(pdf) ? Directory.GetFiles(pdf).Length : 0;
            _client.Ui(() => preview.print_content.Refresh());
            _client.Ui(() => Field<ToolStripButton>(preview, "btn_print").PerformClick());
            Assert.True(shown.Wait(30000));
            Assert.True(shown.Result);
            // cups-pdf, the printer here, writes the print to ~/PDF.
            ClientFixture.WaitFor(() => Directory.Exists(pdf) && Directory.GetFiles(pdf).Length > printed, 30000);
        }
    }
}
