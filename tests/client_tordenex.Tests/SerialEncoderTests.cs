/*
 * Runs the client's card encoder jobs against SerialEncoder instances on one serial port. It
 * covers issue, read and clear on a wired encoder, issue on a two-entry bridge, and failures from
 * a bad command, an unknown MAC, a broken checksum and no answer. Each encoder is built from
 * "MAC=card hex" entries, started before the jobs and stopped in finally even when an assertion
 * fails. _client.Run returns 1 for success and 2 for failure, and Report reads back the message a
 * job produced.
 */
using System;
using Newtonsoft.Json.Linq;
using uclbrt;
using Xunit;

namespace client_tordenex.Tests
{
    [Collection("client")]
    public class SerialEncoderTests
    {
        private const int Port = 7;
        private readonly ClientFixture _client;

        public SerialEncoderTests(ClientFixture client)
        {
            _client = client;
        }

        // An encoder whose answers to framed requests come with a wrong checksum, or not at all.
        private class FaultyEncoder : SerialEncoder.SerialEncoder
        {
            private readonly bool _silent;

            public FaultyEncoder(bool silent, string encoder) : base(Port, false, new[] { encoder })
            {
                _silent = silent;
            }

            protected override void Answer(string text)
            {
                // Only texts starting with one of the two frame characters are altered; all others
                // pass through unchanged.
                bool frame = text[0] == '\u00FA' || text[0] == '\u00BB';
                if (frame && _silent)
                {
                    return;
                }
                // XOR with 0xFF flips every bit of the last character, the checksum, so a checksum
                // of 0x49 arrives as 0xB6.
                base.Answer(frame ? text.Substring(0, text.Length - 1) + (char)(text[text.Length - 1] ^ 0xFF) : text);
            }
        }

        // An encoder that answers a read with a successful command reply instead of the card's data.
        private class NoDataEncoder : SerialEncoder.SerialEncoder
        {
            public NoDataEncoder(string encoder) : base(Port, false, new[] { encoder })
            {
            }

            protected override void Answer(string text)
            {
                // The last character is the XOR of every character before it, since zeros leave
                // XOR unchanged: 0xBB^0xDD=0x66, then ^0x20=0x46, ^0x0E=0x48 and ^0x01=0x49. So
                // the checksum holds, but the reply carries no card data.
                base.Answer(text[0] == '\u00FA' ? "\u00BB\u00DD\u0020\u000E\0\0\0\0\u0001\0" + (char)(0xBB ^ 0xDD ^ 0x20 ^ 0x0E ^ 0x01) : text);
            }
        }

        /// <summary>
        /// Returns the started encoder so that building and starting fit in one expression.
        /// </summary>
        private static SerialEncoder.SerialEncoder Start(SerialEncoder.SerialEncoder encoder)
        {
            encoder.Start();
            return encoder;
        }

        private JObject Report(string cmd)
        {
            // Parses the JSON that _client.Next returns for cmd and keeps only its args object.
            return (JObject)JObject.Parse(_client.Next(cmd))["args"];
        }

        private string Issue(string mac, string card)
        {
            // cardData puts 02 in front of the card hex. Reports give the card without that
            // prefix.
            return "{mac:'" + mac + "',readCommand:'01',cardData:'02" + card + "',verifyWriteCmd:'04',serialNum:'B1',hotelId:'7',userRoomId:'101'}";
        }

