// Stand-in for the hotel cloud server (a server that commands other machines), speaking what
// SocketHelp speaks: one JSON object a line, ending "\r\n". It listens on 127.0.0.1, lets in only
// the user name and password it was started with (login_account) or a token it issued in this run
// (login_token), then sends the logged-in client each line it reads from its standard input or from
// a file, and prints every line the client sends it.
//
//   mono CloudServer.exe PORT USERNAME PASSWORD [COMMANDS_FILE]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public class CloudServer
    {
        private readonly string _username;
        private readonly string _password;
        private readonly TcpListener _listener;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly BlockingCollection<string> _commands = new BlockingCollection<string>();
        private NetworkStream _client;

        public event Action<string> OnReceived;

        public CloudServer(int port, string username, string password)
        {
            _username = username;
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            new Thread(SendCommands) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            _client?.Close();
        }

        // A line for the logged-in client; it waits for a login.
        public void Push(string line)
        {
            _commands.Add(line);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("< " + line);
                    OnReceived?.Invoke(line);
                    if (line.Length > 0)
                    {
                        Login(stream, JObject.Parse(line));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (_client == stream)
            {
                _client = null;
            }
            client.Close();
        }

        private void Login(NetworkStream stream, JObject request)
        {
            string cmd = (string)request["cmd"];
            JObject args = (JObject)request["args"];
            string status;
            if (cmd == "login_account")
            {
                status = (string)args["username"] == _username && (string)args["password"] == _password ? "success" : "account_error";
            }
            else if (cmd == "login_token")
            {
                lock (_tokens)
                {
                    status = _tokens.Contains((string)args["token"]) ? "success" : "token_overdue";
                }
            }
            else
            {
                return;
            }

            JObject answer = new JObject { ["status"] = status };
            if (status == "success")
            {
                string token = Guid.NewGuid().ToString("N");
                lock (_tokens)
                {
                    _tokens.Add(token);
                }
                answer["token"] = token;
                answer["user_identity"] = "user-" + _username;
            }
            Send(stream, JsonConvert.SerializeObject(new JObject { ["cmd"] = "login", ["args"] = answer }));
            if (status == "success")
            {
                _client = stream;
            }
        }

        private void SendCommands()
        {
            foreach (string line in _commands.GetConsumingEnumerable())
            {
                while (_client == null || !Send(_client, line))
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static bool Send(NetworkStream stream, string line)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
                stream.Write(data, 0, data.Length);
                Console.WriteLine("> " + line);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: CloudServer.exe PORT USERNAME PASSWORD [COMMANDS_FILE]");
                Environment.Exit(2);
            }
            CloudServer server = new CloudServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            TextReader input = args.Length > 3 ? File.OpenText(args[3]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    server.Push(line.Trim());
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
