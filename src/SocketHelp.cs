/*
 * Keeps one TCP session to the server named in Settings, exchanging JSON messages that each end in
 * CRLF. Login returns at once and runs LoginLogic on a background thread. LoginLogic starts
 * Connect on another thread and waits on _mre, sends the login request, then starts Receive and
 * waits on _mre again for the login reply. Receive splits the byte stream into lines for Message,
 * which settles the login or, once logged in, passes data to MessageProcess. Results reach callers
 * only through the three events, and Shutdown resets the shared status so Login can run again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using uclbrt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace client_tordenex
{
    internal class SocketHelp
    {
        private static SocketHelp _instance = null;

        private UserAccount _user;

        private bool _receive_status;
        /// <summary>
        /// The first error since the last Login; SetError ignores later ones.
        /// </summary>
        private SocketError _error;
        private LoginStatus _login_status;

        private Socket _sc;
        /// <summary>
        /// Signalled twice per login: by Connect when it finishes, whether or not it succeeds, and
        /// by Message once the login reply is handled.
        /// </summary>
        private ManualResetEvent _mre;

        /// <summary>
        /// Holds received text that has not yet been ended by a CRLF.
        /// </summary>
        private StringBuilder _receive_data;
        private Decoder _receive_decoder;

        public event SocketError_Handler OnError;
        public event LoginSuccess_Handler OnLoginSuccess;
        public event UserOffline_Handler OnUserOffline;
        private System.Timers.Timer _beat;

        private SocketHelp()
        {
            _instance = null;

            _error = SocketError.None;
            _login_status = LoginStatus.NotLogged;

            _mre = new ManualResetEvent(false);

            _receive_data = new StringBuilder("");
            //UTF-8 字符可能被拆在两次接收之间，解码器保留未完成的字节
            _receive_decoder = Encoding.UTF8.GetDecoder();

            _beat = new System.Timers.Timer();//实例化Timer类，作为心跳定时器；   
            _beat.Interval = 60000;//60S
            _beat.AutoReset = true;//设置是执行一次（false）还是一直执行(true)；   
            // Once login succeeds, a bare CRLF is sent every 60 s on a timer thread; a failure
            // there takes the same SendError and Shutdown path as any other send.
            _beat.Elapsed += new System.Timers.ElapsedEventHandler((ts, te)=> { Send("\r\n"); });//到达时间的时候执行事件；   
        }

        /// <summary>
        /// Created on first access; the constructor is private, so this is the only way to get an
        /// instance.
        /// </summary>
        public static SocketHelp Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SocketHelp();
                }
                return _instance;
            }
        }

        //Set Error
        private void SetError(SocketError err)
        {
            // Only the first error after Login is recorded and raised; if no OnError handler is
            // attached, _error is left as None.
            if (_error == SocketError.None && OnError != null)
            {
                _error = err;
                OnError(_error);
            }
        }

        //Connect
        private void Connect()
        {
            try
            {
                //DNS
                IPAddress ip = System.Net.Dns.GetHostAddresses(Properties.Settings.Default.Server).FirstOrDefault();

                // Only the first resolved address is tried; if none resolve, ip is null, ToString
                // throws and the catch reports ConnectError.
                Common.LogWrite("connect to server: " + ip.ToString(),true);

                //Socket
                _sc = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // A send that stays blocked longer than 10 s throws, which Send turns into
                // SendError.
                _sc.SendTimeout = 10000;
                _sc.Connect(new IPEndPoint(ip, Properties.Settings.Default.Port));
            }
            catch
            {
                SetError(SocketError.ConnectError);

                _sc?.Close();
            }
            finally
            {
                // Runs on success and on failure, so LoginLogic wakes at once and checks _error
                // instead of waiting out its 10 s limit.
                _mre.Set();
            }
        }

        //Shutdown
        private void Shutdown()
        {
            Common.LogWrite("shutdown socket", true);

            // Cleared before the socket closes, so a Receive loop woken by the close sees false
            // and exits without raising ReceiveError.
            _receive_status = false;
            // Back to NotLogged so Login can start a new session, including from an OnError
            // handler raised right after Shutdown.
            _login_status = LoginStatus.NotLogged;

            //清除用户标识
            MessageProcess.Instance.UserIdentity = "";

            //定时器
            if (_beat.Enabled)
            {
                _beat.Stop();
            }

            Thread.Sleep(100);
            // Socket errors are swallowed because _sc may already be closed or not yet connected.
            try
            {
                _sc.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }

            //关闭
            try
            {
                Thread.Sleep(100);
                _sc.Close();
            }
            catch
            {
            }
        }

        //Send
        private void Send(byte[] data)
        {
            try
            {
                _sc.Send(data);
            }
            catch (Exception e)
            {
                Common.LogWrite("send error:" + e.ToString(), true);
                // Any send failure ends the session: the error is raised once and the socket is
                // shut down.
                SetError(SocketError.SendError);
                Shutdown();
            }
        }

        private void Send(string data)
        {
            // Logs the full text, so the login request with credentials goes through the byte
            // overload instead.
            Common.LogWrite("send data:" + data, true);
            Send(Encoding.UTF8.GetBytes(data));
        }

        //Receive
        private void Receive()
        {
            while (_receive_status)
            {
                try
                {
                    byte[] data = new byte[1024*1024];

                    _sc.Blocking = true;
                    // Blocks until data arrives; 0 means the connection was closed in an orderly
                    // way.
                    int ret = _sc.Receive(data);
                    if (ret == 0)
                    {
                        Common.LogWrite("receive error: connection closed", true);
                        //退出登录已关闭连接，不是错误
                        if (_receive_status)
                        {
                            Shutdown();
                            SetError(SocketError.ReceiveError);
                        }
                        break;
                    }
                    // The decoder holds back the bytes of a character cut off at the chunk's end:
                    // a 3-byte character arriving as 2 bytes then 1 is left out now and emitted
                    // with the next chunk.
                    char[] chars = new char[_receive_decoder.GetCharCount(data, 0, ret)];
                    _receive_decoder.GetChars(data, 0, ret, chars, 0);
                    string str = new string(chars);

                    _receive_data.Append(str);
                    // Every element but the last is a complete line: buffered "A\r\nB\r\nC" sends
                    // A and B to Message and keeps "C", while text ending in CRLF leaves an empty
                    // last element and an empty buffer.
                    string[] message = Regex.Split(_receive_data.ToString(), "\r\n");
                    if (message.Length > 1)
                    {
                        for (int i = 0; i < message.Length - 1; i++)
                        {
                            Message(message[i]);
                        }

                        _receive_data.Remove(0, _receive_data.Length);
                        _receive_data.Append(message[message.Length - 1]);
                    }
                }
                catch (Exception e)
                {
                    Common.LogWrite("receive error:" + e.ToString(), true);

                    Common.Debug(e.ToString());
                    if (_receive_status)
                    {
                        Shutdown();
                        SetError(SocketError.ReceiveError);
                    }
                    break;
                }
            }
        }

        //Receive Message
        private void Message(string data)
        {
            Common.Debug(data);
            // The login reply is not logged as received because it carries the token.
            Common.LogWrite("receive data:" + (_login_status == LoginStatus.Logging ? "<login response>" : data), true);
            try
            {
                // Empty lines, as from two CRLFs in a row, are skipped.
                if (data == string.Empty)
                {
                    return;
                }

                // A line that is not a JSON object, or lacks a field read below, throws and is
                // only logged; during login that leaves _mre unset, so LoginLogic ends with
                // LoginTimeout after 30 s.
                JObject obj = (JObject) JsonConvert.DeserializeObject(data);

                // While logging in, every message other than the login reply is dropped.
                if (_login_status == LoginStatus.Logging && obj["cmd"].ToString() == "login")
                {
                    switch (obj["args"]["status"].ToString())
                    {
                        case "success":
                            //定时器
                            _beat.Start();

                            // The handler runs before the status becomes Logged, so a Report call
                            // made inside it is ignored.
                            if (OnLoginSuccess != null)
                            {
                                OnLoginSuccess(obj["args"]["token"].ToString());
                            }
                            _login_status = LoginStatus.Logged;

                            var mp = MessageProcess.Instance;
                            // Clears state left in MessageProcess by an earlier session before the
                            // new identity is set.
                            mp.Clear();
                            mp.UserIdentity = obj["args"]["user_identity"].ToString();
                            mp.PoliceReadied();//民警已就绪

                            break;
                        case "token_overdue":
                            Shutdown();
                            SetError(SocketError.TokenOverdue);
                            break;
                        default:
                            Shutdown();
                            SetError(SocketError.AccountError);
                            break;
                    }

                    // Wakes LoginLogic for every login reply, so a rejected login ends at once
                    // instead of at the 30 s limit.
                    _mre.Set();
                }
                else if (_login_status == LoginStatus.Logged)
                {
                    if (obj["cmd"].ToString() == "offline")
                    {
                        // A forced logout raises OnUserOffline but not OnError.
                        Shutdown();

                        //用户在别处登录
                        if (OnUserOffline != null)
                        {
                            OnUserOffline(obj["args"]["ip"].ToString(), obj["args"]["time"].ToString());
                        }
                    }
                    else if (obj["cmd"].ToString() == "password_modified")
                    {
                        Shutdown();
                        SetError(SocketError.PasswordModified);
                    }
                    else
                    {
                        //数据处理
                        MessageProcess.Instance.Save(obj);
                    }
                }
            }
            catch (Exception e)
            {
                Common.Debug(e.ToString());

                Common.LogWrite("Message error: " + e.ToString(), true);
            }
        }


        //Login
        public bool Login(UserAccount user)
        {
            // Returns false while a login is in progress or a session is open; true means only
            // that the attempt started.
            if (_login_status == LoginStatus.NotLogged)
            {
                _user = user;

                // Clearing the error lets SetError raise again for this attempt.
                _error = SocketError.None;
                _login_status = LoginStatus.Logging;

                Thread th = new Thread(LoginLogic) { IsBackground = true };
                th.Start();

                return true;
            }
            return false;
        }

        //Logic
        private void LoginLogic()
        {
            // Reset before Connect starts so a signal left from an earlier login cannot end this
            // wait early.
            _mre.Reset();
            Thread th = new Thread(Connect) { IsBackground = true };
            th.Start();
            if(!_mre.WaitOne(10000))
            {
                Shutdown();
                SetError(SocketError.ConnectError);

                return;
            }
            if(_error != SocketError.None)
            {
                // Connect does not touch the status, so it is reset here to allow another Login.
                _login_status = LoginStatus.NotLogged;
                return;
            }

            //登录
            JObject request;
            // An empty token selects login by area, user name and password; otherwise the stored
            // token is sent.
            if (_user.Token == string.Empty)
            {
                request = new JObject
                {
                    ["cmd"] = "login_account",
                    ["args"] = new JObject
                    {
                        ["area"] = $"{_user.Area}",
                        ["username"] = $"{_user.UserName}",
                        ["password"] = $"{_user.Password}"
                    }
                };
            }
            else
            {
                request = new JObject
                {
                    ["cmd"] = "login_token",
                    ["args"] = new JObject
                    {
                        ["token"] = $"{_user.Token}"
                    }
                };
            }
            string str = JsonConvert.SerializeObject(request) + "\r\n";
            Common.LogWrite("send data: <login request>", true);
            Send(Encoding.UTF8.GetBytes(str));
            // A failed send has already shut the socket down.
            if(_error!=SocketError.None)
            {
                return;
            }

            //接收：丢弃上次连接留下的半条消息
            _mre.Reset();
            _receive_data.Clear();
            _receive_decoder.Reset();
            // Set before the thread starts, or its loop would exit at once.
            _receive_status = true;
            th = new Thread(Receive) { IsBackground = true };
            th.Start();

            // Message sets _mre after handling the login reply; without one in 30 s the session
            // closes with LoginTimeout.
            if(!_mre.WaitOne(30000))
            {
                Shutdown();
                SetError(SocketError.LoginTimeout);
                return;
            }
        }

        //Logout
        public void Logout()
        {
            // Raises no event; Receive stops quietly because Shutdown clears _receive_status
            // before closing.
            Shutdown();
        }

        //上报数据
        public void Report(JObject data)
        {
            if (_login_status == LoginStatus.Logged)
            {
                JObject obj = new JObject();
                // The type property becomes cmd and the rest becomes args, so {"type":"x","id":1}
                // is sent as {"cmd":"x","args":{"id":1}}; the caller's object loses its type
                // property.
                obj["cmd"] = data["type"].ToString();
                data.Property("type").Remove();
                obj["args"] = data;
                Send(JsonConvert.SerializeObject(obj) + "\r\n");
                Common.Debug(JsonConvert.SerializeObject(obj));
            }
        }

        //KeepAlive
        private byte[] KeepAlive(int onOff, int keepAliveTime, int keepAliveInterval)
        {
            // Packs three 32-bit integers at offsets 0, 4 and 8, in the byte order BitConverter
            // uses on this machine.
            byte[] data = new byte[12];

            BitConverter.GetBytes(onOff).CopyTo(data, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(data, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(data, 8);

            return data;
        }
    }
}
