/*
 * Main window: it sends logins through the SocketHelp singleton, keeps past accounts in the config
 * and shows what MessageProcess reports. Socket and message events reach the UI thread through
 * BeginInvoke, except the print preview, which uses Invoke so that the raising thread waits for
 * the user's answer. After each save, the account list is rebuilt from the config file.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using uclbrt;

namespace client_tordenex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Account of the last login SocketHelp accepted; LoginSuccess saves its token under that
        /// account's area and user name.
        /// </summary>
        private UserAccount _account;
        /// <summary>
        /// True from a logout click until the next login request, so that a ReceiveError in between
        /// is shown as logged out rather than as an error.
        /// </summary>
        private bool _logout;
        /// <summary>
        /// Non-null only while the preview dialog is open, so shake requests have a target.
        /// </summary>
        private PrintPreviewForm _preview;

        public MainForm()
        {
            InitializeComponent();
            ApplayResource();
            //没有配置时保存默认配置
            Common.SaveConfig(LoadConfig());
            ShowAccounts();

            SocketHelp socket = SocketHelp.Instance;
            socket.OnLoginSuccess += token => BeginInvoke(new Action(() => LoginSuccess(token)));
            socket.OnError += err => BeginInvoke(new Action(() => ShowError(err)));
            socket.OnUserOffline += (ip, time) => BeginInvoke(new Action(() => lbl_status.Text = string.Format(Lang.GetString("user_offline"), ip, time)));

            MessageProcess process = MessageProcess.Instance;
            process.OnInfo += (key, message) => BeginInvoke(new Action(() => lbl_info.Text = Lang.GetString(key) + " " + message));
            process.OnShowPrintPreview += document => (bool)Invoke(new Func<bool>(() => ShowPrintPreview(document)));
            process.OnShake += () => BeginInvoke(new Action(() => _preview?.Shake()));
        }

        /// <summary>
        /// Runs only from the constructor, so a later SetLang does not relabel the form.
        /// </summary>
        private void ApplayResource()
        {
            this.Text = Lang.GetString("main_window_name");
            lbl_area.Text = Lang.GetString("main_area");
            lbl_username.Text = Lang.GetString("main_username");
            lbl_password.Text = Lang.GetString("main_password");
            btn_login.Text = Lang.GetString("main_login");
            btn_logout.Text = Lang.GetString("main_logout");
            lbl_accounts.Text = Lang.GetString("main_accounts");
            lbl_status.Text = Lang.GetString("status_not_logged");
        }

        /// <summary>
        /// Gives a new config with empty fields when no file is saved yet; each call rereads the
        /// file.
        /// </summary>
        private static Config LoadConfig()
        {
            Config config = Common.LoadConfig();
            if (config == null)
            {
                config = new Config();
                config.Init();
            }
            return config;
        }

        //登录过的账号：左边用户名，右边区域
        private void ShowAccounts()
        {
            UserAccount[] accounts = LoadConfig().Accounts.ToArray();
            list_accounts.Items.Clear();
            // Both lists come from the same array, so index i in each refers to the same saved
            // account.
            list_accounts.AreaItems = accounts.Select(a => a.Area).ToArray();
            list_accounts.Items.AddRange(accounts.Select(a => a.UserName).ToArray());
        }

        private void list_accounts_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (list_accounts.SelectedIndex >= 0)
            {
                txt_username.Text = list_accounts.SelectedItem.ToString();
            }
        }

        private void btn_login_Click(object sender, EventArgs e)
        {
            UserAccount account = new UserAccount { Area = txt_area.Text.Trim(), UserName = txt_username.Text.Trim(), Password = txt_password.Text };
            //选中的账号用它的区域和令牌登录
            if (list_accounts.SelectedIndex >= 0 && list_accounts.SelectedItem.ToString() == account.UserName)
            {
                account.Area = list_accounts.SelectedArea;
                // Tokens are looked up by area and user name; with none saved, the token stays
                // empty and a password is required.
                UserAccount saved = LoadConfig().Accounts.FirstOrDefault(a => a.Area == account.Area && a.UserName == account.UserName);
                account.Token = saved?.Token ?? string.Empty;
            }

            if (account.UserName == string.Empty)
            {
                lbl_status.Text = Lang.GetString("error_empty_username");
                return;
            }
            // A saved token lets the login go ahead without a password.
            if (account.Token == string.Empty && account.Password == string.Empty)
            {
                lbl_status.Text = Lang.GetString("error_empty_password");
                return;
            }

            _logout = false;
            if (SocketHelp.Instance.Login(account))
            {
                _account = account;
                lbl_status.Text = Lang.GetString("status_logging");
            }
        }

        private void btn_logout_Click(object sender, EventArgs e)
        {
            // Set before Logout so that the receive failure caused by the disconnect is not shown
            // as an error.
            _logout = true;
            SocketHelp.Instance.Logout();
            lbl_status.Text = Lang.GetString("status_not_logged");
        }

        //登录成功：保存账号与令牌
        private void LoginSuccess(string token)
        {
            SaveAccount(token);
            txt_password.Text = "";
            lbl_status.Text = string.Format(Lang.GetString("status_logged"), _account.UserName);
        }

        /// <summary>
        /// Puts the account first in the saved list, dropping any entry with the same area and user
        /// name; only the token is stored, never the password. Example: with saved [B, A], saving A
        /// gives [A, B].
        /// </summary>
        private void SaveAccount(string token)
        {
            Config config = LoadConfig();
            config.Accounts.RemoveAll(a => a.Area == _account.Area && a.UserName == _account.UserName);
            config.Accounts.Insert(0, new UserAccount { Area = _account.Area, UserName = _account.UserName, Token = token });
            Common.SaveConfig(config);
            ShowAccounts();
        }

        private void ShowError(SocketError err)
        {
            //用户主动退出后，接收线程报的断开不是错误
            if (err == SocketError.ReceiveError && _logout)
            {
                lbl_status.Text = Lang.GetString("status_not_logged");
                return;
            }
            //令牌过期：删除保存的令牌，下次登录输入密码
            if (err == SocketError.TokenOverdue)
            {
                SaveAccount(string.Empty);
            }
            // The key is built from the enum name, so LoginTimeout gives error_LoginTimeout.
            lbl_status.Text = Lang.GetString("error_" + err);
        }

        /// <summary>
        /// Modal; returns true only when the dialog closes with OK. _preview is cleared before the
        /// using block disposes the form, so no shake reaches it afterwards.
        /// </summary>
        internal bool ShowPrintPreview(PrintDocument document)
        {
            using (_preview = new PrintPreviewForm())
            {
                _preview.Document = document;
                bool printed = _preview.ShowDialog(this) == DialogResult.OK;
                _preview = null;
                return printed;
            }
        }
    }
}
