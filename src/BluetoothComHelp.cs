/*
 * Finds and drives a device on a serial port, either wired or through a Bluetooth dongle driven
 * with AT commands, and exchanges framed binary card packages with it. Connect makes two passes
 * over the ports: first a wired "BT" probe that must report the wanted MAC, then the AT, discovery
 * and connect sequence; the port that works is saved. Every exchange follows one pattern: the
 * caller sets _command, _timeOut and a failing _resultStatus, resets _mre, writes and blocks. The
 * DataReceived handler then splits incoming bytes into CR LF lines, and Message decides from
 * _command whether a line ends the exchange, sets _resultStatus and signals _mre. Only one
 * exchange can be pending at a time, since they all share these fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RJCP.IO.Ports;
using System.Threading;
using System.Text.RegularExpressions;
using uclbrt;

namespace client_tordenex
{
    /// <summary>
    /// Single shared object reached through Instance; it keeps one open port and the link state for
    /// it.
    /// </summary>
    class BluetoothComHelp
    {
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static BluetoothComHelp _instance;
        SerialPortStream _comDevice;
        bool _continueReceive = false;

        /// <summary>
        /// Set by Message, or by a failing SendData, once a reply has decided the pending exchange;
        /// callers wait on it for _timeOut milliseconds.
        /// </summary>
        private ManualResetEvent _mre;

        /// <summary>
        /// Holds received text not yet ended by CR LF, carried from one DataReceived event to the
        /// next.
        /// </summary>
        private StringBuilder _receiveData;

        /// <summary>
        /// Besides being the text that SendCMD writes, this value selects how Message reads each
        /// reply line, so it must be set before the write; the card methods set it to a label that
        /// is never written to the port.
        /// </summary>
        string _command;
        string _mac;
        /// <summary>
        /// Single-digit index under which discovery listed the wanted MAC, used to build the
        /// AT+CONN command.
        /// </summary>
        int _macIndex = 0;
        /// <summary>
        /// 0 means the last exchange succeeded; senders preset 1 so that a timeout or an unmatched
        /// reply reads as failure, and card replies may leave a check code such as 22 or 24 or a
        /// mapped status.
        /// </summary>
        int _resultStatus = 0;

        /// <summary>
        /// Set by a matching wired MAC reply or a Bluetooth "Connected" line; CloseCom and a
        /// "Disconnect" reply clear it.
        /// </summary>
        bool _connectedStatus = false;
        string _connectedMac;
        int _connectedType = 0; // 0 close 1 ble 2 wired
        Thread _receiveThread;

        /// <summary>
        /// Devices still to be listed after "Devices Found n"; when it reaches zero with no MAC
        /// match, discovery ends as a failure.
        /// </summary>
        int _bluetoothCount = 0;
        int _timeOut = 0;
        /// <summary>
        /// Collects every line of a card reply with its CR LF put back, so the package checks see
        /// the bytes as they arrived.
        /// </summary>
        string _conbineMsg;

        /// <summary>
        /// Settings that hold LastSerialName, the port Connect tries first.
        /// </summary>
        Config conf;

        /// <summary>
        /// Loads the saved settings; when none load, it creates defaults with Init and writes them
        /// out at once.
        /// </summary>
        private BluetoothComHelp()
        {
            _mre = new ManualResetEvent(false);
            _receiveData = new StringBuilder();
            _connectedStatus = false;

            conf = Common.LoadConfig();
            if (conf == null)
            {
                conf = new Config();
                conf.Init();
                Common.SaveConfig(conf);
            }
        }
        /// <summary>
        /// Creates the instance on first use; later reads return the same object.
        /// </summary>
        public static BluetoothComHelp Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BluetoothComHelp();
                }

                return _instance;
            }
        }
        /// <summary>
        /// Returns true when a link to the given MAC is up, either reused or newly made. Example:
        /// with ports COM3 and COM5 and COM5 saved last, both passes try COM5 before COM3.
        /// </summary>
        public bool Connect(string mac)
        {
            // Stored first because Message compares every MAC reply against _mac.
            _mac = mac;

            // Reuse needs an open port, the connected flag and the same MAC; any other case starts
            // over.
            if (CheckConnected())
            {
                if (_mac == _connectedMac)
                {
                    Common.Debug("Connection reuse");
                    return true;
                }
            }
            // A different MAC or a dropped link closes the port, sending AT+DISCON first when the
            // link is Bluetooth.
            CloseCom();
            _connectedStatus = false;

            Common.Debug("LastSerialName: " + conf.LastSerialName);
            // Moving the saved port to the front lets a device that stays on one port answer on
            // the first try.
            List<string> portnames = SerialPortStream.GetPortNames().ToList();
            if (portnames.Contains(conf.LastSerialName))
            {
                portnames.Remove(conf.LastSerialName);
                portnames.Insert(0, conf.LastSerialName);
            }
            string[] ports = portnames.ToArray();
            // Reset here so IsComOccupied reports only ports refused during this attempt.
            _serialPortOccupied = false;
            
            Common.Debug("Serial List: " + string.Join("|", ports));

            Common.Debug("Trying to connect to usb");            
            // Wired pass: a port counts only if the "BT" probe returns a MAC equal to the
            // requested one.
            foreach (string port in ports)
            {
                if (SerialOpen(port))
                {
                    SerialSetting();
                    SerialThreadStart(port);
                    if (SerialWiredSendCommand())
                    {
                        SerialLastPortSave(port);
                        return true;
                    }
                    else
                    {
                        // Closed without AT+DISCON because no Bluetooth link was made on this
                        // port.
                        this.CloseCom(false);
                    }
                }
            }

            Common.Debug("Trying to connect to bluethooth");
            _bluetoothCount = 0;
            // Bluetooth pass over the same port order; a port is kept only when the AT sequence
            // leaves the connected flag set.
            foreach (string port in ports)
            {
                if (SerialOpen(port))
                {
                    SerialSetting();
                    SerialThreadStart(port);
                    if (SerialBTSendCommand())
                    {
                        if (_connectedStatus)
                        {
                            SerialLastPortSave(port);
                            return true;
                        }
                    }
                    else
                    {
                        this.CloseCom();
                    }
                }
            }

            Common.Debug("Connect Failure");
            // Clears the link state even when no port is open, so CheckConnected reports false
            // afterwards.
            this.CloseCom();
            return false;
        }

        /// <summary>
        /// Set when a port refused access during the latest Connect, which lets callers tell an
        /// occupied port from no device at all.
        /// </summary>
        private bool _serialPortOccupied;

        public bool IsComOccupied()
        {
            return _serialPortOccupied;
        }

        /// <summary>
        /// Opens the named port and leaves it in _comDevice; on an exception it logs, clears the
        /// field and returns false so Connect moves on to the next port.
        /// </summary>
        bool SerialOpen(string portName)
        {
            Common.Debug(portName);
            try
            {
                this._comDevice = new SerialPortStream(portName);
                _comDevice.OpenDirect();
            }
            catch (UnauthorizedAccessException)
            {
                Common.Debug(string.Format("SerialPort \"{0}\" open failure", portName));
                Common.Debug("UnauthorizedAccessException");
                this._serialPortOccupied = true;
                this._comDevice.Dispose();
                this._comDevice = null;
                return false;
            }
            catch (Exception ex)
            {
                Common.Debug(string.Format("SerialPort \"{0}\" open failure", portName));
                Common.Debug(ex.ToString());
                this._comDevice.Dispose();
                this._comDevice = null;
                return false;
            }

            return true;
        }
        /// <summary>
        /// Applies 115200 baud, 8 data bits, no parity and one stop bit to the already open port; a
        /// failure is only logged, and the probe still goes ahead.
        /// </summary>
        void SerialSetting()
        {
            try
            {
                _comDevice.BaudRate = 115200;
                _comDevice.StopBits = RJCP.IO.Ports.StopBits.One;
                _comDevice.DataBits = 8;
                _comDevice.Parity = RJCP.IO.Ports.Parity.None;
                this._comDevice.WriteTimeout = 1000;
            }
            catch (Exception ex)
            {
                Common.Debug(string.Format("SerialPort SetCommState failure"));
                Common.Debug(ex.ToString());
            }
        }
        /// <summary>
        /// Sets the receive flag and attaches DataReceived to the port's event, so replies reach
        /// Message; CloseCom detaches it again.
        /// </summary>
        void SerialThreadStart(string portName)
        {
            _continueReceive = true;

            _comDevice.DataReceived += new EventHandler<RJCP.IO.Ports.SerialDataReceivedEventArgs>(DataReceived);
        }

        /// <summary>
        /// Sends "BT" with a one-second wait; it succeeds only when Message sees a MAC line equal
        /// to _mac, which also marks the link as wired.
        /// </summary>
        bool SerialWiredSendCommand()
        {
            this._command = "BT\r\n";
            this._timeOut = 1000;
            if (!SendCMD())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drives the dongle through AT, discovery and connect; returns true once Message has
        /// marked the link connected.
        /// </summary>
        bool SerialBTSendCommand()
        {
            // active bluetooth connection
            this._command = "AT\r\n";
            this._timeOut = 1000;
            if (!SendCMD())
            {
                return false;
            }

            //if already connected
            if (this._connectedStatus)
            {
                // A "Connected" answer to AT means the dongle already holds a link; Message
                // records it under the requested MAC with no MAC check, and discovery is skipped.
                return true;
            }

            // Discovery gets five seconds per try and up to three tries, one second apart; Message
            // sets _macIndex when the listing shows _mac.
            this._command = "AT+DISC?\r\n";
            this._timeOut = 5000;
            if (!SendCMD())
            {
                Thread.Sleep(1000);
                if (!SendCMD())
                {
                    Thread.Sleep(1000);
                    if (!SendCMD())
                    {
                        CloseCom();
                        return false;
                    }
                }
            }

            // Example: a MAC listed as "Device 2 : 0x..." gives "AT+CONN2"; the link counts once
            // the dongle answers "Connected" within ten seconds.
            this._command = "AT+CONN" + _macIndex + "\r\n";
            this._timeOut = 10000;
            if (!SendCMD())
            {
                CloseCom();
                return false;
            }
            Thread.Sleep(100);

            return true;
        }

        /// <summary>
        /// Records the port that answered so the next Connect tries it first.
        /// </summary>
        void SerialLastPortSave(string portName)
        {
            conf.LastSerialName = portName;
            Common.SaveConfig(conf);
        }

        /// <summary>
        /// The flag is only trusted while the port exists and is open.
        /// </summary>
        bool CheckConnected()
        {
            if (this._comDevice == null || !this._comDevice.IsOpen)
            {
                return false;
            }

            return _connectedStatus;
        }

        /// <summary>
        /// Writes _command and waits up to _timeOut for Message to signal; returns true only when
        /// the signal came in time and _resultStatus was set to 0. Both outcomes pause 100 ms, and
        /// any exception gives false.
        /// </summary>
        bool SendCMD()
        {
            try
            {
                Common.Debug("SendCMD " + _command);
                // Preset to failure, so a timeout, or a reply that Message rejects without
                // changing the status, makes SendCMD fail.
                _resultStatus = 1; // set status timeout
                this._mre.Reset();
                // Clears half-received text left from an earlier reply so it is not joined to this
                // one.
                this._receiveData.Length = 0;
                this._comDevice.Write(_command);
                // A signal without status 0 also fails; this is how Message reports a MAC mismatch
                // or a discovery that found nothing.
                if (!_mre.WaitOne(_timeOut) || _resultStatus != 0)
                {
                    this._receiveData.Length = 0;
                    Common.Debug("SendCMD And Sleep");
                    Thread.Sleep(100);
                    return false;
                }
                this._receiveData.Length = 0;
                Common.Debug("SendCMD But Not Sleep 2");
                Thread.Sleep(100); //避免数据同时返回数据粘接
                return true;
            }
            catch (System.IO.IOException)
            {
                Common.Debug("Serial IO Error");
                return false;
            }
            catch
            {
                Common.Debug("Exception：Send CMD");
                return false;
            }
        }

        /// <summary>
        /// Runs on the port's event thread: reads every waiting byte under the port lock, then
        /// passes each complete CR LF line to Message in order and keeps the unfinished tail for
        /// the next event. A read error closes the port.
        /// </summary>
        private void DataReceived(Object __sender, SerialDataReceivedEventArgs __e)
        {
            Common.Debug("DataReceivedEvent");
            int byte2read;
            byte[] readBuffer;
            try
            {
                // The same lock guards writes in SendData and the close in CloseCom, so a read
                // does not overlap them.
                lock (this._comDevice)
                {
                    byte2read = this._comDevice.BytesToRead;
                    if (byte2read <= 0)
                    {
                        return;
                    }
                    readBuffer = new byte[byte2read];
                    this._comDevice.Read(readBuffer, 0, byte2read);
                }
            }
            catch
            {
                Common.Debug("Exception：receive data");
                CloseCom();
                return;
            }

            Common.Debug("Receive(hex): " + BitConverter.ToString(readBuffer).Replace("-", ""));

            // ISO-8859-1 maps each byte to one char, so binary package bytes survive the trip
            // through strings, and the check methods can turn them back into the same bytes.
            string data = Encoding.GetEncoding("iso-8859-1").GetString(readBuffer, 0, byte2read);
            _receiveData.Append(data);
            // Example: a buffer "OK\r\nConn" splits into "OK" and "Conn"; "OK" goes to Message and
            // "Conn" waits. A buffer ending in CR LF leaves an empty last piece, so nothing waits.
            string[] msgs = Regex.Split(_receiveData.ToString(), "\r\n");
            // A single piece means no CR LF has arrived yet, so the text stays buffered.
            if (msgs.Length <= 1)
            {
                return;
            }
            for (int i = 0; i < msgs.Length - 1; i++)
            {
                Message(msgs[i]);
            }
            this._receiveData = new StringBuilder();
            this._receiveData.Append(msgs[msgs.Length - 1]);
        }

        /// <summary>
        /// Logs the line, then acts on it according to the pending _command: it may set link state
        /// and _resultStatus and signal _mre, or return without signalling so the caller keeps
        /// waiting. Lines that fit no rule are ignored.
        /// </summary>
        void Message(string data)
        {
            // not printable hide
            bool print = true;
            byte[] chars = Encoding.GetEncoding("iso-8859-1").GetBytes(data);
            // Any byte outside printable ASCII switches the log to hex; it does not change how the
            // line is handled.
            foreach (byte c in chars)
            {
                if (c < 32 || c > 126)
                {
                    print = false;
                }
            }
            if (print)
            {
                Common.Debug("Message: " + data);
            }
            else
            {
                Common.Debug("Receive(hex): " + BitConverter.ToString(chars).Replace("-", ""));
            }

            // An empty piece lies between two CR LF in a row; only a card reply takes it, as part
            // of its binary packet.
            if (string.IsNullOrEmpty(data) && this._command != "SEND_CARD_STRING" && this._command != "READ_CARD_STRING" && this._command != "READ_CARD_RECORD")
            {
                return;
            }

            if (this._command == "BT\r\n")
            {
                // Only a line with 12 hex digits after "MAC:" ends the probe; the comparison with
                // _mac is exact, so letter case must agree.
                Match match = Regex.Match(data, @"MAC:([0-9a-fA-F]{12})");
                if (match.Success)
                {
                    if (this._mac == match.Groups[1].Value)
                    {
                        this._connectedStatus = true;
                        this._connectedMac = this._mac;
                        this._connectedType = 2;
                        this._resultStatus = 0;
                        this._mre.Set();
                        return;
                    }
                    else
                    {
                        // Signals with _resultStatus still at 1, so the probe fails at once
                        // instead of waiting for the timeout.
                        Common.Debug("MAC error");
                        this._mre.Set();
                        return;
                    }
                }
            }
            if (this._command == "AT\r\n")
            {
                // Any line containing OK counts, wherever OK stands in it.
                if (Regex.IsMatch(data, ".*OK"))
                {
                    this._resultStatus = 0;
                }
                if (data == "Connected")
                {
                    this._connectedStatus = true;
                    this._connectedMac = this._mac;
                    this._connectedType = 1;
                    this._resultStatus = 0;
                }

                // Every non-empty line ends the AT exchange; a line that is neither OK nor
                // "Connected" leaves the status at 1 and so fails it.
                this._mre.Set();
                return;
            }
            else if (this._command == "AT+DISC?\r\n")
            {
                // Only one digit is read, so counts run from 0 to 9.
                Match match = Regex.Match(data, @"Devices Found (\d)");
                if (match.Success)
                {
                    this._bluetoothCount = int.Parse(match.Groups[1].Value);
                    if (this._bluetoothCount == 0)
                    {
                        Common.Debug("Not discover devices");
                        this._mre.Set();
                        return;
                    }
                }

                // Each listed device lowers the count; the first whose address equals _mac ends
                // discovery with success and its index. Lines matching neither pattern are ignored
                // while the wait goes on.
                match = Regex.Match(data, @"Device (\d) : 0x([0-9a-fA-F]{12})");
                if (match.Success)
                {
                    this._bluetoothCount--;
                    if (this._mac == match.Groups[2].Value)
                    {
                        this._resultStatus = 0;
                        this._macIndex = int.Parse(match.Groups[1].Value);
                        this._mre.Set();
                        return;
                    }
                    else if (this._bluetoothCount <= 0)
                    {
                        Common.Debug("Mac match failure");
                        this._mre.Set();
                        return;
                    }   
                }
            }
            // Matches any AT+CONN command followed by a digit.
            if (Regex.IsMatch(this._command, @"AT\+CONN\d") && data == "Connected")
            {
                this._connectedStatus = true;
                this._connectedMac = this._mac;
                this._connectedType = 1;
                this._resultStatus = 0;
                this._mre.Set();
                return;
            }
            // CloseCom sends this command; the reply resets the link state, which CloseCom then
            // clears again.
            if (this._command == "AT+DISCON\r\n" && data == "Disconnect")
            {
                this._connectedStatus = false;
                this._connectedMac = "";
                this._connectedType = 0;
                this._resultStatus = 0;
                this._mre.Set();
                return;
            }
            // Card replies are binary packages that may hold CR LF bytes, so the lines are joined
            // again here until the check stops reporting 21 (too short) or 23 (data short). Any
            // other code, success or error, ends the wait as the result.
            if (this._command == "SEND_CARD_STRING")
            {
                _conbineMsg += data + "\r\n";
                int code = checkCmdPackage(_conbineMsg);
                if (code == 21 || code == 23)
                {
                    Common.Debug("(SEND_CARD_STRING Incomplete data)");
                    return;
                }
                this._resultStatus = code;
                this._mre.Set();
                return;
            }
            if (this._command == "READ_CARD_STRING")
            {
                _conbineMsg += data + "\r\n";
                // A data package starting FA AF is tried first; 22 means a different start, so the
                // bytes are checked as a command reply starting BB DD instead.
                int code = checkDataPackage(_conbineMsg);
                if (code == 22)
                {
                    // 未找到牌面数据，验证是否发送结束报文
                    code = checkCmdPackage(_conbineMsg);
                }
                if (code == 21 || code == 23)
                {
                    Common.Debug("(READ_CARD_STRING Incomplete data)");
                    return;
                }
                this._resultStatus = code;
                this._mre.Set();
                return;
            }
            if (this._command == "READ_CARD_RECORD")
            {
                _conbineMsg += data + "\r\n";
                // Same as READ_CARD_STRING, but with the record package, whose length byte counts
                // tens of bytes.
                int code = checkRecordDataPackage(_conbineMsg);
                if (code == 22)
                {
                    // 未找到牌面数据，验证是否发送结束报文
                    code = checkCmdPackage(_conbineMsg);
                }
                if (code == 21 || code == 23)
                {
                    Common.Debug("(READ_CARD_RECORD Incomplete data)");
                    return;
                }
                this._resultStatus = code;
                this._mre.Set();
                return;
            }
        }

        #region ISerialCom
        /// <summary>
        /// Sends data in frames of at most 13 payload bytes, each built by getPackage. dataType 1
        /// reads data as hex text with spaces removed, two digits per byte, and an odd last digit
        /// is dropped; any other type sends the UTF-8 bytes. Example: 30 bytes give (30 + 12) / 13
        /// = 3 frames of 13, 13 and 4 bytes. Empty data sends nothing.
        /// </summary>
        public void SendData(string data, int dataType = 0)
        {
            int sendLength = 13;
            byte[] sendData;
            if (dataType == 1)
            {
                data = data.Replace(" ", "");
                int dataByteLength = data.Length / 2;
                sendData = new byte[dataByteLength];

                for (int i = 0; i < dataByteLength; i++)
                {
                    sendData[i] = Convert.ToByte(data.Substring(i * 2, 2), 16);
                }
            }
            else
            {
                sendData = Encoding.UTF8.GetBytes(data);
            }
            try
            {
                int datalength = sendData.Count<byte>();

                int count = (datalength + (sendLength - 1)) / sendLength;				//包总数
                for (int index = 1; index <= count; index++)
                {
                    int packageLength = sendLength;
                    // Only the last frame can be shorter: for index 3 of 30 bytes, 39 > 30, so it
                    // takes 30 - 26 = 4 bytes.
                    if (index * sendLength > datalength)
                    {
                        packageLength = datalength - ((index - 1) * sendLength);
                    }


                    byte[] tempBtye = new byte[packageLength];
                    Array.Copy(sendData, (index - 1) * sendLength, tempBtye, 0, packageLength);
                    byte[] package = getPackage(count, index, tempBtye);
                    lock (this._comDevice)
                    {
                        this._comDevice.Write(package, 0, package.Count<byte>());
                    }
                    Common.Debug("Write(hex): " + BitConverter.ToString(package).Replace("-", ""));
                    // A multi-frame send pauses after every frame, the last one too: 100 ms on a
                    // wired link, 400 ms otherwise.
                    if (count > 1)
                    {
                        Common.Debug("SendData Package >1 Sleep");
                        Thread.Sleep((this._connectedType == 2 ? 100 : 400));
                    }
                }
            }
            catch
            {
                Common.Debug("Exception：send data");
                this.CloseCom();
                // The waiting caller ends at once, as a failure.
                this._resultStatus = 1;
                this._mre.Set();
            }
        }
        /// <summary>
        /// Frames one chunk as FB BF, frame count, frame index, payload length, the payload, then
        /// one XOR checksum byte, 6 bytes more than the payload. Count, index and length are cast
        /// to one byte each. Example: payload 01 as frame 1 of 1 gives FB BF 01 01 01 01 44, since
        /// FB XOR BF is 44 and the four 01 bytes cancel.
        /// </summary>
        byte[] getPackage(int count, int index, byte[] data)
        {
            int datalength = data.Count<byte>();
            byte[] package = new byte[datalength + 6];
            package[0] = 0xFB;
            package[1] = 0xBF;
            package[2] = (byte)count;
            package[3] = (byte)index;
            package[4] = (byte)datalength;

            Array.Copy(data, 0, package, 5, datalength);

            byte checksum = package[0];
            // The loop also takes in the checksum slot, which is still zero and so leaves the XOR
            // unchanged.
            for (int i = 1; i < datalength + 6; i++)
            {
                checksum ^= package[i];
            }

            package[5 + datalength] = checksum;
            return package;
        }

        /// <summary>
        /// Checks a command reply held in _conbineMsg: fewer than 9 bytes gives 21, a start other
        /// than BB DD gives 22, and a wrong checksum gives 24. Otherwise the status byte at offset
        /// 3 maps to a result: 0x0E means success, and unknown values give 3.
        /// </summary>
        int checkCmdPackage(string data)
        {
            byte[] _data = Encoding.GetEncoding("iso-8859-1").GetBytes(data);
            int datalength = _data.Count();
            if (datalength < 9)
            {
                return 21;
            }
            if (_data[0] != 0xBB || _data[1] != 0xDD)
            {
                return 22;
            }

            byte checksum = _data[0];
            // The last three bytes are left out: the checksum itself and the CR LF that Message
            // appended after the final line.
            for (int i = 1; i < datalength - 3; i++)
            {
                checksum ^= _data[i];
            }
            if (checksum != _data[datalength - 3])
            {
                return 24;
            }

            switch (_data[3])
            {
                case 0x0E:
                    return 0;
                case 0xEE:
                    return 4;
                case 0x0B:
                    return 5;
                case 0x0C:
                    return 6;
                case 0x0D:
                    return 7;
                case 0x0F:
                    return 8;
                case 0xFF:
                    return 9;
                default:
                    return 3;
            }


        }

        /// <summary>
        /// Checks a card data package: FA AF, a length byte at offset 2, that many bytes from
        /// offset 3, then the checksum and CR LF. Example: a length of 4 needs at least 4 + 6 = 10
        /// bytes, otherwise 23 asks for more input. Returns 0 when every check passes.
        /// </summary>
        int checkDataPackage(string data)
        {
            byte[] _data = Encoding.GetEncoding("iso-8859-1").GetBytes(data);
            int datalength = _data.Count();

            if (datalength < 6)
            {
                Common.Debug("Package length error");
                return 21;
            }
            if (_data[0] != 0xFA || _data[1] != 0xAF)
            {
                Common.Debug("Package start error");
                return 22;
            }

            int length = _data[2];
            if (datalength < length + 6)
            {
                Common.Debug("Data length error");
                return 23;
            }
            byte checksum = _data[0];
            // As in checkCmdPackage, the XOR runs over everything before the checksum, which is
            // taken as the third byte from the end.
            for (int i = 1; i < datalength - 3; i++)
            {
                checksum ^= _data[i];
            }
            if (checksum != _data[datalength - 3])
            {
                Common.Debug("Package check error");
                return 24;
            }
            return 0;
        }

        /// <summary>
        /// Same checks as checkDataPackage, but the length byte counts units of ten bytes: a byte
        /// of 3 means 30 data bytes, so at least 36 bytes in all.
        /// </summary>
        int checkRecordDataPackage(string data)
        {
            byte[] _data = Encoding.GetEncoding("iso-8859-1").GetBytes(data);
            int datalength = _data.Count();

            if (datalength < 6)
            {
                Common.Debug("Package length error");
                return 21;
            }
            if (_data[0] != 0xFA || _data[1] != 0xAF)
            {
                Common.Debug("Package start error");
                return 22;
            }

            int length = _data[2] * 10;
            if (datalength < length + 6)
            {
                Common.Debug("Data length error");
                return 23;
            }
            byte checksum = _data[0];
            for (int i = 1; i < datalength - 3; i++)
            {
                checksum ^= _data[i];
            }
            if (checksum != _data[datalength - 3])
            {
                Common.Debug("Package check error");
                return 24;
            }
            return 0;
        }

        /// <summary>
        /// Sends a card package as hex and blocks up to ten seconds. The returned status is 0 on
        /// success, 1 when no deciding reply came, or the code left by the package checks. On
        /// success, verifyString receives the verify bytes from the reply as upper-case hex.
        /// </summary>
        public int SendCardString(string data, ref string verifyString)
        {
            _command = "SEND_CARD_STRING";
            Common.Debug(_command);
            _timeOut = 10000;
            _resultStatus = 1;
            _mre.Reset();
            _receiveData.Length = 0;
            _conbineMsg = "";
            verifyString = "";
            SendData(data, 1);
            // The wait result is not read; a timeout shows as the preset status 1.
            _mre.WaitOne(_timeOut);
            _receiveData.Length = 0;
            Common.Debug("SendCardString but not sleep");

            if (_resultStatus == 0)
            {
                byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(_conbineMsg);
                int sIndex = 9;
                if (bytes.Count<byte>() >= sIndex)
                {
                    // The byte at offset 8 gives the verify length, and its first byte, at offset
                    // 9, is skipped. Example: a length of 3 copies bytes 10 and 11 into four hex
                    // digits.
                    int verifyLength = bytes[8];
                    if (verifyLength > 1 && bytes.Count() >= sIndex + verifyLength)
                    {
                        byte[] verifyStatus = new byte[verifyLength - 1];
                        Array.Copy(bytes, sIndex + 1, verifyStatus, 0, verifyLength - 1);
                        foreach (byte b in verifyStatus)
                        {
                            verifyString += string.Format("{0:X2}", b);
                        }
                    }
                }
            }
            Common.Debug("VERIFY：" + verifyString);

            return _resultStatus;

        }
        /// <summary>
        /// Works like SendCardString but waits for a card data package; cardString receives its
        /// data bytes as upper-case hex.
        /// </summary>
        public int GetCardString(string data, ref string cardString)
        {
            _command = "READ_CARD_STRING";
            Common.Debug(_command);
            _timeOut = 10000;
            _resultStatus = 1;
            _mre.Reset();
            _receiveData.Length = 0;
            _conbineMsg = "";
            cardString = "";
            SendData(data, 1);
            _mre.WaitOne(_timeOut);
            _receiveData.Length = 0;
            Common.Debug("GetCardString but not sleep");

            // A successful command reply instead of a data package carries no card data.
            if (_resultStatus == 0 && checkDataPackage(_conbineMsg) == 0)
            {
                byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(_conbineMsg);
                // Example: a length byte of 4 copies offsets 3 to 6 into eight hex digits.
                int length = bytes[2];
                byte[] content = new byte[length];
                Array.Copy(bytes, 3, content, 0, length);
                foreach (byte c in content)
                {
                    cardString += string.Format("{0:X2}", c);
                }
            }
            Common.Debug("CARD：" + cardString);

            return _resultStatus;
        }
        /// <summary>
        /// Same as GetCardString but for the record package, whose length byte counts tens of
        /// bytes; it also pauses 100 ms after the wait.
        /// </summary>
        public int GetRecordString(string data, ref string cardString)
        {
            _command = "READ_CARD_RECORD";
            Common.Debug(_command);
            _timeOut = 10000;
            _resultStatus = 1;
            _mre.Reset();
            _receiveData.Length = 0;
            _conbineMsg = "";
            cardString = "";
            SendData(data, 1);
            _mre.WaitOne(_timeOut);
            _receiveData.Length = 0;
            Thread.Sleep(100); //避免数据同时返回数据粘接

            // A successful command reply instead of a data package carries no record data.
            if (_resultStatus == 0 && checkRecordDataPackage(_conbineMsg) == 0)
            {
                byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(_conbineMsg);
                // Example: a length byte of 2 gives 20 data bytes, which become 40 hex digits.
                int length = bytes[2] * 10;
                byte[] content = new byte[length];
                Array.Copy(bytes, 3, content, 0, length);
                foreach (byte c in content)
                {
                    cardString += string.Format("{0:X2}", c);
                }
            }
            Common.Debug("RECORD：" + cardString);

            return _resultStatus;

        }
        #endregion

        #region ISerialCom

        /// <summary>
        /// Ends the session. With closeBle set and a Bluetooth link, it first sends AT+DISCON with
        /// a one-second wait; it then detaches the receive handler, closes and disposes the port
        /// under its lock, and clears the link fields. The link fields are cleared even when no
        /// port is open.
        /// </summary>
        public void CloseCom(bool closeBle = true)
        {
            Common.Debug("CloseCom");
            if (this._comDevice != null)
            {
                if (closeBle)
                {
                    Common.Debug("Break bluetooth：" + _comDevice.PortName + "->" + this._connectedMac);
                    if (this._connectedType == 1)
                    {
                        this._command = "AT+DISCON\r\n";
                        this._timeOut = 1000;
                        SendCMD();
                    }
                }
                this._continueReceive = false;
                // A new delegate over the same method and instance compares equal, so this removes
                // the handler added in SerialThreadStart.
                this._comDevice.DataReceived -= new EventHandler<RJCP.IO.Ports.SerialDataReceivedEventArgs>(DataReceived);
                if (this._receiveThread != null && Thread.CurrentThread.ManagedThreadId != _receiveThread.ManagedThreadId)
                {
                    while (this._receiveThread.ThreadState != ThreadState.Stopped)
                    {
                        Common.Debug("_receiveThread Sleep");
                        Thread.Sleep(100);
                    }
                }
                // Close errors are only logged; the field is cleared either way, so a later
                // Connect opens a fresh port.
                try
                {
                    lock (this._comDevice)
                    {
                        this._comDevice.Close();
                        this._comDevice.Dispose();
                    }
                }
                catch
                {
                    Common.Debug("Exception：close com");
                }
                this._comDevice = null;
            }
            this._connectedStatus = false;
            this._connectedMac = "";
            this._connectedType = 0;
        }
        #endregion
    }
}
