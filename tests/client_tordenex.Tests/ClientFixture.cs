/*
 * Runs the real client window against a local CloudServer on a fixed port with one account,
 * "demo"/"secret", and hands the tests helpers to drive that window and watch what it sends. Every
 * line the client sends to the server goes into Received, and Next takes lines from there, so a
 * line that doesn't match is consumed and lost. Ui runs code on the window's thread, and Field
 * reaches private controls by reflection. Run clears the queue, notes the highest msg id in
 * message.sqlite, pushes a command and polls until a newer row has a nonzero status. Test
 * parallelization is off, and one fixture is shared by every class in the "client" collection.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using uclbrt;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace client_tordenex.Tests
{
    // The program as it runs: the main window on its own UI thread, logged in against the
    // server stand-in on this machine.
    public class ClientFixture : IDisposable
    {
        public const int Port = 19911;
        public readonly CloudServer.CloudServer Server = new CloudServer.CloudServer(Port, "demo", "secret");
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        public MainForm Form;

        public ClientFixture()
        {
            Properties.Settings.Default["Server"] = "127.0.0.1";
            Properties.Settings.Default["Port"] = Port;
            // Subscribed before Start, so no line the client sends can arrive before the queue is
            // listening.
            Server.OnReceived += line => Received.Add(line);
            Server.Start();

            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Form = new MainForm();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            }) { IsBackground = true };
            // WinForms controls need an STA thread, and Application.Run gives the message loop
            // that Form.Invoke depends on.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Blocks until the Shown event fires, for at most 20 s, so the first Invoke has a
            // shown window to run on.
            shown.WaitOne(20000);
        }

        public T Ui<T>(Func<T> f)
        {
            // Form.Invoke runs the delegate on the UI thread and blocks until it returns; its
            // object result is cast back to T.
            return (T)Form.Invoke(f);
        }

        public void Ui(Action a)
        {
            Form.Invoke(a);
        }

        public T Field<T>(string name)
        {
            // Type.GetField returns null for a name that doesn't exist, so a misspelt control name
            // ends in a NullReferenceException here, not in a clear message.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string Status
        {
            get { return Ui(() => Field<Label>("lbl_status").Text); }
        }

        public static void WaitFor(Func<bool> condition, int ms = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before any sleep, so one that is already true returns at
            // once. Otherwise it polls every 50 ms, and the Assert fails the test once ms has
            // passed (about 1200 polls for 60000).
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < ms, "timed out");
                Thread.Sleep(50);
            }
        }

        public void WaitStatus(string text)
        {
            WaitFor(() => Status == text);
        }

        // The next line the client sends whose cmd is the one given; heartbeats and other lines are passed over.
        public string Next(string cmd)
        {
            string line;
            // Each TryTake waits up to 15 s for one more line. The match is a plain substring, so
            // it only finds compact JSON: Next("login_token") finds {"cmd":"login_token",...} but
            // not "cmd": "login_token".
            while (Received.TryTake(out line, 15000))
            {
                if (line.Contains("\"cmd\":\"" + cmd + "\""))
                {
                    return line;
                }
            }
            throw new TimeoutException(cmd);
        }

        public void Login(string username, string password)
        {
            Ui(() =>
            {
                // The area is always hz01; LoginTests reads it back as the saved account's Area.
                Field<TextBox>("txt_area").Text = "hz01";
                Field<TextBox>("txt_username").Text = username;
                Field<TextBox>("txt_password").Text = password;
                Field<Button>("btn_login").PerformClick();
            });
        }

        public void LoginAndWait()
        {
            Login("demo", "secret");
            WaitStatus(string.Format(Lang.GetString("status_logged"), "demo"));
            // Consumes the police_readied line as well, so the next Next starts after the login
            // exchange.
            Next("police_readied");
        }

        public void EnsureLoggedIn()
        {
            // Any status text other than the formatted logged-in message, including an error,
            // leads to a new login.
            if (Status != string.Format(Lang.GetString("status_logged"), "demo"))
            {
                LoginAndWait();
            }
        }

        public static object Query(string sql)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=message.sqlite;Version=3;"))
            {
                conn.Open();
                // Opens a new connection on the relative file message.sqlite for each call;
                // ExecuteScalar gives the first column of the first row.
                return new SQLiteCommand(sql, conn).ExecuteScalar();
            }
        }

        // Pushes a command through the server and waits until the worker has marked its row; returns the status.
        public long Run(string cmd, string args)
        {
            EnsureLoggedIn();
            string line;
            // Drains the queue without waiting, so a Report after Run only sees lines sent after
            // this push.
            while (Received.TryTake(out line))
            {
            }
            // ifnull turns an empty table into 0, so every row is newer than last.
            long last = Convert.ToInt64(Query("select ifnull(max(id), 0) from msg"));
            Server.Push("{\"cmd\":\"" + cmd + "\",\"args\":" + args + "}");
            long status = 0;
            // Serial jobs probe every serial port the machine lists, a second or two each.
            WaitFor(() => (status = Convert.ToInt64(Query("select ifnull(max(status), 0) from msg where id > " + last))) != 0, 60000);
            return status;
        }

        public string Info
        {
            get { return Ui(() => Field<Label>("lbl_info").Text); }
        }

        public void Logout()
        {
            Ui(() => Field<Button>("btn_logout").PerformClick());
            // Logout isn't awaited by status; the 500 ms pause gives the window time to finish it.
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            // Only the server is stopped; the UI thread is a background thread and ends with the
            // process.
            Server.Stop();
        }
    }

    /// <summary>
    /// The name matches [Collection("client")] on the test classes, which is what makes them share
    /// this single ClientFixture.
    /// </summary>
    [CollectionDefinition("client")]
    public class ClientCollection : ICollectionFixture<ClientFixture>
    {
    }
}
