/*
 * Account data and two enums; Token starts empty rather than null, as MainForm's empty-token check
 * expects.
 */
namespace client_tordenex
{
    public class UserAccount
    {
        public string Area;
        public string UserName;
        public string Password;
        public string Token = string.Empty;
    }

    /// <summary>
    /// Member names form resource keys (error_ plus the name), so renaming one needs a matching
    /// string.
    /// </summary>
    public enum SocketError
    {
        None,
        ConnectError,
        SendError,
        ReceiveError,
        TokenOverdue,
        AccountError,
        PasswordModified,
        LoginTimeout
    }

    public enum LoginStatus
    {
        NotLogged,
        Logging,
        Logged
    }
}
