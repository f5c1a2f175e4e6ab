namespace client_tordenex
{
    partial class MainForm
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
            this.lbl_area = new System.Windows.Forms.Label();
            this.txt_area = new System.Windows.Forms.TextBox();
            this.lbl_username = new System.Windows.Forms.Label();
            this.txt_username = new System.Windows.Forms.TextBox();
            this.lbl_password = new System.Windows.Forms.Label();
            this.txt_password = new System.Windows.Forms.TextBox();
            this.btn_login = new System.Windows.Forms.Button();
            this.btn_logout = new System.Windows.Forms.Button();
            this.lbl_status = new System.Windows.Forms.Label();
            this.lbl_accounts = new System.Windows.Forms.Label();
            this.list_accounts = new client_tordenex.ListBoxEx();
            this.lbl_info = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbl_area
            // 
            this.lbl_area.Location = new System.Drawing.Point(12, 15);
            this.lbl_area.Name = "lbl_area";
            this.lbl_area.Size = new System.Drawing.Size(80, 23);
            this.lbl_area.Text = "区域";
            // 
            // txt_area
            // 
            this.txt_area.Location = new System.Drawing.Point(100, 12);
            this.txt_area.Name = "txt_area";
            this.txt_area.Size = new System.Drawing.Size(230, 23);
            this.txt_area.TabIndex = 1;
            // 
            // lbl_username
            // 
            this.lbl_username.Location = new System.Drawing.Point(12, 45);
            this.lbl_username.Name = "lbl_username";
            this.lbl_username.Size = new System.Drawing.Size(80, 23);
            this.lbl_username.Text = "用户名";
            // 
            // txt_username
            // 
            this.txt_username.Location = new System.Drawing.Point(100, 42);
            this.txt_username.Name = "txt_username";
            this.txt_username.Size = new System.Drawing.Size(230, 23);
            this.txt_username.TabIndex = 2;
            // 
            // lbl_password
            // 
            this.lbl_password.Location = new System.Drawing.Point(12, 75);
            this.lbl_password.Name = "lbl_password";
            this.lbl_password.Size = new System.Drawing.Size(80, 23);
            this.lbl_password.Text = "密码";
            // 
            // txt_password
            // 
            this.txt_password.Location = new System.Drawing.Point(100, 72);
            this.txt_password.Name = "txt_password";
            this.txt_password.PasswordChar = '*';
            this.txt_password.Size = new System.Drawing.Size(230, 23);
            this.txt_password.TabIndex = 3;
            // 
            // btn_login
            // 
            this.btn_login.Location = new System.Drawing.Point(100, 105);
            this.btn_login.Name = "btn_login";
            this.btn_login.Click += new System.EventHandler(this.btn_login_Click);
            this.btn_login.Size = new System.Drawing.Size(110, 28);
            this.btn_login.TabIndex = 4;
            this.btn_login.Text = "登录";
            // 
            // btn_logout
            // 
            this.btn_logout.Location = new System.Drawing.Point(220, 105);
            this.btn_logout.Name = "btn_logout";
            this.btn_logout.Click += new System.EventHandler(this.btn_logout_Click);
            this.btn_logout.Size = new System.Drawing.Size(110, 28);
            this.btn_logout.TabIndex = 5;
            this.btn_logout.Text = "退出登录";
            // 
            // lbl_status
            // 
            this.lbl_status.Location = new System.Drawing.Point(12, 142);
            this.lbl_status.Name = "lbl_status";
            this.lbl_status.Size = new System.Drawing.Size(318, 40);
            this.lbl_status.Text = "未登录";
            // 
            // lbl_accounts
            // 
            this.lbl_accounts.Location = new System.Drawing.Point(12, 185);
            this.lbl_accounts.Name = "lbl_accounts";
            this.lbl_accounts.Size = new System.Drawing.Size(318, 20);
            this.lbl_accounts.Text = "登录过的账号";
            // 
            // list_accounts
            // 
            this.list_accounts.Location = new System.Drawing.Point(12, 207);
            this.list_accounts.Name = "list_accounts";
            this.list_accounts.SelectedIndexChanged += new System.EventHandler(this.list_accounts_SelectedIndexChanged);
            this.list_accounts.Size = new System.Drawing.Size(318, 152);
            this.list_accounts.TabIndex = 6;
            // 
            // lbl_info
            // 
            this.lbl_info.Location = new System.Drawing.Point(12, 365);
            this.lbl_info.Name = "lbl_info";
            this.lbl_info.Size = new System.Drawing.Size(318, 40);
            this.lbl_info.Text = "";
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(342, 415);
            this.Controls.Add(this.lbl_area);
            this.Controls.Add(this.txt_area);
            this.Controls.Add(this.lbl_username);
            this.Controls.Add(this.txt_username);
            this.Controls.Add(this.lbl_password);
            this.Controls.Add(this.txt_password);
            this.Controls.Add(this.btn_login);
            this.Controls.Add(this.btn_logout);
            this.Controls.Add(this.lbl_status);
            this.Controls.Add(this.lbl_accounts);
            this.Controls.Add(this.list_accounts);
            this.Controls.Add(this.lbl_info);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "酒店云客户端";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lbl_area;
        private System.Windows.Forms.TextBox txt_area;
        private System.Windows.Forms.Label lbl_username;
        private System.Windows.Forms.TextBox txt_username;
        private System.Windows.Forms.Label lbl_password;
        private System.Windows.Forms.TextBox txt_password;
        private System.Windows.Forms.Button btn_login;
        private System.Windows.Forms.Button btn_logout;
        private System.Windows.Forms.Label lbl_status;
        private System.Windows.Forms.Label lbl_accounts;
        private client_tordenex.ListBoxEx list_accounts;
        private System.Windows.Forms.Label lbl_info;
    }
}
