/*
 * Shows a print preview of a PrintDocument passed in through Document, with a toolbar to print,
 * choose a fixed zoom, fit the page to the window, or open help. At Load the designer's captions
 * are replaced with localized strings. Printing sends the document to the printer and closes the
 * form with DialogResult.OK. Shake lets other code draw attention to a preview that is already
 * open.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace client_tordenex
{
    public partial class PrintPreviewForm : Form
    {
        /// <summary>
        /// Write-only property that replaces the previewed document; the preview shows whatever
        /// document was assigned last.
        /// </summary>
        public PrintDocument Document
        {
            set { this.print_content.Document = value; }
        }

        public PrintPreviewForm()
        {
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
            UpdateStyles();

            InitializeComponent();

            // Starts with an empty document so that print_content.Document is never null, even if
            // no caller assigns one.
            this.print_content.Document = new PrintDocument();
        }

        private void PrintPreviewForm_Load(object sender, EventArgs e)
        {
            ApplayResource();
        }

        private void PrintPreviewForm_Shown(object sender, EventArgs e)
        {
            BringToFront();
            Activate();
            print_toolbar.Focus();
        }

        /// <summary>
        /// Runs at Load, after InitializeComponent, so these localized strings override the
        /// designer's captions.
        /// </summary>
        private void ApplayResource()
        {
            ResourceManager r = new ResourceManager("client_tordenex.Lang", Assembly.GetExecutingAssembly());
            this.Text = r.GetString("preview_window_name");
            btn_print.Text = r.GetString("preview_btn_print");
            btn_zoom.Text = r.GetString("preview_btn_zoom");
            btn_help.Text = r.GetString("preview_btn_help");
        }

        private void btn_print_Click(object sender, EventArgs e)
        {
            // Mono's preview leaves its own controller on the document; print through the default one.
            this.print_content.Document.PrintController = new PrintControllerWithStatusDialog(new StandardPrintController());
            this.print_content.Document.Print();
            this.DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Picks the zoom factor by the sender's Name, so a menu item that is renamed matches no
        /// case and does nothing; for example, 75.0 / 100 gives a zoom of 0.75.
        /// </summary>
        private void zoom_Click(object sender, EventArgs e)
        {
            switch (((ToolStripMenuItem)sender).Name)
            {
                case "zoom_500":
                    this.print_content.Zoom = 500 / 100;
                    break;
                case "zoom_200":
                    this.print_content.Zoom = 200 / 100;
                    break;
                case "zoom_150":
                    this.print_content.Zoom = 150.0 / 100;
                    break;
                case "zoom_100":
                    this.print_content.Zoom = 100 / 100;
                    break;
                case "zoom_75":
                    this.print_content.Zoom = 75.0 / 100;
                    break;
                case "zoom_50":
                    this.print_content.Zoom = 50.0 / 100;
                    break;
                case "zoom_25":
                    this.print_content.Zoom = 25.0 / 100;
                    break;
                case "zoom_10":
                    this.print_content.Zoom = 10.0 / 100;
                    break;
            }
        }

        /// <summary>
        /// Clicking the main part of the split button, not its arrow, fits the whole page into the
        /// control.
        /// </summary>
        private void btn_zoom_ButtonClick(object sender, EventArgs e)
        {
            this.print_content.AutoZoom = true;
        }

        private void btn_help_Click(object sender, EventArgs e)
        {
            try
            {
                // Any failure to launch help is swallowed, so a missing help file does nothing.
                System.Diagnostics.Process.Start(uclbrt.Lang.GetString("chm_help"));
            }
            catch
            { }

        }

        public void Shake()
        {
            BringToFront();
            Activate();
            print_toolbar.Focus();
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
            }
            this.Text = uclbrt.Lang.GetString("new_task_coming");
            Point p = new Point(this.Location.X, this.Location.Y);
            Random r = new Random();
            // Four passes, each moving the window by -10 to 9 pixels per axis and then back, which
            // blocks the UI thread for about 400 ms.
            for (int i = 0; i <= 3; i++)
            {
                this.Location = new Point(p.X + r.Next(-10, 10), p.Y + r.Next(-10, 10));
                System.Threading.Thread.Sleep(50);
                this.Location = p;
                System.Threading.Thread.Sleep(50);
            }
        }
    }
}
