/*
 * Checks logging in through the window. The fixture's window is shared and may still be logged in,
 * so each test first logs out. Saved accounts are written with Common.SaveConfig and shown by
 * calling the window's private ShowAccounts, then chosen in list_accounts. The tests cover
 * password and token logins, each login error, and the offline and password_modified commands the
 * server pushes.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using uclbrt;
using Xunit;

namespace client_tordenex.Tests
{
    [Collection("client")]
    public class LoginTests
    {
        private readonly ClientFixture _client;

        public LoginTests(ClientFixture client)
        {
            _client = client;
            // xUnit builds a new instance for each test, so every test starts logged out.
            _client.Logout();
        }

        private void SelectAccount(int index)
        {
            _client.Ui(() =>
            {
                ListBoxEx list = _client.Field<ListBoxEx>("list_accounts");
                list.SelectedIndex = index;
                // Refresh repaints the list at once after the selection.
                list.Refresh();
            });
        }

        private void ShowSavedAccounts(Config config)
        {
            Common.SaveConfig(config);
            // GetMethod returns null for a name the window doesn't have, so Invoke would throw a
            // NullReferenceException.
            _client.Ui(() => typeof(MainForm).GetMethod("ShowAccounts", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_client.Form, null));
        }

        [Fact]
        public void LogsInByPasswordThenByTheRememberedAccountsToken()
        {
            _client.LoginAndWait();
            UserAccount saved = Common.LoadConfig().Accounts.First();
            Assert.Equal("hz01", saved.Area);
            Assert.NotEqual(string.Empty, saved.Token);

            // The receive thread's error after a logout the user asked for is no error.
            _client.Logout();
            Assert.Equal(Lang.GetString("status_not_logged"), _client.Status);

            // An account chosen and logged in with before the list repaints gives its own area's token.
            Config config = Common.LoadConfig();
            // Inserted at index 0, which moves the account saved by the password login to index 1.
            config.Accounts.Insert(0, new UserAccount { Area = "hz02", UserName = "demo", Token = "other" });
            ShowSavedAccounts(config);
            SelectAccount(0);
            _client.Ui(() =>
            {
                _client.Field<ListBoxEx>("list_accounts").SelectedIndex = 1;
                _client.Field<TextBox>("txt_password").Text = "";
                _client.Field<Button>("btn_login").PerformClick();
            });
            // The token sent is the hz01 account's, not "other" from the account shown at index 0.
            Assert.Contains("\"token\":\"" + saved.Token + "\"", _client.Next("login_token"));
            _client.WaitStatus(string.Format(Lang.GetString("status_logged"), "demo"));
            _client.Logout();
        }

        [Fact]
        public void EachLoginErrorIsShown()
        {
            _client.Login("", "secret");
            Assert.Equal(Lang.GetString("error_empty_username"), _client.Status);
            _client.Login("demo", "");
            Assert.Equal(Lang.GetString("error_empty_password"), _client.Status);

            _client.Login("demo", "wrong");
            _client.WaitStatus(Lang.GetString("error_AccountError"));

            // A token this server never issued: the window drops it, so the next login asks for the password.
            Config config = new Config();
            config.Init();
            config.Accounts.Add(new UserAccount { Area = "hz01", UserName = "demo", Token = "not-issued" });
            ShowSavedAccounts(config);
            SelectAccount(0);
            _client.Ui(() => _client.Field<Button>("btn_login").PerformClick());
            _client.WaitStatus(Lang.GetString("error_TokenOverdue"));
            // Single also asserts that the account itself is kept and is the only one.
            Assert.Equal(string.Empty, Common.LoadConfig().Accounts.Single().Token);

            // A port the fixture's server doesn't listen on, so the login can't connect; finally
            // restores the port for later tests.
            Properties.Settings.Default["Port"] = ClientFixture.Port + 1;
            try
            {
                _client.Login("demo", "secret");
                _client.WaitStatus(Lang.GetString("error_ConnectError"));
            }
            finally
            {
                Properties.Settings.Default["Port"] = ClientFixture.Port;
            }
        }

        [Fact]
        public void OfflineAndPasswordModifiedAreShown()
        {
            _client.LoginAndWait();
            _client.Server.Push("{\"cmd\":\"offline\",\"args\":{\"ip\":\"10.1.2.3\",\"time\":\"2026-12-14 08:00\"}}");
            // The ip and time from args fill the offline message's two placeholders, in that
            // order.
            _client.WaitStatus(string.Format(Lang.GetString("user_offline"), "10.1.2.3", "2026-12-14 08:00"));

            // The offline command ended the session, so the test logs in again before pushing
            // password_modified.
            _client.LoginAndWait();
            _client.Server.Push("{\"cmd\":\"password_modified\",\"args\":{}}");
            _client.WaitStatus(Lang.GetString("error_PasswordModified"));
        }
    }
}
