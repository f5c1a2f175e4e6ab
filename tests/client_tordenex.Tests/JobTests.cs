/*
 * Runs each job type end to end. A test sets up the state that the stub devices read (encoder text
 * files, idcard.txt), pushes the command with Run and checks the returned msg status. It then
 * checks the report line the client sends back and the files or databases the job touched. Next
 * discards lines that don't match, and Run clears the queue first, so each Report has to follow
 * the Run that causes it and precede the next Run. Other tests cover the queue order, a UTF-8
 * command split across two writes, failed jobs, and rows left over from before a login.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using uclbrt;
using Xunit;

namespace client_tordenex.Tests
{
    [Collection("client")]
    public class JobTests
    {
        private readonly ClientFixture _client;

        public JobTests(ClientFixture client)
        {
            _client = client;
        }

        private JObject Report(string cmd)
        {
            // Returns only the args object of the next line with that cmd; a line whose args isn't
            // an object makes the cast throw.
            return (JObject)JObject.Parse(_client.Next(cmd))["args"];
        }

        [Theory]
        [InlineData("t57m1", "IEV957M1.txt")]
        [InlineData("qrm1", "IEQRM1.txt")]
        public void UsbEncoderIssuesReadsAndClearsACard(string encoder, string device)
        {
            // The stub encoder sees this non-empty file as a plugged-in encoder holding a card
            // with "11223344".
            File.WriteAllText(device, "11223344");
            Assert.Equal(1, _client.Run("issue_rfcard_" + encoder, "{cardData:'A1B2C3D4',serialNum:'S1',hotelId:'7',userRoomId:'101'}"));
            JObject report = Report("report_issue_rf");
            Assert.Equal("11223344", (string)report["oldCardData"]);
            Assert.Equal("A1B2C3D4", (string)report["cardData"]);
            // The stub's Write replaces the whole file, so the file now holds exactly the new card
            // data.
            Assert.Equal("A1B2C3D4", File.ReadAllText(device));

            Assert.Equal(1, _client.Run("read_rfcard_" + encoder, "{webId:'w1',isCancel:false}"));
            report = Report("report_read_card");
            Assert.Equal("A1B2C3D4", (string)report["cardData"]);
            Assert.False((bool)report["error"]);

            Assert.Equal(1, _client.Run("clear_rfcard_" + encoder, "{}"));
            // The stub's Erase writes zeros of the current length: "A1B2C3D4" has 8 characters, so
            // the file becomes "00000000".
            Assert.Equal("00000000", File.ReadAllText(device));
            // The info label holds the message followed by one space.
            Assert.Equal(Lang.GetString("clear_card_success") + " ", _client.Info);
        }

        [Fact]
        public void UsbEncoderWithoutCardOrUnpluggedFailsAndSaysWhy()
        {
            // An empty file is a plugged-in encoder with no card: Read gives "", the job is marked
            // 2 and its report has error true.
            File.WriteAllText("IEV957M1.txt", "");
            Assert.Equal(2, _client.Run("read_rfcard_t57m1", "{webId:'w2',isCancel:false}"));
            Assert.True((bool)Report("report_read_card")["error"]);
            ClientFixture.WaitFor(() => _client.Info == Lang.GetString("issue_error_unknown_card") + " ");

            // With the file deleted, the stub's Open returns 1 (not plugged in), which should show
            // the not-connected message.
            File.Delete("IEV957M1.txt");
            Assert.Equal(2, _client.Run("issue_rfcard_t57m1", "{cardData:'A1B2C3D4',serialNum:'S2',hotelId:'7',userRoomId:'101'}"));
            ClientFixture.WaitFor(() => _client.Info == Lang.GetString("issue_error_not_connect") + " ");
        }

        [Fact]
        public void PoliceJobsRegisterTheGuestAndItsPhoto()
        {
            Assert.Equal(1, _client.Run("police_init", "{webId:'p1',policeAreaName:'hz01'}"));
            JObject init = Report("report_police_init");
            Assert.False((bool)init["error"]);
            Assert.True(File.Exists((string)init["dbPath"]));
            // An area name with a parent-folder step makes the job fail with status 2.
            Assert.Equal(2, _client.Run("police_init", "{webId:'p2',policeAreaName:'../x'}"));

            byte[] photo;
            using (Bitmap bitmap = new Bitmap(4, 4))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                photo = stream.ToArray();
            }
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:18765/");
            http.Start();
            // Answers exactly one request, the first to arrive, with the PNG bytes; a second
            // download would get no answer.
            new Thread(() =>
            {
                HttpListenerContext context = http.GetContext();
                context.Response.OutputStream.Write(photo, 0, photo.Length);
                context.Response.Close();
            }) { IsBackground = true }.Start();
            try
            {
                Assert.Equal(1, _client.Run("police_set_guestinfo", "{policeAreaName:'hz01',guestPic:'http://127.0.0.1:18765/g.png',guestIdNo:'110101199001011234',stageId:'ST-42',"
                    + "guestInfo:{SourceID:'G1',uName:'Zhang San',RoomNo:'101'}}"));
            }
            finally
            {
                // Stopped in finally, so the listener's prefix is freed even when the assert
                // fails.
                http.Stop();
            }
            Assert.False((bool)Report("report_police_set_guestinfo")["error"]);
            // The photo is stored under imgPath + ID number + ".png", byte for byte as served.
            Assert.Equal(photo, File.ReadAllBytes((string)init["imgPath"] + "110101199001011234.png"));
            using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + init["dbPath"] + ";Version=3;"))
            {
                conn.Open();
                // PhotoLen must equal the PNG's byte count, so the row is checked against the same
                // bytes the listener sent.
                Assert.Equal("Zhang San|101|" + photo.Length, new System.Data.SQLite.SQLiteCommand("select uName || '|' || RoomNo || '|' || PhotoLen from guestinfo where SourceID='G1'", conn).ExecuteScalar());
            }

            // The stage id is sent again at the next login.
            _client.Logout();
            _client.LoginAndWait();
            Assert.Equal("ST-42", Common.LoadConfig().LastStageId);
        }

        [Fact]
        public void ReadIdcardReportsTheCardOrTheStepThatFailed()
        {
            // The ID card stub reads key=value lines from this file.
            File.WriteAllText("idcard.txt", "name=Zhang San\nidNumber=110101199001011234\nendDate=2036.01.01\n");
            Assert.Equal(1, _client.Run("read_idcard", "{webId:'i1'}"));
            JObject report = Report("report_read_idcard");
            Assert.Equal("Zhang San", (string)report["cardData"]["name"]);
            Assert.Equal("110101199001011234", (string)report["cardData"]["idNumber"]);

            File.WriteAllText("idcard.txt", "");
            Assert.Equal(2, _client.Run("read_idcard", "{webId:'i2'}"));
            // An empty file gives errorNo 2, while a missing file (below) gives errorNo 1, so the
            // report tells which step failed.
            Assert.Equal(2, (int)Report("report_read_idcard")["errorNo"]);

            File.Delete("idcard.txt");
            Assert.Equal(2, _client.Run("read_idcard", "{webId:'i3'}"));
            Assert.Equal(1, (int)Report("report_read_idcard")["errorNo"]);
        }

        [Fact]
        public void AFailedOrUnknownJobIsMarkedFailedAndTheQueueGoesOn()
        {
            // Under Mono the print stops in its incomplete printing: the row keeps the exception's message.
            Assert.Equal(2, _client.Run("print_tordenex_qrcode", "{hotel_name:'H',card_data:'4142',preview:false}"));
            // A failed row keeps a non-empty info text.
            Assert.NotEqual("", ClientFixture.Query("select info from msg where id = (select max(id) from msg)"));
            Assert.Equal(2, _client.Run("no_such_job", "{}"));
            // args given as a JSON array instead of an object also fails the job.
            Assert.Equal(2, _client.Run("read_idcard", "[]"));
            // A later job still succeeds, so the failures above didn't stop the queue.
            Assert.Equal(1, _client.Run("police_init", "{webId:'p3',policeAreaName:'hz01'}"));
        }

        [Fact]
        public void ACommandSplitInsideACharacterArrivesWhole()
        {
            _client.EnsureLoggedIn();
            long last = Convert.ToInt64(ClientFixture.Query("select ifnull(max(id), 0) from msg"));
            byte[] line = Encoding.UTF8.GetBytes("{\"cmd\":\"no_such_job\",\"args\":{\"name\":\"张三\"}}\r\n");
            // Takes the server's private client stream by reflection, so raw bytes can be written
            // without going through Push.
            NetworkStream stream = (NetworkStream)typeof(CloudServer.CloudServer).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_client.Server);
            // 0xE5 is the first of the three UTF-8 bytes of 张 (E5 BC A0). half reaches one byte
            // past it, so the first write ends in the middle of the character.
            int half = Array.IndexOf(line, (byte)0xE5) + 1;
            stream.Write(line, 0, half);
            // The pause makes the two parts arrive as separate reads on the client.
            Thread.Sleep(300);
            stream.Write(line, half, line.Length - half);
            ClientFixture.WaitFor(() => Convert.ToInt64(ClientFixture.Query("select count(*) from msg where id > " + last)) > 0);
            // The stored args keep the characters whole, so the split bytes were joined before
            // decoding.
            Assert.Contains("张三", (string)ClientFixture.Query("select args from msg where id > " + last));
        }

        [Fact]
        public void JobsRunInTheOrderTheyCame()
        {
            // "00" makes the stub see a card on the encoder.
            File.WriteAllText("IEQRM1.txt", "00");
            // The read_idcard row marks where this test's rows start for the count below.
            _client.Run("read_idcard", "{webId:'o0'}");
            _client.Server.Push("{\"cmd\":\"issue_rfcard_qrm1\",\"args\":{cardData:'01',serialNum:'S1'}}");
            _client.Server.Push("{\"cmd\":\"issue_rfcard_qrm1\",\"args\":{cardData:'02',serialNum:'S2'}}");
            // Run returns as soon as any newer row is marked, so the order is checked by the file
            // holding "03" and by all three rows ending with status 1.
            Assert.Equal(1, _client.Run("issue_rfcard_qrm1", "{cardData:'03',serialNum:'S3'}"));
            Assert.Equal("03", File.ReadAllText("IEQRM1.txt"));
            Assert.Equal(3L, ClientFixture.Query("select count(*) from msg where cmd='issue_rfcard_qrm1' and status=1 and id > (select max(id) from msg where cmd='read_idcard')"));
        }

        [Fact]
        public void LoginDropsWhatWasLeftFromBefore()
        {
            _client.EnsureLoggedIn();
            _client.Logout();
            // The row is inserted straight into the table with no status, as if left from an
            // earlier session.
            ClientFixture.Query("insert into msg (user_identity, cmd, args) values ('user-demo', 'read_idcard', '{webId:''old''}')");
            long id = Convert.ToInt64(ClientFixture.Query("select max(id) from msg"));
            _client.LoginAndWait();
            // After the login the old row carries status 3, as the assert expects.
            Assert.Equal(3L, Convert.ToInt64(ClientFixture.Query("select status from msg where id = " + id)));
        }
    }
}