        [Fact]
        public void WiredEncoderIssuesReadsAndClearsACard()
        {
            var encoder = Start(new SerialEncoder.SerialEncoder(Port, false, new[] { "A1B2C3D4E5F6=0D0A0D0A11220D0A33" }));
            try
            {
                // The entry for this MAC holds the old card, which comes back as oldCardData.
                // verifyData is the first four bytes of the new card, CAFEBABE.
                Assert.Equal(1, _client.Run("issue_bluetooth_card", Issue("A1B2C3D4E5F6", "CA2CCC0A3EEFFA6AD697D0BAA7")));
                JObject report = Report("report_issue_bluetooth");
                Assert.Equal("0D0A0D0A11220D0A33", (string)report["oldCardData"]);
                Assert.Equal("CAFEBABE", (string)report["verifyData"]);
                Assert.Equal("CA2CCC0A3EEFFA6AD697D0BAA7", (string)report["cardData"]);

                Assert.Equal(1, _client.Run("read_btcard", "{webId:'r1',isCancel:false,mac:'A1B2C3D4E5F6',deviceCommand:'01',verifyReadCmd:'04'}"));
                report = Report("report_read_card");
                Assert.Equal("CA2CCC0A3EEFFA6AD697D0BAA7", (string)report["cardData"]);
                Assert.Equal("CAFEBABE", (string)report["verifyData"]);

                Assert.Equal(1, _client.Run("clear_btcard", "{mac:'A1B2C3D4E5F6',deviceCommand:'03'}"));
                // Clearing zeroes the whole card: 26 hex digits are 13 bytes.
                Assert.Equal(new byte[13], encoder.Cards[0]);
                Assert.Equal(Lang.GetString("clear_card_success") + " ", _client.Info);
            }
            finally
            {
                encoder.Stop();
            }

            // A read that finds no card data succeeds with empty data.
            encoder = Start(new NoDataEncoder("3A0B0C0D0E0F=0102"));
            try
            {
                Assert.Equal(1, _client.Run("read_btcard", "{webId:'r3',isCancel:false,mac:'3A0B0C0D0E0F',deviceCommand:'01',verifyReadCmd:'04'}"));
                Assert.Equal("", (string)Report("report_read_card")["cardData"]);
            }
            finally
            {
                encoder.Stop();
            }
        }

        [Fact]
        public void BridgeWritesEachCardOnItsOwnEncoder()
        {
            // The true flag puts two MAC entries on one port. Each issue must reach only the card
            // of its own MAC.
            var bridge = Start(new SerialEncoder.SerialEncoder(Port, true, new[] { "111111111111=0102030405060708", "222222222222=1112131415161718" }));
            try
            {
                Assert.Equal(1, _client.Run("issue_bluetooth_card", Issue("111111111111", "AAAAAAAA01")));
                Assert.Equal(1, _client.Run("issue_bluetooth_card", Issue("222222222222", "BBBBBBBB02")));
                Assert.Equal("AAAAAAAA01", BitConverter.ToString(bridge.Cards[0]).Replace("-", ""));
                Assert.Equal("BBBBBBBB02", BitConverter.ToString(bridge.Cards[1]).Replace("-", ""));
            }
            finally
            {
                bridge.Stop();
            }
        }

        [Fact]
        public void EncoderErrorsFailTheJobAndSayWhy()
        {
            string read = "{webId:'r2',isCancel:false,mac:'0A0B0C0D0E0F',deviceCommand:'01',verifyReadCmd:'04'}";
            var encoder = Start(new SerialEncoder.SerialEncoder(Port, false, new[] { "0A0B0C0D0E0F=0102" }));
            try
            {
                // Command 09 makes the read fail, and the encoder's error code 0x0F is shown after
                // the read-error text.
                Assert.Equal(2, _client.Run("read_btcard", read.Replace("deviceCommand:'01'", "deviceCommand:'09'")));
                Assert.Equal(Lang.GetString("sender_read_error") + " 0x0F", _client.Info);
                // A MAC with no entry fails to connect, and the read report then carries error
                // true.
                Assert.Equal(2, _client.Run("read_btcard", read.Replace("0A0B0C0D0E0F", "999999999999")));
                Assert.True((bool)Report("report_read_card")["error"]);
                Assert.Equal(Lang.GetString("sender_connect_error") + " ", _client.Info);
            }
            finally
            {
                encoder.Stop();
            }

            foreach (bool silent in new[] { false, true })
            {
                // Each faulty encoder gets its own MAC, and replacing 0A0B in the read request
                // makes it match.
                encoder = Start(new FaultyEncoder(silent, (silent ? "1A0B0C0D0E0F" : "2A0B0C0D0E0F") + "=0102"));
                try
                {
                    Assert.Equal(2, _client.Run("read_btcard", read.Replace("0A0B", silent ? "1A0B" : "2A0B")));
                    // Silence ends in a timeout, and a flipped checksum ends in a package check
                    // error.
                    Assert.Equal(Lang.GetString("sender_read_error") + (silent ? " Timeout or exception" : " Package check error"), _client.Info);
                }
                finally
                {
                    encoder.Stop();
                }
            }
        }
    }
}
