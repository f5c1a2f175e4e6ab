namespace client_tordenex
{
    partial class PrintPreviewForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrintPreviewForm));
            this.print_toolbar = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btn_print = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btn_zoom = new System.Windows.Forms.ToolStripSplitButton();
            this.zoom_500 = new System.Windows.Forms.ToolStripMenuItem();
            this.zoom_200 = new System.Windows.Forms.ToolStripMenuItem();
            this.zoom_150 = new System.Windows.Forms.ToolStripMenuItem();
            this.zoom_100 = new System.Windows.Forms.ToolStripMenuItem();
            this.zoom_75 = new System.Windows.Forms.ToolStripMenuItem();
            this.zoom_50 = new System.Windows.Forms.ToolStripMenuItem();
            this.zoom_25 = new System.Windows.Forms.ToolStripMenuItem();
            this.zoom_10 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btn_help = new System.Windows.Forms.ToolStripButton();
            this.print_content = new System.Windows.Forms.PrintPreviewControl();
            this.print_toolbar.SuspendLayout();
            this.SuspendLayout();
            // 
            // print_toolbar
            // 
            this.print_toolbar.BackColor = System.Drawing.SystemColors.Control;
            this.print_toolbar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.print_toolbar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btn_print,
            this.toolStripSeparator2,
            this.btn_zoom,
            this.toolStripSeparator3,
            this.btn_help});
            this.print_toolbar.Location = new System.Drawing.Point(0, 0);
            this.print_toolbar.Name = "print_toolbar";
            this.print_toolbar.Size = new System.Drawing.Size(664, 25);
            this.print_toolbar.TabIndex = 0;
            this.print_toolbar.Text = "toolStrip1";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // btn_print
            // 
            this.btn_print.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btn_print.Image = global::client_tordenex.Properties.Resources.preview_print;
            this.btn_print.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btn_print.Name = "btn_print";
            this.btn_print.Size = new System.Drawing.Size(23, 22);
            this.btn_print.Text = "打印";
            this.btn_print.Click += new System.EventHandler(this.btn_print_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // btn_zoom
            // 
            this.btn_zoom.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btn_zoom.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.zoom_500,
            this.zoom_200,
            this.zoom_150,
            this.zoom_100,
            this.zoom_75,
            this.zoom_50,
            this.zoom_25,
            this.zoom_10});
            this.btn_zoom.Image = global::client_tordenex.Properties.Resources.preview_zoom;
            this.btn_zoom.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btn_zoom.Name = "btn_zoom";
            this.btn_zoom.Size = new System.Drawing.Size(32, 22);
            this.btn_zoom.Text = "缩放";
            this.btn_zoom.ButtonClick += new System.EventHandler(this.btn_zoom_ButtonClick);
            // 
            // zoom_500
            // 
            this.zoom_500.Name = "zoom_500";
            this.zoom_500.Size = new System.Drawing.Size(108, 22);
            this.zoom_500.Text = "500%";
            this.zoom_500.Click += new System.EventHandler(this.zoom_Click);
            // 
            // zoom_200
            // 
            this.zoom_200.Name = "zoom_200";
            this.zoom_200.Size = new System.Drawing.Size(108, 22);
            this.zoom_200.Text = "200%";
            this.zoom_200.Click += new System.EventHandler(this.zoom_Click);
            // 
            // zoom_150
            // 
            this.zoom_150.Name = "zoom_150";
            this.zoom_150.Size = new System.Drawing.Size(108, 22);
            this.zoom_150.Text = "150%";
            this.zoom_150.Click += new System.EventHandler(this.zoom_Click);
            // 
            // zoom_100
            // 
            this.zoom_100.Name = "zoom_100";
            this.zoom_100.Size = new System.Drawing.Size(108, 22);
            this.zoom_100.Text = "100%";
            this.zoom_100.Click += new System.EventHandler(this.zoom_Click);
            // 
            // zoom_75
            // 
            this.zoom_75.Name = "zoom_75";
            this.zoom_75.Size = new System.Drawing.Size(108, 22);
            this.zoom_75.Text = "75%";
            this.zoom_75.Click += new System.EventHandler(this.zoom_Click);
            // 
            // zoom_50
            // 
            this.zoom_50.Name = "zoom_50";
            this.zoom_50.Size = new System.Drawing.Size(108, 22);
            this.zoom_50.Text = "50%";
            this.zoom_50.Click += new System.EventHandler(this.zoom_Click);
            // 
            // zoom_25
            // 
            this.zoom_25.Name = "zoom_25";
            this.zoom_25.Size = new System.Drawing.Size(108, 22);
            this.zoom_25.Text = "25%";
            this.zoom_25.Click += new System.EventHandler(this.zoom_Click);
            // 
            // zoom_10
            // 
            this.zoom_10.Name = "zoom_10";
            this.zoom_10.Size = new System.Drawing.Size(108, 22);
            this.zoom_10.Text = "10%";
            this.zoom_10.Click += new System.EventHandler(this.zoom_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // btn_help
            // 
            this.btn_help.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btn_help.Image = global::client_tordenex.Properties.Resources.preview_help;
            this.btn_help.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btn_help.Name = "btn_help";
            this.btn_help.Size = new System.Drawing.Size(23, 22);
            this.btn_help.Text = "帮助";
            this.btn_help.Click += new System.EventHandler(this.btn_help_Click);
            // 
            // print_content
            // 
            this.print_content.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.print_content.Location = new System.Drawing.Point(0, 25);
            this.print_content.Name = "print_content";
            this.print_content.Size = new System.Drawing.Size(664, 397);
            this.print_content.TabIndex = 0;
            // 
            // PrintPreviewForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(664, 422);
            this.Controls.Add(this.print_content);
            this.Controls.Add(this.print_toolbar);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "PrintPreviewForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "打印预览";
            this.Load += new System.EventHandler(this.PrintPreviewForm_Load);
            this.Shown += new System.EventHandler(this.PrintPreviewForm_Shown);
            this.print_toolbar.ResumeLayout(false);
            this.print_toolbar.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolStrip print_toolbar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton btn_print;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSplitButton btn_zoom;
        public System.Windows.Forms.PrintPreviewControl print_content;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton btn_help;
        private System.Windows.Forms.ToolStripMenuItem zoom_500;
        private System.Windows.Forms.ToolStripMenuItem zoom_200;
        private System.Windows.Forms.ToolStripMenuItem zoom_150;
        private System.Windows.Forms.ToolStripMenuItem zoom_100;
        private System.Windows.Forms.ToolStripMenuItem zoom_75;
        private System.Windows.Forms.ToolStripMenuItem zoom_50;
        private System.Windows.Forms.ToolStripMenuItem zoom_25;
        private System.Windows.Forms.ToolStripMenuItem zoom_10;
    }
}
