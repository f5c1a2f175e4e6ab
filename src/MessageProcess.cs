/*
 * Keeps a persistent job queue for a desk client and runs its jobs one at a time. Save stores each
 * incoming JSON command as a pending row in a local SQLite table. A background thread started by
 * the constructor wakes on an AutoResetEvent, takes the current user's pending rows oldest first,
 * passes each to Run and writes the outcome back to the row. Run dispatches by command name to
 * print jobs, RF and Bluetooth card routines, guest registration in a per-area SQLite file, and ID
 * card reads. Printing takes two passes: a typesetting method is called once to measure the layout
 * height, which sizes the paper, and again from PrintPage to draw, either directly or through a
 * preview handler. Device and registration routines report to the server through SocketHelp on
 * short-lived background threads and to the UI through OnInfo.
 */
using IEV957M1CLSClass = IEV957M1.IEV957M1CLSClass;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using IEQRM1CLSClass = IEQRM1.IEQRM1CLSClass;
using Newtonsoft.Json.Linq;
using uclbrt;

namespace client_tordenex
{
    /// <summary>
    /// Reached only through Instance. The queue thread and the callers of Save, Clear and
    /// UserIdentity share one instance, and with it the connection, the identity, the pagination
    /// offset and the last print action.
    /// </summary>
    class MessageProcess
    {
        private static MessageProcess _instance;

        /// <summary>
        /// The instance is built on the first read. Because the constructor opens or creates
        /// message.sqlite and starts the worker thread, that first access has those side effects.
        /// </summary>
        public static MessageProcess Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MessageProcess();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Connection to message.sqlite, opened once in the constructor. Save and Clear use it on
        /// the caller's thread, and the queue loop uses it on the worker thread.
        /// </summary>
        private SQLiteConnection _conn;
        /// <summary>
        /// Each card routine opens its device through the matching OpenUSB property, treats 0 as
        /// connected, reads through the ReadCard property, and closes the device on its success
        /// path after the buzzer.
        /// </summary>
        private IEV957M1CLSClass _t57m1;
        private IEQRM1CLSClass _qrm1;
        /// <summary>
        /// Rows are stored under this value and selected by it. The worker therefore only sees jobs
        /// that were saved while the same identity was set.
        /// </summary>
        private string _user_identity;
        /// <summary>
        /// Read only by print_x58, just before a direct print. When it is true, that job returns
        /// false without printing, so its row ends with status 2.
        /// </summary>
        private bool _cancel;
        /// <summary>
        /// Offset of the current page within a multi-page layout, in document units. print_a4 and
        /// print_241x raise it by one page height each time another page follows and reset it to 0
        /// on the last page. The A4 and 241 typesetters subtract it from their start position, so
        /// each later page shows what overflowed the one before.
        /// </summary>
        private int pageLastHeight;
        /// <summary>
        /// Copied from BeginPrint in print_x80 and print_241x. The x80 and 241 typesetters read it
        /// to decide whether to add the preview-only origin shift and the dotted outline of the
        /// printable area.
        /// </summary>
        private PrintAction printActionNow;

        /// <summary>
        /// Receives a message key and a detail text from the card and device routines. Every call
        /// site checks it for null first, so a missing handler only silences the messages.
        /// </summary>
        public event ShowInfo_Handler OnInfo;
        /// <summary>
        /// Handed the prepared PrintDocument whenever a job is not forced to print directly. Its
        /// bool result becomes the job's result and therefore the row status.
        /// </summary>
        public event ShowPrintPreview_Handler OnShowPrintPreview;
        /// <summary>
        /// Raised by Save after a row is queued, unless the job's args set preview to false.
        /// </summary>
        public event ShakePrintPreview_Handler OnShake;
        /// <summary>
        /// Auto-reset, so one Set releases the worker once. The worker then drains every pending
        /// row, so several Sets in quick succession still lead to all rows being handled.
        /// </summary>
        private AutoResetEvent _process_waiter;
        public string Language;

        /// <summary>
        /// Write-only property. Setting a non-empty identity wakes the worker, so rows already
        /// saved under that identity get processed. A null or empty value changes the filter
        /// without waking the worker.
        /// </summary>
        public string UserIdentity
        {
            set
            {
                _user_identity = value;
                if (!string.IsNullOrEmpty(_user_identity))
                {
                    _process_waiter.Set();
                }
            }
        }

        /// <summary>
        /// Opens the job store, builds the two card driver objects and starts the worker. The event
        /// starts unsignalled, so the worker blocks until Save or UserIdentity signals it.
        /// </summary>
        private MessageProcess()
        {
            // On first run the file and the msg table are created.
            if (!File.Exists("message.sqlite"))
            {
                SQLiteConnection.CreateFile("message.sqlite");

                // The relative file name resolves against the process's current directory, so the
                // queue file follows whatever directory the client was started from.
                _conn = new SQLiteConnection(string.Format("Data Source={0};Version=3;", "message.sqlite"));
                _conn.Open();

                // status defaults to 0, the pending state the worker selects. addtime is filled by
                // SQLite in local time. SQLite does not enforce the varchar lengths, so longer
                // args or info text is stored whole.
                SQLiteCommand command = new SQLiteCommand("create table msg ([id] integer PRIMARY KEY autoincrement NOT NULL,[user_identity] varchar(50) NOT NULL, [cmd] varchar(20) NOT NULL, [args] varchar(5000) NOT NULL DEFAULT '', [info] varchar(50) NOT NULL DEFAULT '', [status] int NOT NULL DEFAULT 0, [addtime] TimeStamp NOT NULL DEFAULT (datetime('now','localtime')))", _conn);
                command.ExecuteNonQuery();
            }
            else
            {
                // An existing file is opened as it is, and its table layout is not checked.
                _conn = new SQLiteConnection(string.Format("Data Source={0};Version=3;", "message.sqlite"));
                _conn.Open();
            }

            // Both driver objects are created even if only one device is attached. Connection
            // problems show up later, when a routine's open call returns non-zero.
            _t57m1 = new IEV957M1CLSClass();
            _qrm1 = new IEQRM1CLSClass();

            _cancel = false;

            _process_waiter = new AutoResetEvent(false);

            // Marked as background so it does not keep the process alive on exit. It runs Process
            // for the life of the process.
            new Thread(Process) { IsBackground = true }.Start();
        }

        //任务队列：有新任务时依次执行当前用户未处理的任务，成功为 1，失败或异常为 2
        private void Process()
        {
            // Outer loop: block until Save or UserIdentity signals, then drain the queue.
            while (true)
            {
                _process_waiter.WaitOne();
                // Inner loop: one row per pass, ending through the break when no pending row is
                // left for the current identity.
                while (true)
                {
                    // Takes only the lowest id with status 0 for this identity, so jobs run
                    // strictly in save order. The row stays at 0 until the update below, so a job
                    // that kills the process mid-run is picked up again on the next wake-up.
                    SQLiteCommand command = new SQLiteCommand("select id, cmd, args from msg where user_identity=@user_identity and status=0 order by id limit 1", _conn);
                    // A null identity is matched as the empty string, so rows saved with an empty
                    // identity run while no user is set.
                    command.Parameters.Add("user_identity", DbType.String).Value = _user_identity ?? "";
                    long id;
                    string cmd, args;
                    // The reader is closed before the job runs, so the same connection is free to
                    // run the update afterwards.
                    using (DbDataReader dr = command.ExecuteReader())
                    {
                        // No pending row: go back to waiting on the event.
                        if (!dr.Read())
                        {
                            break;
                        }
                        id = Convert.ToInt64(dr["id"]);
                        cmd = dr["cmd"].ToString();
                        args = dr["args"].ToString();
                    }

                    // Defaults to 2, so if Run throws, the job keeps this failure status and the
                    // catch stores the exception message in info.
                    int status = 2;
                    string info = "";
                    try
                    {
                        // JObject.Parse throws when args holds anything other than a JSON object,
                        // for example the text null that Save stores when args is missing. That
                        // case also ends as status 2, with the parse message in info.
                        status = Run(cmd, JObject.Parse(args)) ? 1 : 2;
                    }
                    catch (Exception e)
                    {
                        // The full exception, with its stack, goes to the debug log. Only the
                        // message is kept on the row.
                        Common.Debug(e.ToString());
                        info = e.Message;
                    }

                    // The row is always updated after a run, so a failed job is never retried
                    // automatically.
                    command = new SQLiteCommand("update msg set status=@status, info=@info where id=@id", _conn);
                    command.Parameters.Add("status", DbType.Int32).Value = status;
                    command.Parameters.Add("info", DbType.String).Value = info;
                    command.Parameters.Add("id", DbType.Int64).Value = id;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Maps a stored command name to its handler. The qrcode and qrmaster commands reuse the
        /// x58 driver with different typesetters. An unknown name returns false, giving status 2
        /// with an empty info.
        /// </summary>
        private bool Run(string cmd, JObject args)
        {
            switch (cmd)
            {
                case "print_tordenex_order_x58":
                    return print_x58(print_tordenex_order_x58, args, cmd);
                case "print_tordenex_order_a4":
                    return print_a4(print_tordenex_order_a4, args, cmd);
                case "print_tordenex_order_x80":
                    return print_x80(print_tordenex_order_x80, args, cmd);
                case "print_tordenex_order_241x93":
                    return print_241x93(print_tordenex_order_241x93, args, cmd);
                case "print_tordenex_order_241x140":
                    return print_241x140(print_tordenex_order_241x140, args, cmd);
                case "print_tordenex_order_241x280":
                    return print_241x280(print_tordenex_order_241x280, args, cmd);
                case "print_tordenex_qrcode":
                    return print_x58(print_tordenex_qrcode, args, cmd);
                case "print_qrmaster_room":
                    return print_x58(print_qrmaster_room, args, cmd);
                case "print_qrmaster_master":
                    return print_x58(print_qrmaster_master, args, cmd);
                // The lambda passes the device-specific write call into the shared issue flow,
                // which reads the card before and after calling it.
                case "issue_rfcard_t57m1":
                    return issue_rfcard_t57m1(cardData => _t57m1.WriteCard57M1(cardData), args);
                case "issue_rfcard_qrm1":
                    return issue_rfcard_qrm1(cardData => _qrm1.WriteCardQRM1(cardData), args);
                case "issue_bluetooth_card":
                    return issue_bluetooth_card(args);
                case "read_btcard":
                    return read_btcard(args);
                case "clear_btcard":
                    return clear_btcard(args);
                case "read_rfcard_t57m1":
                    return read_rfcard_t57m1(args);
                case "clear_rfcard_t57m1":
                    return clear_rfcard_t57m1();
                case "read_rfcard_qrm1":
                    return read_rfcard_qrm1(args);
                case "clear_rfcard_qrm1":
                    return clear_rfcard_qrm1();
                case "police_init":
                    return police_init(args);
                case "police_set_guestinfo":
                    return police_set_guestinfo(args);
                case "read_idcard":
                    return read_idcard(args);
                // Unrecognised commands fail without raising an exception, so nothing is logged
                // for them.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Queues a command. msg must carry cmd; a missing cmd throws here on ToString. args is
        /// re-serialized as JSON text and restored by Process with JObject.Parse. The row gets the
        /// identity that is current at save time, not at run time.
        /// </summary>
        public void Save(JObject msg)
        {
            SQLiteCommand command = new SQLiteCommand(_conn);
            command.CommandText = "insert into msg (user_identity, cmd, args, info) values (@user_identity,@cmd, @args, '')";
            command.Parameters.Add("user_identity", DbType.String).Value = _user_identity;
            command.Parameters.Add("cmd", DbType.String).Value = msg["cmd"].ToString();
            // Any JSON value is accepted at this point. A non-object args is only rejected later,
            // when Process parses it.
            command.Parameters.Add("args", DbType.String).Value = Newtonsoft.Json.JsonConvert.SerializeObject(msg["args"]);

            command.ExecuteNonQuery();
            // Signalled only after the insert has run, so the row is visible to the worker's next
            // query.
            _process_waiter.Set();

            // OnShake is skipped only when args is an object with preview explicitly false, which
            // is the same test the print drivers use to print without a preview. A missing preview
            // key counts as a preview.
            if (msg["args"] is JObject)
            {
                JObject args = (JObject)msg["args"];
                // The bool cast throws if preview is present but not boolean-compatible. That
                // exception reaches the caller of Save after the row has already been inserted.
                if (args.Property("preview") != null && !(bool)args["preview"])
                {
                    return;
                }
            }

            if (OnShake != null)
            {
                OnShake();
            }
        }

        public void Clear()
        {
            // Marks every pending row as status 3, for all identities. A row the worker is running
            // at that moment still gets its 1 or 2 written afterwards, because its status is set
            // by id.
            new SQLiteCommand(string.Format("update msg set status={0} where status=0", 3), _conn).ExecuteNonQuery();
        }

        /// <summary>
        /// Reports the last stage id stored in the config. Nothing is sent when the config cannot
        /// be loaded.
        /// </summary>
        public void PoliceReadied()
        {
            Config config = Common.LoadConfig();
            if (config == null)
            {
                return;
            }
            JObject data = new JObject();
            data["type"] = "police_readied";
            data["lastStageId"] = config.LastStageId;
            // Sent on a background thread, so the caller does not wait on the socket.
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(data);
        }

        /// <summary>
        /// Drives narrow roll printing. It measures with the typesetter, sizes a page 2 inches wide
        /// to the content, then prints or previews. It returns true after a direct print, false
        /// when cancelled or when no preview handler is attached, and otherwise whatever the
        /// preview handler answers.
        /// </summary>
        public bool print_x58(PrintTypesetting_Handler t, JObject args, string print_name)
        {
            PrintDocument pd = new PrintDocument();
            pd.DocumentName = print_name;

            // Measurement graphics come from the printer selected by default, set to document
            // units (1/300 inch), which is the unit the roll typesetters lay out in.
            Graphics g = pd.PrinterSettings.CreateMeasurementGraphics();
            g.PageUnit = GraphicsUnit.Document;
            // With is_prepare true the typesetter only adds up heights, apart from the work it
            // does outside its draw branches.
            int height = t(g, args, true);
            // PaperSize takes hundredths of an inch, so dividing document units by 3 converts
            // them. A layout of 820 units gives 273. Anything under 675 units is raised to the 225
            // minimum.
            height /= 3;
            // A width of 200 hundredths equals the 600-unit column the x58-style typesetters draw
            // in.
            pd.DefaultPageSettings.PaperSize = new PaperSize("Custum", 200, height >= 225 ? height : 225);
            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // With zero margins and OriginAtMargins set, drawing starts at the page corner on both
            // printer and preview.
            pd.OriginAtMargins = true;
            pd.DefaultPageSettings.Landscape = false;
            // Draw pass. The job language is applied first, so Lang lookups in the typesetter use
            // it. HasMorePages is left false, so the whole layout goes on one page.
            pd.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                setWebLang(args);

                // A fresh page Graphics starts in display units, so document units have to be set
                // again for each page.
                e.Graphics.PageUnit = GraphicsUnit.Document;

                t(e.Graphics, args, false);
            };

            // Convert.ToInt16 accepts a number or numeric text. A value outside the short range
            // throws, and the job fails with status 2.
            if (args.Property("copies") != null)
            {
                pd.PrinterSettings.Copies = Convert.ToInt16(args["copies"]);
            }
            // Direct printing happens only when preview is present and false.
            if (args.Property("preview") != null && !(bool)args["preview"])
            {
                if (_cancel)
                {
                    return false;
                }
                // Print runs the PrintPage handler synchronously on this worker thread.
                pd.Print();
                return true;
            }
            else
            {
                if (OnShowPrintPreview != null)
                {
                    // BeginInvoke followed straight by EndInvoke runs the handler on a thread-pool
                    // thread and blocks the worker until it returns. The next queued job therefore
                    // waits until the preview handler has finished.
                    IAsyncResult pAsyncHandler = OnShowPrintPreview.BeginInvoke(pd, null, null);
                    return OnShowPrintPreview.EndInvoke(pAsyncHandler);
                }
            }

            // Reached when a preview is wanted but no handler is attached. The job counts as
            // failed.
            return false;
        }


        /// <summary>
        /// Prints on a start page of 315 by 300 hundredths of an inch, which grows taller when the
        /// layout needs it. Unlike print_x58, it keeps the printer's margins and origin and lets
        /// the typesetter work out the offsets from PrintableArea.
        /// </summary>
        public bool print_x80(PrintTypesettingExt_Handler t, JObject args, string print_name)
        {
            PrintDocument pd = new PrintDocument();
            pd.DocumentName = print_name;

            pd.DefaultPageSettings.PaperSize = new PaperSize("Custum", 315, 300);
            // With OriginAtMargins false, printed drawing starts at the printable area, and the
            // x80 typesetter shifts preview output to match.
            pd.OriginAtMargins = false;
            pd.DefaultPageSettings.Landscape = false;

            Graphics g = pd.PrinterSettings.CreateMeasurementGraphics();
            // The measuring call passes is_prepare false. The measurement graphics therefore
            // receive the drawing calls too, and the blocks whose height is only added inside draw
            // branches are counted.
            int height = t(pd.DefaultPageSettings, g, args, false);
            height /= 3;
            // The height only grows. A measured 1200 units gives 400, which replaces 300; a short
            // layout keeps 300.
            if (height > pd.DefaultPageSettings.PaperSize.Height)
            {
                Console.WriteLine("Paper Height Resize To: " + height);
                pd.DefaultPageSettings.PaperSize.Height = height;
            }

            // BeginPrint fires before any page of a print or preview run, so printActionNow is
            // current when the typesetter runs in PrintPage.
            pd.BeginPrint += delegate (object sender, PrintEventArgs e)
            {
                printActionNow = e.PrintAction;
            };
            // The page Graphics is passed unchanged. The typesetter sets document units itself.
            pd.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                setWebLang(args);
                t(e.PageSettings, e.Graphics, args, false);
            };

            if (args.Property("copies") != null)
            {
                pd.PrinterSettings.Copies = Convert.ToInt16(args["copies"]);
            }

            // Same direct-print versus preview rule as print_x58, but without the _cancel check.
            if (args.Property("preview") != null && !(bool)args["preview"])
            {
                pd.Print();
                return true;
            }
            else
            {
                if (OnShowPrintPreview != null)
                {
                    IAsyncResult pAsyncHandler = OnShowPrintPreview.BeginInvoke(pd, null, null);
                    return OnShowPrintPreview.EndInvoke(pAsyncHandler);
                }
            }

            return false;
        }

        /// <summary>
        /// Prints on an 827 by 1169 hundredths page, which is 3507 document units tall. Long
        /// layouts are split over several pages by moving the typesetter up one page height at a
        /// time through pageLastHeight.
        /// </summary>
        public bool print_a4(PrintTypesetting_Handler t, JObject args, string print_name)
        {
            PrintDocument pd = new PrintDocument();
            pd.DocumentName = print_name;

            Graphics g = pd.PrinterSettings.CreateMeasurementGraphics();
            g.PageUnit = GraphicsUnit.Document;
            int height = t(g, args, true);
            height /= 3;
            // The page size is fixed rather than taken from the measured height. Overflow is
            // handled by paging instead of a taller page.
            pd.DefaultPageSettings.PaperSize = new PaperSize("Custum", 827, 1169);
            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            pd.OriginAtMargins = true;
            pd.DefaultPageSettings.Landscape = false;
            pd.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                setWebLang(args);
                e.Graphics.PageUnit = GraphicsUnit.Document;
                // Each PrintPage call draws the whole layout shifted up by pageLastHeight, and the
                // returned end position is relative to the current page. For a 5000-unit layout,
                // page one returns 5000, which is over 3507, so it asks for another page with
                // offset 3507. Page two returns 1493 and stops.
                if (t(e.Graphics, args, false) > 3507)
                {
                    e.HasMorePages = true;
                    pageLastHeight += 3507;
                }
                else
                {
                    e.HasMorePages = false;
                    // Reset after the last page, so the next job starts at page one.
                    pageLastHeight = 0;
                }
            };

            if (args.Property("copies") != null)
            {
                pd.PrinterSettings.Copies = Convert.ToInt16(args["copies"]);
            }
            if (args.Property("preview") != null && !(bool)args["preview"])
            {
                pd.Print();
                return true;
            }
            else
            {
                if (OnShowPrintPreview != null)
                {
                    IAsyncResult pAsyncHandler = OnShowPrintPreview.BeginInvoke(pd, null, null);
                    return OnShowPrintPreview.EndInvoke(pAsyncHandler);
                }
            }

            return false;
        }

        /// <summary>
        /// Page of 949 by 366 hundredths of an inch.
        /// </summary>
        public bool print_241x93(PrintTypesettingExt_Handler t, JObject args, string print_name)
        {
            return print_241x(t, args, print_name, 949, 366);
        }

        /// <summary>
        /// Page of 949 by 551 hundredths, used with the 140 layout.
        /// </summary>
        public bool print_241x140(PrintTypesettingExt_Handler t, JObject args, string print_name)
        {
            return print_241x(t, args, print_name, 949, 551);
        }

        /// <summary>
        /// Page of 949 by 1102 hundredths, used with the 280 layout.
        /// </summary>
        public bool print_241x280(PrintTypesettingExt_Handler t, JObject args, string print_name)
        {
            return print_241x(t, args, print_name, 949, 1102);
        }

        /// <summary>
        /// Shared driver for the three wide formats. The page size is fixed, the printer's margins
        /// are kept, pagination follows the printable height rather than the paper height, and no
        /// measuring pass runs before printing.
        /// </summary>
        public bool print_241x(PrintTypesettingExt_Handler t, JObject args, string print_name, int width, int height)
        {
            PrintDocument pd = new PrintDocument();
            pd.DocumentName = print_name;

            pd.DefaultPageSettings.PaperSize = new PaperSize("Custum", width, height);
            pd.OriginAtMargins = false;
            pd.DefaultPageSettings.Landscape = false;
            pd.BeginPrint += delegate (object sender, PrintEventArgs e)
            {
                printActionNow = e.PrintAction;
            };
            pd.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                setWebLang(args);
                int curHeight = t(e.PageSettings, e.Graphics, args, false);
                // Page capacity in document units is the printable height in hundredths, times 3,
                // floored. With a printable height of 340.5 that is 1021. A layout ending at 1500
                // then asks for a second page, drawn 1021 units higher.
                int curCount = (int)Math.Floor(e.PageSettings.PrintableArea.Height * 3);
                if (curHeight > curCount)
                {
                    e.HasMorePages = true;
                    // The offset grows by whole page capacities, so on page three the typesetter
                    // starts at minus twice the capacity.
                    pageLastHeight += curCount;
                }
                else
                {
                    e.HasMorePages = false;
                    // Reset after the last page, so the next wide job starts at page one.
                    pageLastHeight = 0;
                }
            };

            if (args.Property("copies") != null)
            {
                pd.PrinterSettings.Copies = Convert.ToInt16(args["copies"]);
            }
            if (args.Property("preview") != null && !(bool)args["preview"])
            {
                pd.Print();
                return true;
            }
            else
            {
                if (OnShowPrintPreview != null)
                {
                    IAsyncResult pAsyncHandler = OnShowPrintPreview.BeginInvoke(pd, null, null);
                    return OnShowPrintPreview.EndInvoke(pAsyncHandler);
                }
            }

            return false;
        }

        /// <summary>
        /// Lays out the narrow order receipt in a 600-unit column, with a fixed height for each
        /// row, and returns the total height. With is_prepare true it only sums. The sum is 564
        /// plus 86 per room and 42 per paid or refund line, so 2 rooms and 2 paid lines give 820.
        /// </summary>
        public int print_tordenex_order_x58(Graphics g, JObject args, bool is_prepare)
        {
            // 600 document units is 2 inches, the same as the 200-hundredths paper width set by
            // print_x58.
            int width = 600;
            int init_height = 0;
            int height = 0;

            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            // Default alignment, with trailing spaces included in measurement. It is used for text
            // drawn at a point rather than in a box.
            StringFormat matri_left = new StringFormat();
            matri_left.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            StringFormat far_right = new StringFormat();
            far_right.Alignment = StringAlignment.Far;
            far_right.LineAlignment = StringAlignment.Center;

            StringFormat near_left = new StringFormat();
            near_left.Alignment = StringAlignment.Near;
            near_left.LineAlignment = StringAlignment.Center;

            // Fonts are created on every call, in both passes.
            Font font1 = new Font("微软雅黑", 8, FontStyle.Bold);
            Font font2 = new Font("微软雅黑", 6.5f, FontStyle.Regular);
            // Thin dashed pen for the three separator lines.
            Pen pen = new Pen(Brushes.Black, 0.5f);
            pen.DashStyle = DashStyle.Custom;
            pen.DashPattern = new[] { 4.0F, 4.0F };


            // Each block sets height, draws into a box of that height when not preparing, and then
            // advances init_height. The advances run in both passes, so the measured and drawn
            // heights agree.
            height = 72;
            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, Brushes.Black, new Rectangle(0, init_height, width, height), center);
            init_height += height;


            // Guest, contact and certificate rows are 48 units each. Missing keys format as empty
            // text after the label.
            height = 48;
            string userStr = string.Format("{0}: {1}", Lang.GetString("print_tordenex_order_guest_name"), (string)args["guest_name"]);
            if (!is_prepare)
                g.DrawString(userStr, font2, Brushes.Black, new Rectangle(0, init_height, width, height), matri_left);
            init_height += height;

            height = 48;
            string guest_contact = string.Format("{0}: {1} {2}",
                Lang.GetString("print_tordenex_order_mobile"), (string)args["areacode"], (string)args["mobile"]);
            if (!is_prepare)
                g.DrawString(guest_contact, font2, Brushes.Black, new Rectangle(0, init_height, width, height), matri_left);
            init_height += height;

            height = 48;
            string certificate = string.Format("{0}: {1}", Lang.GetString("print_tordenex_order_certificate_no"), (string)args["certificate_no"]);
            if (!is_prepare)
                g.DrawString(certificate, font2, Brushes.Black, new Rectangle(0, init_height, width, height), matri_left);
            init_height += height;

            // Six units of space above and below the dashed line.
            init_height += 6;
            if (!is_prepare)
                g.DrawLine(pen, 0, init_height, width, init_height);
            init_height += 6;

            // Header row of the four room columns, at x 0, 130, 300 and 430 with widths 130, 170,
            // 130 and 140, ending 30 units short of the column width.
            height = 54;
            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_room_name"), font2, Brushes.Black, new RectangleF(0, init_height, 130, height), near_left);
                g.DrawString(Lang.GetString("print_tordenex_order_room_date"), font2, Brushes.Black, new RectangleF(130, init_height, 170, height), center);
                g.DrawString(Lang.GetString("print_tordenex_order_room_night"), font2, Brushes.Black, new RectangleF(300, init_height, 130, height), center);
                g.DrawString(Lang.GetString("print_tordenex_order_room_price"), font2, Brushes.Black, new RectangleF(430, init_height, 140, height), center);
            }
            init_height += height;

            // args rooms must be iterable; a missing key throws.
            foreach (JToken room in args["rooms"])
            {
                // Each room takes 80 units plus a 6-unit gap, so 86 per room.
                height = 80;

                if (!is_prepare)
                {
                    g.DrawString("[" + (string)room["name"] + "]", font2, Brushes.Black, new RectangleF(0, init_height, 130, height), near_left);
                    // Substring(5) drops the first five characters of each date and throws if a
                    // date is shorter. The two dates are stacked with a line break in one cell.
                    g.DrawString(((string)room["start_date"]).Substring(5) + "\r\n" + ((string)room["end_date"]).Substring(5), font2, Brushes.Black, new RectangleF(130, init_height, 170, height), center);
                    g.DrawString(((string)room["days"]).ToString() + Lang.GetString("print_tordenex_order_night_unit"), font2, Brushes.Black, new RectangleF(300, init_height, 130, height), center);
                    g.DrawString(((string)room["price"]).ToString(), font2, Brushes.Black, new RectangleF(430, init_height, 140, height), center);
                }
                init_height += (height + 6);
            }

            // The second separator is drawn without the 6-unit gap above it, then 18 units are
            // left below it.
            if (!is_prepare)
                g.DrawLine(pen, 0, init_height, width, init_height);
            init_height += 18;

            // Label drawn at a point; amount right-aligned in a box 40 units narrower than the
            // column.
            height = 42;
            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_order_price"), font2, Brushes.Black, 0, init_height, matri_left);
                g.DrawString(((string)args["order_price"]).ToString(), font2, Brushes.Black, new Rectangle(0, init_height, width - 40, height), far_right);
            }
            init_height += height;

            height = 42;
            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_discount_price"), font2, Brushes.Black, 0, init_height, matri_left);
                g.DrawString(((string)args["discount_price"]).ToString(), font2, Brushes.Black, new Rectangle(0, init_height, width - 40, height), far_right);
            }
            init_height += height;


            // Heading row for the payment lines that follow.
            height = 42;
            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_paid"), font2, Brushes.Black, 0, init_height, matri_left);
            }
            init_height += height;

            // Paid and refund items share one layout. Each adds 42 units whether it is drawn or
            // only measured.
            foreach (JToken item in args["paid"])
            {
                height = 42;
                if (!is_prepare)
                {
                    // The type value picks a Lang key by being appended to
                    // print_tordenex_order_pay_item_, so each type needs its own entry.
                    string type_name = Lang.GetString("print_tordenex_order_pay_item_" + item["type"].ToString());

                    // Shown as the localized type, then the method name in parentheses.
                    string key = string.Format("{0}({1})", type_name, (string)item["name"]);
                    g.DrawString(key, font2, Brushes.Black, 0, init_height, matri_left);
                    g.DrawString(((string)item["pay"]).ToString(), font2, Brushes.Black, new Rectangle(0, init_height, width - 40, height), far_right);
                }
                init_height += height;
            }
            // Refund entries use the same rows as paid entries. They are distinguished only by the
            // Lang key for their type.
            foreach (JToken item in args["refund"])
            {
                height = 42;
                if (!is_prepare)
                {
                    string type_name = Lang.GetString("print_tordenex_order_pay_item_" + item["type"].ToString());

                    string key = string.Format("{0}({1})", type_name, (string)item["name"]);
                    g.DrawString(key, font2, Brushes.Black, 0, init_height, matri_left);
                    g.DrawString(((string)item["pay"]).ToString(), font2, Brushes.Black, new Rectangle(0, init_height, width - 40, height), far_right);
                }
                init_height += height;

            }
            // Third separator, with 6 units above and 12 below.
            init_height += 6;
            if (!is_prepare)
                g.DrawLine(pen, 0, init_height, width, init_height);
            init_height += 12;

            // Remark, tips1 and tips2 are drawn at a point without wrapping, so long text runs
            // past the column edge instead of adding height.
            string remark = string.Format("{0}: {1}", Lang.GetString("print_tordenex_order_remark"), (string)args["remark"]);
            if (!is_prepare)
                g.DrawString(remark, font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 42;

            if (!is_prepare)
                g.DrawString((string)args["tips1"], font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 42;

            if (!is_prepare)
                g.DrawString((string)args["tips2"], font2, Brushes.Black, 0, init_height, matri_left);
            // The last 36 units are bottom space under tips2.
            init_height += 36;

            Common.Debug(init_height.ToString());

            // Total height in document units. print_x58 divides it by 3 for the paper height.
            return init_height;
        }

        /// <summary>
        /// Lays out the order receipt for print_x80 from the page's printable area. Text is
        /// measured with MeasureString so rows follow the real font size. Returns the end position
        /// in document units.
        /// </summary>
        public int print_tordenex_order_x80(PageSettings pageSetting, Graphics g, JObject args, bool is_prepare)
        {
            Console.WriteLine("print_tordenex_order_x80 called");

            // Paper and printable area are both in hundredths of an inch. They are scaled by 3
            // wherever they meet document-unit drawing.
            PaperSize psize = pageSetting.PaperSize;
            RectangleF marginBounds = pageSetting.PrintableArea;
            // When the paper and printable widths differ by less than 5 hundredths, the printable
            // width is taken as 283 instead.
            if (psize.Width - marginBounds.Width < 5)
                marginBounds.Width = 283;

            marginBounds.Width -= 1;
            marginBounds.Height -= 1;

            // Half the unprintable margin on each axis, in hundredths. For 315-wide paper with a
            // printable width of 283, which is 282 after trimming, xAdd is 16.5.
            float xAdd = (psize.Width - marginBounds.Width) / 2;
            float yAdd = (psize.Height - marginBounds.Height) / 2;

            // A printable area larger than the paper gives a negative half-margin, which is
            // clamped to zero.
            if (xAdd < 0) xAdd = 0;
            if (yAdd < 0) yAdd = 0;

            // In preview the drawing is moved by the margin, times 3 for document units, so it
            // lines up with the printed output, whose origin is the printable area.
            if (printActionNow == PrintAction.PrintToPreview)
                g.TranslateTransform(xAdd * 3, yAdd * 3);

            int left_margin = 70;
            int top_margin = 30;

            // Left edge inside the printable area. The 70-unit margin minus the hardware margin,
            // with the cast applied before multiplying. With xAdd 16.5 that is 70 minus 48, giving
            // 22, and it never goes below 0.
            int startX = left_margin - (int)xAdd * 3;
            if (startX < 0)
                startX = 0;

            // The top start can go negative when the hardware top margin is more than 10
            // hundredths, which is 30 units.
            int startY = top_margin - (int)yAdd * 3;

            // Usable width in document units. A width of 282 becomes 846, giving a text column
            // from 22 to 824.
            int widthMax = (int)marginBounds.Width * 3;

            int s_left = startX;
            // Right edge mirrors the left inset, so the column stays centred on the printable
            // width.
            int s_right = widthMax - startX;
            int s_width = s_right - s_left;

            // Set here because the page Graphics from PrintPage starts in display units.
            g.PageUnit = GraphicsUnit.Document;

            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            StringFormat near_left = new StringFormat();
            near_left.Alignment = StringAlignment.Near;
            near_left.LineAlignment = StringAlignment.Near;

            StringFormat far_right = new StringFormat();
            far_right.Alignment = StringAlignment.Far;
            far_right.LineAlignment = StringAlignment.Near;

            StringFormat matri_left = new StringFormat();
            matri_left.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            // Three identical 9-point fonts and a 7-point font for the print time.
            Font font1 = new Font("微软雅黑", 9, FontStyle.Regular);
            Font font2 = new Font("微软雅黑", 9, FontStyle.Regular);
            Font font3 = new Font("微软雅黑", 9, FontStyle.Regular);
            Font font4 = new Font("微软雅黑", 7, FontStyle.Regular);

            Pen pen = new Pen(Brushes.Black, 3);

            // Three greys for title, body and light text; the lightest is not drawn with here.
            Brush txt_color1 = new SolidBrush(Color.FromArgb(30, 38, 41));
            Brush txt_color2 = new SolidBrush(Color.FromArgb(102, 102, 102));
            Brush txt_color3 = new SolidBrush(Color.FromArgb(155, 155, 155));

            // Preview only: a dotted light-grey outline of the printable area.
            if (printActionNow == PrintAction.PrintToPreview)
            {
                Pen marginPen = new Pen(Color.LightGray);
                marginPen.DashStyle = DashStyle.Dot;
                g.DrawRectangle(marginPen, 0, 0, marginBounds.Width * 3, marginBounds.Height * 3);
            }

            // Title box 70 units high, spanning the full width and centred.
            int height = 70;

            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, txt_color1, new Rectangle(0, startY, widthMax, height), center);
            startY += height + 52;

            // The section header advances startY by its measured height only inside this draw
            // branch.
            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_userinfo"), font2, txt_color1, s_left, startY, near_left);

                SizeF sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_userinfo"), font2);
                startY += (int)sf.Height;

                g.DrawLine(pen, s_left, startY, s_right, startY);
            }

            // The fixed advances below run in both passes, whether or not the guest block is
            // drawn.
            startY += 10;

            if (!is_prepare)
            {
                // Label and value share a row. The value starts where the measured label ends,
                // then X is wound back for the next row.
                PointF pointF = new PointF(s_left, startY);
                g.DrawString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, txt_color2, pointF, near_left);
                SizeF sf2 = g.MeasureString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, pointF, near_left);
                pointF.X += sf2.Width;
                g.DrawString((string)args["guest_name"], font3, txt_color2, pointF, near_left);
                // Each row advances by the label's measured height, not the value's, so a taller
                // value can overlap the next row.
                startY += (int)sf2.Height;

                pointF.X -= sf2.Width;
                pointF.Y = startY;
                g.DrawString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, txt_color2, pointF, near_left);
                sf2 = g.MeasureString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, pointF, near_left);
                pointF.X += sf2.Width;
                g.DrawString((string)args["areacode"] + " " + (string)args["mobile"], font3, txt_color2, pointF, near_left);
                startY += (int)sf2.Height;

                pointF.X -= sf2.Width;
                pointF.Y = startY;
                g.DrawString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, txt_color2, pointF, near_left);
                sf2 = g.MeasureString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, pointF, near_left);
                pointF.X += sf2.Width;
                g.DrawString((string)args["certificate_no"], font3, txt_color2, pointF, near_left);
                startY += (int)sf2.Height;

                pointF.X -= sf2.Width;
                pointF.Y = startY;
            }

            // Fixed 46 units of space before the order section.
            startY += 46;

            SizeF sf1;
            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_orderinfo"), font2, txt_color1, s_left, startY, near_left);

                sf1 = g.MeasureString(Lang.GetString("print_tordenex_order_a4_orderinfo"), font2);
                startY += (int)sf1.Height;
                g.DrawLine(pen, s_left, startY, s_right, startY);
            }
            // Ten units under the section rule.
            startY += 10;

            // Each room prints four label-and-value rows followed by a dotted rule. With
            // is_prepare true a room adds no height.
            foreach (JToken room in args["rooms"])
            {
                if (!is_prepare)
                {
                    // Dashed pen, 2 units wide, with a 2-on, 4-off pattern for the rule between
                    // rooms.
                    Pen myPen = new Pen(Brushes.Black, 2);
                    myPen.DashPattern = new float[] { 2.0F, 4.0F };

                    // Each title is the localized label plus the localized colon, measured to
                    // place the value right after it.
                    string strTitle0 = Lang.GetString("print_tordenex_order_a4_roomname") + Lang.GetString("colon");
                    SizeF sf2 = g.MeasureString(strTitle0, font3);
                    g.DrawString(strTitle0, font3, txt_color2, s_left, startY, near_left);

                    g.DrawString((string)room["name"], font3, txt_color2, s_left + sf2.Width, startY, near_left);
                    startY += (int)sf2.Height;

                    string strTitle = Lang.GetString("print_tordenex_order_a4_date") + Lang.GetString("colon");
                    sf2 = g.MeasureString(strTitle, font3);
                    g.DrawString(strTitle, font3, txt_color2, s_left, startY, near_left);

                    g.DrawString((string)room["start_date"] + " - " + (string)room["end_date"], font3, txt_color2, s_left + sf2.Width, startY, near_left);
                    startY += (int)sf2.Height;

                    string strTitle2 = Lang.GetString("print_tordenex_order_a4_time") + Lang.GetString("colon");
                    sf2 = g.MeasureString(strTitle2, font3);
                    g.DrawString(strTitle2, font3, txt_color2, s_left, startY, near_left);

                    g.DrawString((string)room["days"] + Lang.GetString("print_tordenex_order_night_unit"), font3, txt_color2, s_left + sf2.Width, startY, near_left);
                    startY += (int)sf2.Height;

                    string strTitle3 = Lang.GetString("print_tordenex_order_a4_roomprice") + Lang.GetString("colon");
                    sf2 = g.MeasureString(strTitle3, font3);
                    g.DrawString(strTitle3, font3, txt_color2, s_left, startY, near_left);

                    g.DrawString("¥ " + (string)room["price"], font3, txt_color2, s_left + sf2.Width, startY, near_left);
                    startY += (int)sf2.Height;

                    // Three units above and below each dotted rule.
                    startY += 3;
                    g.DrawLine(myPen, s_left, startY, s_right, startY);
                    startY += 3;
                }
            }

            // Twenty units before the totals.
            startY += 20;

            if (!is_prepare)
            {
                // Other price is other_receive plus other_uncollecte, shown with two decimals. A
                // missing key counts as 0.
                double otherPrice = Convert.ToDouble(args["other_receive"]) + Convert.ToDouble(args["other_uncollecte"]);

                String strText = Lang.GetString("print_tordenex_order_a4_orderprice");
                SizeF sf2 = g.MeasureString(strText, font3);
                g.DrawString(strText, font3, txt_color2, s_left, startY, near_left);

                strText = "¥ " + (string)args["order_price"];
                // Amount right-aligned across the full column width, on the same row as its label.
                Rectangle rect2 = new Rectangle(s_left, startY, s_width, (int)sf2.Height);
                g.DrawString(strText, font3, txt_color2, rect2, far_right);
                startY += (int)sf2.Height;

                strText = Lang.GetString("print_tordenex_order_a4_otherprice");
                sf2 = g.MeasureString(strText, font3);
                g.DrawString(strText, font3, txt_color2, s_left, startY, near_left);

                // Formatted with f2 under the current culture, so 12.5 shows as 12.50.
                strText = "¥ " + otherPrice.ToString("f2");
                rect2 = new Rectangle(s_left, startY, s_width, (int)sf2.Height);
                g.DrawString(strText, font3, txt_color2, rect2, far_right);
                startY += (int)sf2.Height;

                strText = Lang.GetString("print_tordenex_order_a4_vipprice");
                sf2 = g.MeasureString(strText, font3);
                g.DrawString(strText, font3, txt_color2, s_left, startY, near_left);

                strText = "¥ " + (string)args["discount_price"];
                rect2 = new Rectangle(s_left, startY, s_width, (int)sf2.Height);
                g.DrawString(strText, font3, txt_color2, rect2, far_right);
                startY += (int)sf2.Height;
            }

            // Thirty units before the received section.
            startY += 30;

            // The section appears only when paid has at least one item. The cast throws if paid is
            // not an array.
            if (((JArray)args["paid"]).Count > 0)
            {
                if (!is_prepare)
                {
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_receiveinfo"), font2, txt_color1, s_left, startY, near_left);

                    SizeF sf3 = g.MeasureString(Lang.GetString("print_tordenex_order_a4_receiveinfo"), font2);
                    startY += (int)sf3.Height;
                    g.DrawLine(pen, s_left, startY, s_right, startY);
                }

                // Twelve units under the section rule.
                startY += 12;
                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                foreach (JToken item in args["paid"])
                {
                    string name = (string)item["name"];
                    // Strips a trailing 支付, or any whitespace followed by Pay, from the method
                    // name.
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    // Type 0 lines are money received and type 1 lines are deposits. Other type
                    // values in paid are skipped and add no height.
                    if ((string)item["type"] == "0")
                    {
                        name = Lang.GetString("print_tordenex_order_a4_received_money") + "（" + name + "）";
                        // Colons of either width are removed after the localized prefix is added,
                        // so a prefix ending in a colon does not leave one.
                        name = Regex.Replace(name, ":|：", "");
                        sf1 = g.MeasureString(name, font3);
                        g.DrawString(name, font3, txt_color2, s_left, startY, near_left);

                        string strText = "¥ " + ((string)item["pay"]).ToString();
                        Rectangle rect = new Rectangle(s_left, startY, s_width, (int)sf1.Height);
                        g.DrawString(strText, font3, txt_color2, rect, far_right);
                        startY += (int)sf1.Height;

                        // decimal.Parse uses the current culture and throws on text that is not a
                        // number, which fails the print.
                        pay += decimal.Parse(((string)item["pay"]).ToString());
                    }
                    if ((string)item["type"] == "1")
                    {
                        name = Lang.GetString("print_tordenex_order_a4_received_deposit") + "（" + name + "）";
                        name = Regex.Replace(name, ":|：", "");
                        sf1 = g.MeasureString(name, font3);
                        g.DrawString(name, font3, txt_color2, s_left, startY, near_left);

                        string strText = "¥ " + ((string)item["pay"]).ToString();
                        Rectangle rect = new Rectangle(s_left, startY, s_width, (int)sf1.Height);
                        g.DrawString(strText, font3, txt_color2, rect, far_right);
                        startY += (int)sf1.Height;

                        collect += decimal.Parse(((string)item["pay"]).ToString());
                    }
                }

                // other_paid is read only inside this block, so it is printed only when paid is
                // non-empty.
                foreach (JToken item in args["other_paid"])
                {
                    string name = (string)item["name"];
                    string value = (string)item["pay"] + " (" + (string)item["item"] + ")";
                    name = Regex.Replace(name, "支付$|\\sPay", "");
                    // Label: the localized other-price text, then the item and the method name,
                    // each in full-width parentheses.
                    name = Lang.GetString("print_tordenex_order_a4_otherprice") + "（" + (string)item["item"] + "）（" + name + "）";
                    name = Regex.Replace(name, ":|：", "");
                    sf1 = g.MeasureString(name, font3);
                    g.DrawString(name, font3, txt_color2, s_left, startY, near_left);

                    string strText = "¥ " + ((string)item["pay"]).ToString();
                    Rectangle rect = new Rectangle(s_left, startY, s_width, (int)sf1.Height);
                    g.DrawString(strText, font3, txt_color2, rect, far_right);
                    startY += (int)sf1.Height;

                    pay += decimal.Parse(((string)item["pay"]).ToString());
                }

                // Thirty units after the received section.
                startY += 30;
            }

            // The refund section follows the same rules with types 2 (money) and 3 (deposit).
            if (((JArray)args["refund"]).Count > 0)
            {
                if (!is_prepare)
                {
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_refundinfo"), font2, txt_color1, s_left, startY, near_left);

                    SizeF sf3 = g.MeasureString(Lang.GetString("print_tordenex_order_a4_receiveinfo"), font2);
                    startY += (int)sf3.Height;
                    g.DrawLine(pen, s_left, startY, s_right, startY);
                }

                startY += 12;
                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                foreach (JToken item in args["refund"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if ((string)item["type"] == "2")
                    {
                        name = Lang.GetString("print_tordenex_order_a4_refund_money") + "（" + name + "）";
                        name = Regex.Replace(name, ":|：", "");
                        sf1 = g.MeasureString(name, font3);
                        g.DrawString(name, font3, txt_color2, s_left, startY, near_left);

                        string strText = "¥ " + ((string)item["pay"]).ToString();
                        Rectangle rect = new Rectangle(s_left, startY, s_width, (int)sf1.Height);
                        g.DrawString(strText, font3, txt_color2, rect, far_right);
                        startY += (int)sf1.Height;

                        pay += decimal.Parse(((string)item["pay"]).ToString());
                    }
                    if ((string)item["type"] == "3")
                    {
                        name = Lang.GetString("print_tordenex_order_a4_refund_deposit") + "（" + name + "）";
                        name = Regex.Replace(name, ":|：", "");
                        sf1 = g.MeasureString(name, font3);
                        g.DrawString(name, font3, txt_color2, s_left, startY, near_left);

                        string strText = "¥ " + ((string)item["pay"]).ToString();
                        Rectangle rect = new Rectangle(s_left, startY, s_width, (int)sf1.Height);
                        g.DrawString(strText, font3, txt_color2, rect, far_right);
                        startY += (int)sf1.Height;

                        collect += decimal.Parse(((string)item["pay"]).ToString());
                    }
                }

                // Thirty units after the refund section.
                startY += 30;
            }

            if (!is_prepare)
            {
                // Tips wrap to the column width, and their wrapped heights move the cursor.
                if (!String.IsNullOrEmpty(((string)args["tips1"])))
                {
                    String strText = (string)args["tips1"];
                    SizeF sf2 = g.MeasureString(strText, font3, s_width);
                    Rectangle rect2 = new Rectangle(s_left, startY, s_width, (int)sf2.Height);
                    g.DrawString(strText, font3, txt_color2, rect2, near_left);
                    startY += (int)sf2.Height;
                }

                if (!String.IsNullOrEmpty(((string)args["tips2"])))
                {
                    String strText = (string)args["tips2"];
                    SizeF sf2 = g.MeasureString(strText, font3, s_width);
                    Rectangle rect2 = new Rectangle(s_left, startY, s_width, (int)sf2.Height);
                    g.DrawString(strText, font3, txt_color2, rect2, near_left);
                    startY += (int)sf2.Height;
                }

                // Twenty units of space follow if either tip was printed.
                if (!String.IsNullOrEmpty(((string)args["tips1"])) || !String.IsNullOrEmpty(((string)args["tips2"])))
                {
                    startY += 20;
                }

                // Remark label, then the remark text wrapped in the width left after the label.
                Point remarkStartPoint = new Point(s_left, startY);
                String strText2 = Lang.GetString("print_tordenex_order_a4_remark");
                SizeF sf3 = g.MeasureString(strText2, font3);

                g.DrawString(strText2, font3, txt_color1, remarkStartPoint, near_left);
                remarkStartPoint.X += (int)sf3.Width;

                strText2 = (string)args["remark"];
                // The remark wraps in what is left of the column after the label.
                int remarkWidth = s_width - (int)sf3.Width;
                SizeF sf4 = g.MeasureString(strText2, font3, remarkWidth);
                Size size2 = new Size(remarkWidth, (int)sf4.Height);
                Rectangle rect3 = new Rectangle(remarkStartPoint, size2);
                g.DrawString(strText2, font3, txt_color2, rect3, near_left);

                // The cursor moves by the taller of the two, with 20 extra units when the wrapped
                // remark is taller than the label.
                if (sf4.Height > sf3.Height)
                {
                    startY += (int)sf4.Height + 20;
                }
                else
                {
                    startY += (int)sf3.Height;
                }

                // Ten units before the signature line.
                startY += 10;

                strText2 = Lang.GetString("print_tordenex_order_a4_signature");
                sf3 = g.MeasureString(strText2, font3);
                g.DrawString(strText2, font3, txt_color1, s_left, startY, near_left);
                startY += (int)sf3.Height;

                startY += 20;
                // Print time is the local clock at draw time, shown in the 7-point font.
                strText2 = Lang.GetString("print_tordenex_order_a4_print_time") + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                sf3 = g.MeasureString(strText2, font4);
                g.DrawString(strText2, font4, txt_color2, s_left, startY, near_left);
                startY += (int)sf3.Height;

                startY += 20;

            }
            // Logs the end position before returning it.
            Common.Debug(startY.ToString());
            return startY;
        }


        /// <summary>
        /// Lays out the full-page order in a 2480-unit width, with fixed row heights and a
        /// four-column room table. Some x positions are read from Lang strings and parsed with
        /// int.Parse, which throws if the active language's string is not a number.
        /// </summary>
        public int print_tordenex_order_a4(Graphics g, JObject args, bool is_prepare)
        {
            // 2480 units is about 8.27 inches, the page width print_a4 sets.
            int width = 2480;
            // On page one the layout starts 180 units down. On page two it starts at 180 minus
            // 3507, which is -3327, so the part already printed lies above the page.
            int init_height = 180 - pageLastHeight;
            int height = 0;

            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            StringFormat near_left = new StringFormat();
            near_left.Alignment = StringAlignment.Near;
            near_left.LineAlignment = StringAlignment.Near;

            StringFormat far_right = new StringFormat();
            far_right.Alignment = StringAlignment.Far;
            far_right.LineAlignment = StringAlignment.Near;

            Font font1 = new Font("微软雅黑", 15, FontStyle.Regular);
            Font font2 = new Font("微软雅黑", 12, FontStyle.Regular);
            Font font3 = new Font("微软雅黑", 10.5f, FontStyle.Regular);

            // Light pen, 3 units wide, used for the rules and the table borders.
            Pen pen = new Pen(Color.FromArgb(196, 211, 212), 3);

            Brush txt_color1 = new SolidBrush(Color.FromArgb(30, 38, 41));
            Brush txt_color2 = new SolidBrush(Color.FromArgb(79, 100, 106));

            height = 96;
            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, txt_color1, new Rectangle(0, init_height, width, height), center);
            // Title takes 96 units, then 112 units of space.
            init_height += height + 112;

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_userinfo"), font2, txt_color1, 200, init_height, near_left);
            // Section header takes 108 units.
            init_height += 108;

            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, txt_color2, 200, init_height, near_left);
                // Label x positions come from Lang, while the mobile and certificate values sit at
                // fixed x 1030 and 1830.
                g.DrawString((string)args["guest_name"], font3, txt_color1, int.Parse(Lang.GetString("print_tordenex_order_a4_localtion_guestname")), init_height, near_left);
                g.DrawString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, txt_color2, int.Parse(Lang.GetString("print_tordenex_order_a4_localtion_mobile")), init_height, near_left);
                g.DrawString((string)args["areacode"] + " " + (string)args["mobile"], font3, txt_color1, 1030, init_height, near_left);
                g.DrawString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, txt_color2, int.Parse(Lang.GetString("print_tordenex_order_a4_localtion_certificate_no")), init_height, near_left);
                g.DrawString((string)args["certificate_no"], font3, txt_color1, 1830, init_height, near_left);
            }
            // The guest row takes 135 units, then a rule with 86 units below it.
            init_height += 135;

            if (!is_prepare)
                g.DrawLine(pen, 200, init_height, width - 200, init_height);
            init_height += 86;

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_orderinfo"), font2, txt_color1, 200, init_height, near_left);
            init_height += 108;

            // Table cells are 112 units high. Columns start at 200, 700, 1680 and 1980 with widths
            // 500, 980, 300 and 300, ending at 2280, which is 200 units from the right edge.
            height = 112;
            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_roomname"), font3, txt_color2, new Rectangle(200, init_height, 500, height), center);
                g.DrawRectangle(pen, new Rectangle(200, init_height, 500, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_date"), font3, txt_color2, new Rectangle(700, init_height, 980, height), center);
                g.DrawRectangle(pen, new Rectangle(700, init_height, 980, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_time"), font3, txt_color2, new Rectangle(1680, init_height, 300, height), center);
                g.DrawRectangle(pen, new Rectangle(1680, init_height, 300, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_roomprice"), font3, txt_color2, new Rectangle(1980, init_height, 300, height), center);
                g.DrawRectangle(pen, new Rectangle(1980, init_height, 300, height));
            }
            init_height += height;

            // Each room adds one 112-unit row in both passes.
            foreach (JToken room in args["rooms"])
            {
                if (!is_prepare)
                {
                    g.DrawString((string)room["name"], font3, txt_color1, new Rectangle(200, init_height, 500, height), center);
                    g.DrawRectangle(pen, new Rectangle(200, init_height, 500, height));

                    g.DrawString(((string)room["start_date"]).ToString() + " - " + ((string)room["end_date"]).ToString(), font3, txt_color1, new Rectangle(700, init_height, 980, height), center);
                    g.DrawRectangle(pen, new Rectangle(700, init_height, 980, height));

                    g.DrawString(((string)room["days"]).ToString() + Lang.GetString("print_tordenex_order_night_unit"), font3, txt_color1, new Rectangle(1680, init_height, 300, height), center);
                    g.DrawRectangle(pen, new Rectangle(1680, init_height, 300, height));

                    g.DrawString(((string)room["price"]).ToString(), font3, txt_color1, new Rectangle(1980, init_height, 300, height), center);
                    g.DrawRectangle(pen, new Rectangle(1980, init_height, 300, height));
                }
                init_height += height;
            }

            // Fifty units between the table and the price row.
            init_height += 50;

            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_orderprice"), font3, txt_color2, 200, init_height, near_left);
                // Order and member prices share a row, with their value positions read from Lang.
                g.DrawString((string)args["order_price"], font3, txt_color1, int.Parse(Lang.GetString("print_tordenex_order_a4_localtion_orderprice")), init_height, near_left);

                g.DrawString(Lang.GetString("print_tordenex_order_a4_vipprice"), font3, txt_color2, 800, init_height, near_left);
                g.DrawString((string)args["discount_price"], font3, txt_color1, int.Parse(Lang.GetString("print_tordenex_order_a4_localtion_vipprice")), init_height, near_left);
            }
            // The price row takes 125 units, then a rule with 86 below.
            init_height += 125;

            if (!is_prepare)
                g.DrawLine(pen, 200, init_height, width - 200, init_height);
            init_height += 86;

            // Received section. Type 0 lines go in a left column and type 1 lines in a right
            // column, each with its own running height. The section grows by the taller column
            // plus 50. Three type 0 lines and one type 1 line give 258 and 86, so 308.
            if (((JArray)args["paid"]).Count > 0)
            {
                if (!is_prepare)
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_receiveinfo"), font2, txt_color1, 200, init_height, near_left);
                init_height += 108;
                // Item rows are 86 units high.
                height = 86;

                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                int pay_height = 0;
                int collect_height = 0;
                foreach (JToken item in args["paid"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    // Items of other types are skipped and take no space.
                    if ((string)item["type"] == "0")
                    {
                        if (!is_prepare)
                        {
                            // Label right-aligned so it ends at 900; amount left-aligned from 900.
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(200, init_height + pay_height, 700, height), far_right);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(900, init_height + pay_height, 1000, height), near_left);
                        }
                        pay += decimal.Parse(((string)item["pay"]).ToString());
                        pay_height += height;
                    }
                    // Deposits use the right column, with labels ending at 1940.
                    if ((string)item["type"] == "1")
                    {
                        if (!is_prepare)
                        {
                            // The right column mirrors the left, with labels in 1240 to 1940 and
                            // amounts from 1940.
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(1240, init_height + collect_height, 700, height), far_right);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(1940, init_height + collect_height, 1000, height), near_left);
                        }
                        collect += decimal.Parse(((string)item["pay"]).ToString());
                        collect_height += height;
                    }
                }

                if (!is_prepare)
                {
                    // The Lang string is used as a format with the total as argument {0}.
                    g.DrawString(String.Format(Lang.GetString("print_tordenex_order_a4_received_money"), pay), font3, txt_color2, 200, init_height, near_left);
                    // The total is drawn again at x 430 with group separators and two decimals.
                    g.DrawString(String.Format("{0:N2}", pay), font3, txt_color1, 430, init_height, near_left);

                    g.DrawString(String.Format(Lang.GetString("print_tordenex_order_a4_received_deposit"), collect), font3, txt_color2, 1240, init_height, near_left);
                    g.DrawString(String.Format("{0:N2}", collect), font3, txt_color1, 1470, init_height, near_left);
                }

                // Both columns start on the header row, so the section's height is set only by the
                // longer column.
                init_height += (pay_height > collect_height) ? pay_height + 50 : collect_height + 50;

                if (!is_prepare)
                    g.DrawLine(pen, 200, init_height, width - 200, init_height);
                init_height += 86;
            }

            // The refund section mirrors the received one, using types 2 and 3 and the refund Lang
            // keys.
            if (((JArray)args["refund"]).Count > 0)
            {
                if (!is_prepare)
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_refundinfo"), font2, txt_color1, 200, init_height, near_left);
                init_height += 108;
                height = 86;

                decimal refundPay;
                decimal refundCollect;
                refundPay = 0;
                refundCollect = 0;
                int refundPayHeight = 0;
                int refundCollectHeight = 0;
                foreach (JToken item in args["refund"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if ((string)item["type"] == "2")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(200, init_height + refundPayHeight, 700, height), far_right);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(900, init_height + refundPayHeight, 1000, height), near_left);
                        }
                        refundPay += decimal.Parse(((string)item["pay"]).ToString());
                        refundPayHeight += height;
                    }
                    if ((string)item["type"] == "3")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(1240, init_height + refundCollectHeight, 700, height), far_right);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(1940, init_height + refundCollectHeight, 1000, height), near_left);
                        }
                        refundCollect += decimal.Parse(((string)item["pay"]).ToString());
                        refundCollectHeight += height;
                    }
                }

                if (!is_prepare)
                {
                    g.DrawString(String.Format(Lang.GetString("print_tordenex_order_a4_refund_money"), refundPay), font3, txt_color2, 200, init_height, near_left);
                    g.DrawString(String.Format("{0:N2}", refundPay), font3, txt_color1, 430, init_height, near_left);

                    g.DrawString(String.Format(Lang.GetString("print_tordenex_order_a4_refund_deposit"), refundCollect), font3, txt_color2, 1240, init_height, near_left);
                    g.DrawString(String.Format("{0:N2}", refundCollect), font3, txt_color1, 1470, init_height, near_left);
                }


                // Same rule: the taller refund column plus 50, then a rule and 86 units.
                init_height += (refundPayHeight > refundCollectHeight) ? refundPayHeight + 50 : refundCollectHeight + 50;

                if (!is_prepare)
                    g.DrawLine(pen, 200, init_height, width - 200, init_height);
                init_height += 86;
            }

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_remark"), font2, txt_color1, 200, init_height, near_left);

            // The remark starts at an x read from Lang. It wraps in the width between there and
            // 200 units from the right.
            int remarkStart = int.Parse(Lang.GetString("print_tordenex_order_a4_localtion_remark"));
            SizeF mSize = new SizeF(width - remarkStart - 200, width);
            // Measured even when preparing, so the measured and drawn heights agree for a remark
            // that wraps.
            SizeF mSizeF = g.MeasureString((string)args["remark"], font3, mSize, near_left);
            if (!is_prepare)
                g.DrawString((string)args["remark"], font3, txt_color1, new RectangleF(remarkStart, init_height, mSizeF.Width, mSizeF.Height), near_left);

            // The measured height is rounded to the nearest unit before being added.
            init_height += Convert.ToInt32(mSizeF.Height);
            init_height += 86;

            if (!is_prepare)
                g.DrawString((string)args["tips1"], font3, txt_color1, 200, init_height, near_left);
            init_height += 108;

            if (!is_prepare)
                g.DrawString((string)args["tips2"], font3, txt_color1, 200, init_height, near_left);
            // Tips1 and tips2 take 108 units each without wrapping, and 300 units are kept above
            // the signature.
            init_height += 300;

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_signature"), font3, txt_color1, 1400, init_height, near_left);

            // Print time is placed at a fixed 3150 units on the page and is drawn only if the
            // content has not reached that point.
            if (!is_prepare && init_height < 3150)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_print_time") + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                    font3, txt_color2, new Rectangle(0, 3150, width, 400), center);

            Common.Debug(init_height.ToString());

            return init_height;
        }

        /// <summary>
        /// Lays out the shortest wide order form. Margins come from the printable area as in the
        /// x80 layout, with a 200-unit side margin, and the room table's columns take 25, 45, 15
        /// and 15 percent of the text width.
        /// </summary>
        public int print_tordenex_order_241x93(PageSettings pageSetting, Graphics g, JObject args, bool is_prepare)
        {
            PaperSize psize = pageSetting.PaperSize;
            RectangleF marginBounds = pageSetting.PrintableArea;
            marginBounds.Width -= 1;
            marginBounds.Height -= 1;
            // Half the unprintable margin on each axis, in hundredths, as in the x80 layout but
            // without the width override.
            float xAdd = (psize.Width - marginBounds.Width) / 2;
            float yAdd = (psize.Height - marginBounds.Height) / 2;

            // Preview only: moves the drawing by the hardware margin so it matches printed output.
            if (printActionNow == PrintAction.PrintToPreview)
                g.TranslateTransform(xAdd * 3, yAdd * 3);

            // A 200-unit side margin and a 20-unit top margin, both reduced by the hardware
            // margin.
            int left_margin = 200;
            int top_margin = 20;

            int startX = left_margin - (int)xAdd * 3;
            if (startX < 0)
                startX = 0;

            // startY begins at minus pageLastHeight, so later pages draw the overflow.
            int startY = -pageLastHeight;

            // The difference is added only when the hardware top margin is under 20 units.
            // Otherwise the content starts at the printable top.
            if (yAdd * 3 < top_margin)
                startY += top_margin - (int)yAdd * 3;

            // Usable width in document units, for example 924 hundredths giving 2772.
            int widthMax = (int)marginBounds.Width * 3;

            int s_left = startX;
            int s_right = widthMax - startX;
            int s_width = s_right - s_left;

            g.PageUnit = GraphicsUnit.Document;
            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            StringFormat near_left = new StringFormat();
            near_left.Alignment = StringAlignment.Near;
            near_left.LineAlignment = StringAlignment.Near;

            // far_left and far_right are built the same way. far_left is used for right-aligned
            // payment labels.
            StringFormat far_left = new StringFormat();
            far_left.Alignment = StringAlignment.Far;
            far_left.LineAlignment = StringAlignment.Near;

            StringFormat far_right = new StringFormat();
            far_right.Alignment = StringAlignment.Far;
            far_right.LineAlignment = StringAlignment.Near;

            // Fonts of 14, 11 and 10.5 points, one step smaller than the taller wide forms.
            Font font1 = new Font("微软雅黑", 14, FontStyle.Regular);
            Font font2 = new Font("微软雅黑", 11, FontStyle.Regular);
            Font font3 = new Font("微软雅黑", 10.5f, FontStyle.Regular);

            Pen pen = new Pen(Color.FromArgb(90, 90, 90), 3);

            Brush txt_color1 = new SolidBrush(Color.FromArgb(30, 38, 41));
            Brush txt_color2 = new SolidBrush(Color.FromArgb(79, 100, 106));
            Brush txt_color3 = new SolidBrush(Color.FromArgb(155, 155, 155));

            if (printActionNow == PrintAction.PrintToPreview)
            {
                Pen marginPen = new Pen(Color.LightGray);
                marginPen.DashStyle = DashStyle.Dot;
                g.DrawRectangle(marginPen, 0, 0, marginBounds.Width * 3, marginBounds.Height * 3);
            }

            // Title row 70 units high.
            int height = 70;
            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, txt_color1, new Rectangle(0, startY, widthMax, height), center);

            // Print time shares the title row, right-aligned in an 810-unit box at the right edge.
            g.DrawString(Lang.GetString("print_tordenex_order_a4_print_time") + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                font3, txt_color2, new Rectangle(s_right - 810, startY, 810, height), far_right);
            // Title row plus 32 units, then another 30 before the guest row.
            startY += height + 32;

            startY += 30;

            if (!is_prepare)
            {
                PointF pointF = new PointF(s_left, startY);
                g.DrawString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, txt_color2, pointF, near_left);
                SizeF sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["guest_name"], font3, txt_color1, pointF, near_left);

                // Fixed gaps of 400 and 700 units follow the name and mobile values. They are not
                // measured from the values.
                pointF.X += 400;
                g.DrawString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, txt_color2, pointF, near_left);
                sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["areacode"] + " " + (string)args["mobile"], font3, txt_color1, pointF, near_left);

                pointF.X += 700;
                g.DrawString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, txt_color2, pointF, near_left);
                sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["certificate_no"], font3, txt_color1, pointF, near_left);
            }
            // The guest row takes 70 units, then a rule with 26 below.
            startY += 70;

            if (!is_prepare)
                g.DrawLine(pen, s_left, startY, s_right, startY);
            startY += 26;

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_orderinfo"), font2, txt_color1, s_left, startY, near_left);
            // Eighty units for the order header.
            startY += 80;

            height = 75;
            // With a text width of 2444 the columns are 611, 1100, 367 and 367. These sum to 2445
            // because each is rounded separately.
            int witdh1 = Convert.ToInt32(s_width * 0.25);
            int witdh2 = Convert.ToInt32(s_width * 0.45);
            int witdh3 = Convert.ToInt32(s_width * 0.15);
            int witdh4 = Convert.ToInt32(s_width * 0.15);

            // Column x positions are running sums of the rounded widths.
            int x1 = s_left;
            int x2 = s_left + witdh1;
            int x3 = s_left + witdh1 + witdh2;
            int x4 = s_left + witdh1 + witdh2 + witdh3;
            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_roomname"), font3, txt_color2, new Rectangle(x1, startY, witdh1, height), center);
                g.DrawRectangle(pen, new Rectangle(x1, startY, witdh1, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_date"), font3, txt_color2, new Rectangle(x2, startY, witdh2, height), center);
                g.DrawRectangle(pen, new Rectangle(x2, startY, witdh2, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_time"), font3, txt_color2, new Rectangle(x3, startY, witdh3, height), center);
                g.DrawRectangle(pen, new Rectangle(x3, startY, witdh3, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_roomprice"), font3, txt_color2, new Rectangle(x4, startY, witdh4, height), center);
                g.DrawRectangle(pen, new Rectangle(x4, startY, witdh4, height));
            }
            startY += height;

            // Each room adds one 75-unit row in both passes.
            foreach (JToken room in args["rooms"])
            {
                if (!is_prepare)
                {
                    g.DrawString((string)room["name"], font3, txt_color1, new Rectangle(x1, startY, witdh1, height), center);
                    g.DrawRectangle(pen, new Rectangle(x1, startY, witdh1, height));

                    g.DrawString(((string)room["start_date"]).ToString() + " - " + ((string)room["end_date"]).ToString(), font3, txt_color1, new Rectangle(x2, startY, witdh2, height), center);
                    g.DrawRectangle(pen, new Rectangle(x2, startY, witdh2, height));

                    g.DrawString(((string)room["days"]).ToString() + Lang.GetString("print_tordenex_order_night_unit"), font3, txt_color1, new Rectangle(x3, startY, witdh3, height), center);
                    g.DrawRectangle(pen, new Rectangle(x3, startY, witdh3, height));

                    g.DrawString(((string)room["price"]).ToString(), font3, txt_color1, new Rectangle(x4, startY, witdh4, height), center);
                    g.DrawRectangle(pen, new Rectangle(x4, startY, witdh4, height));
                }
                startY += height;
            }

            // Twenty-five units before the price row.
            startY += 25;

            if (!is_prepare)
            {
                // Other price: other_receive plus other_uncollecte, with a missing key counting as
                // 0, shown with f2.
                double otherPrice = Convert.ToDouble(args["other_receive"]) + Convert.ToDouble(args["other_uncollecte"]);
                string strText;
                PointF pointF = new PointF(s_left, startY);
                strText = Lang.GetString("print_tordenex_order_a4_orderprice");
                SizeF sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = (string)args["order_price"];
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);

                // Each pair sits 400 units after the end of the previous value's start point, not
                // after the value's measured width.
                pointF.X += 400;
                strText = Lang.GetString("print_tordenex_order_a4_otherprice");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = otherPrice.ToString("f2");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);

                pointF.X += 400;
                strText = Lang.GetString("print_tordenex_order_a4_vipprice");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = (string)args["discount_price"];
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);
            }
            // The price row takes 75 units, then a rule and 26 units.
            startY += 75;

            if (!is_prepare)
                g.DrawLine(pen, s_left, startY, s_right, startY);
            startY += 26;

            // Received section. Rows are 56 high. Type 0 and other_paid lines go in the left
            // column, and type 1 lines in the right half, starting 90 units past the middle.
            if (((JArray)args["paid"]).Count > 0)
            {
                if (!is_prepare)
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_receiveinfo"), font2, txt_color1, s_left, startY, near_left);
                startY += 68;
                height = 56;

                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                int pay_height = 0;
                int collect_height = 0;
                foreach (JToken item in args["paid"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if ((string)item["type"] == "0")
                    {
                        if (!is_prepare)
                        {
                            // Label right-aligned in a 700-unit box; amount from 700 units further
                            // right.
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                        }
                        pay += decimal.Parse(((string)item["pay"]).ToString());
                        pay_height += height;
                    }
                    if ((string)item["type"] == "1")
                    {
                        if (!is_prepare)
                        {
                            // Right-column x positions depend only on widthMax, not on the side
                            // margin.
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(widthMax / 2 + 90, startY + collect_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(widthMax / 2 + 790, startY + collect_height, 1000, height), near_left);
                        }
                        collect += decimal.Parse(((string)item["pay"]).ToString());
                        collect_height += height;
                    }
                }


                // other_paid lines continue the left column below the type 0 lines.
                foreach (JToken item in args["other_paid"])
                {
                    string name = (string)item["name"];
                    // other_paid amounts are shown with their item name in parentheses, and they
                    // count toward pay.
                    string value = (string)item["pay"] + " (" + (string)item["item"] + ")";
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if (!is_prepare)
                    {
                        g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                        g.DrawString(value, font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                    }

                    pay += decimal.Parse(((string)item["pay"]).ToString());
                    pay_height += height;
                }

                if (!is_prepare)
                {
                    string strText;
                    // Totals are drawn on the first item's line, each after its measured label.
                    PointF pointF = new PointF(s_left, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_received_money");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", pay);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);


                    pointF = new PointF(widthMax / 2 + 90, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_received_deposit");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", collect);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);
                }

                // The section grows by the taller column plus 20, then a rule and 16 units.
                startY += (pay_height > collect_height) ? pay_height + 20 : collect_height + 20;

                if (!is_prepare)
                    g.DrawLine(pen, s_left, startY, s_right, startY);
                startY += 16;
            }

            // The refund section follows the same layout, with types 2 and 3, and ends with 50
            // units and no rule.
            if (((JArray)args["refund"]).Count > 0)
            {
                if (!is_prepare)
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_refundinfo"), font2, txt_color1, s_left, startY, near_left);
                startY += 68;
                height = 56;

                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                int pay_height = 0;
                int collect_height = 0;
                foreach (JToken item in args["refund"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if ((string)item["type"] == "2")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                        }
                        pay += decimal.Parse(((string)item["pay"]).ToString());
                        pay_height += height;
                    }
                    if ((string)item["type"] == "3")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(widthMax / 2 + 90, startY + collect_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(widthMax / 2 + 790, startY + collect_height, 1000, height), near_left);
                        }
                        collect += decimal.Parse(((string)item["pay"]).ToString());
                        collect_height += height;
                    }
                }

                if (!is_prepare)
                {
                    string strText;
                    PointF pointF = new PointF(s_left, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_refund_money");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", pay);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);


                    pointF = new PointF(widthMax / 2 + 90, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_refund_deposit");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", collect);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);
                }

                startY += (pay_height > collect_height) ? pay_height + 50 : collect_height + 50;
            }

            if (!is_prepare)
            {
                // Remark label in the section font; the remark text follows in the body font.
                g.DrawString(Lang.GetString("print_tordenex_order_a4_remark"), font2, txt_color1, s_left, startY, near_left);
                PointF pointF = new PointF(s_left, startY);
                SizeF sizeF = g.MeasureString(Lang.GetString("print_tordenex_order_a4_remark"), font2, pointF, near_left);
                String remark = (string)args["remark"];
                pointF.X += sizeF.Width;
                // The remark text is dropped 4 units to sit on the label's baseline.
                pointF.Y += 4;
                // Remark width is the full width less the label and both side margins.
                int remarkWidth = (int)(widthMax - sizeF.Width - startX * 2);
                SizeF sf2 = g.MeasureString(remark, font3, remarkWidth);
                RectangleF rect = new RectangleF(pointF, sf2);
                g.DrawString(remark, font3, txt_color2, rect, near_left);

                // The signature goes at 70 percent of the width on the remark row. It moves below
                // the remark, with 20 units of space, when the remark's right end passes that
                // point.
                int signatureStartX = (int)(widthMax * 0.7);
                int signatureStartY = startY;
                if (sf2.Width + pointF.X > signatureStartX)
                {
                    signatureStartY = startY + (int)rect.Height + 20;
                }
                g.DrawString(Lang.GetString("print_tordenex_order_a4_signature"), font2, txt_color1, signatureStartX, signatureStartY, near_left);

                // The cursor moves by the taller of label and remark. The signature's own position
                // does not move the cursor.
                if (sizeF.Height > rect.Height)
                {
                    startY += (int)sizeF.Height;
                }
                else
                {
                    startY += (int)rect.Height;
                }

                // tips1 gets 20 units above it and 75 for its row; tips2 gets 75.
                if (!String.IsNullOrEmpty(((string)args["tips1"])))
                {
                    startY += 20;
                    g.DrawString((string)args["tips1"], font2, txt_color1, s_left, startY, near_left);
                    startY += 75;
                }

                if (!String.IsNullOrEmpty(((string)args["tips2"])))
                {
                    g.DrawString((string)args["tips2"], font2, txt_color1, s_left, startY, near_left);
                    startY += 75;
                }
            }
            Common.Debug(startY.ToString());
            // The end position, relative to the current page, drives print_241x's paging.
            return startY;
        }

        /// <summary>
        /// Same structure as the 241x93 layout with larger fonts and spacing. It uses a 50-unit top
        /// margin, a 90-unit title, 85-unit table rows, an 830-unit print-time box, a user-info
        /// header, and a 40-unit gap when the signature drops below the remark.
        /// </summary>
        public int print_tordenex_order_241x140(PageSettings pageSetting, Graphics g, JObject args, bool is_prepare)
        {
            PaperSize psize = pageSetting.PaperSize;
            RectangleF marginBounds = pageSetting.PrintableArea;
            marginBounds.Width -= 1;
            marginBounds.Height -= 1;
            float xAdd = (psize.Width - marginBounds.Width) / 2;
            float yAdd = (psize.Height - marginBounds.Height) / 2;

            if (printActionNow == PrintAction.PrintToPreview)
                g.TranslateTransform(xAdd * 3, yAdd * 3);

            int left_margin = 200;
            int top_margin = 50;

            int startX = left_margin - (int)xAdd * 3;
            if (startX < 0)
                startX = 0;

            // Paging offset, as in the other wide layouts.
            int startY = -pageLastHeight;

            if (yAdd * 3 < top_margin)
                startY += top_margin - (int)yAdd * 3;

            int widthMax = (int)marginBounds.Width * 3;

            int s_left = startX;
            int s_right = widthMax - startX;
            int s_width = s_right - s_left;

            g.PageUnit = GraphicsUnit.Document;
            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            StringFormat near_left = new StringFormat();
            near_left.Alignment = StringAlignment.Near;
            near_left.LineAlignment = StringAlignment.Near;

            StringFormat far_left = new StringFormat();
            far_left.Alignment = StringAlignment.Far;
            far_left.LineAlignment = StringAlignment.Near;

            StringFormat far_right = new StringFormat();
            far_right.Alignment = StringAlignment.Far;
            far_right.LineAlignment = StringAlignment.Near;

            // Fonts of 15, 12 and 10.5 points, as in the A4 layout.
            Font font1 = new Font("微软雅黑", 15, FontStyle.Regular);
            Font font2 = new Font("微软雅黑", 12, FontStyle.Regular);
            Font font3 = new Font("微软雅黑", 10.5f, FontStyle.Regular);

            Pen pen = new Pen(Color.FromArgb(90, 90, 90), 3);

            Brush txt_color1 = new SolidBrush(Color.FromArgb(30, 38, 41));
            Brush txt_color2 = new SolidBrush(Color.FromArgb(79, 100, 106));
            Brush txt_color3 = new SolidBrush(Color.FromArgb(155, 155, 155));

            if (printActionNow == PrintAction.PrintToPreview)
            {
                Pen marginPen = new Pen(Color.LightGray);
                marginPen.DashStyle = DashStyle.Dot;
                g.DrawRectangle(marginPen, 0, 0, marginBounds.Width * 3, marginBounds.Height * 3);
            }

            int height = 90;
            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, txt_color1, new Rectangle(0, startY, widthMax, height), center);

            // Print time is right-aligned in an 830-unit box on the title row.
            g.DrawString(Lang.GetString("print_tordenex_order_a4_print_time") + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                font3, txt_color2, new Rectangle(s_right - 830, startY, 830, height), far_right);
            startY += height + 52;

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_userinfo"), font2, txt_color1, s_left, startY, near_left);

            // Ninety units for the user-info header, and 90 more for the guest row.
            startY += 90;

            if (!is_prepare)
            {
                PointF pointF = new PointF(s_left, startY);
                g.DrawString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, txt_color2, pointF, near_left);
                SizeF sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["guest_name"], font3, txt_color1, pointF, near_left);

                pointF.X += 400;
                g.DrawString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, txt_color2, pointF, near_left);
                sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["areacode"] + " " + (string)args["mobile"], font3, txt_color1, pointF, near_left);

                pointF.X += 700;
                g.DrawString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, txt_color2, pointF, near_left);
                sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["certificate_no"], font3, txt_color1, pointF, near_left);
            }
            startY += 90;

            if (!is_prepare)
                g.DrawLine(pen, s_left, startY, s_right, startY);
            startY += 46;

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_orderinfo"), font2, txt_color1, s_left, startY, near_left);
            startY += 108;

            // Table rows are 85 units high, with the same 25/45/15/15 percent columns.
            height = 85;
            int witdh1 = Convert.ToInt32(s_width * 0.25);
            int witdh2 = Convert.ToInt32(s_width * 0.45);
            int witdh3 = Convert.ToInt32(s_width * 0.15);
            int witdh4 = Convert.ToInt32(s_width * 0.15);

            int x1 = s_left;
            int x2 = s_left + witdh1;
            int x3 = s_left + witdh1 + witdh2;
            int x4 = s_left + witdh1 + witdh2 + witdh3;

            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_roomname"), font3, txt_color2, new Rectangle(x1, startY, witdh1, height), center);
                g.DrawRectangle(pen, new Rectangle(x1, startY, witdh1, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_date"), font3, txt_color2, new Rectangle(x2, startY, witdh2, height), center);
                g.DrawRectangle(pen, new Rectangle(x2, startY, witdh2, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_time"), font3, txt_color2, new Rectangle(x3, startY, witdh3, height), center);
                g.DrawRectangle(pen, new Rectangle(x3, startY, witdh3, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_roomprice"), font3, txt_color2, new Rectangle(x4, startY, witdh4, height), center);
                g.DrawRectangle(pen, new Rectangle(x4, startY, witdh4, height));
            }
            startY += height;

            foreach (JToken room in args["rooms"])
            {
                if (!is_prepare)
                {
                    g.DrawString((string)room["name"], font3, txt_color1, new Rectangle(x1, startY, witdh1, height), center);
                    g.DrawRectangle(pen, new Rectangle(x1, startY, witdh1, height));

                    g.DrawString(((string)room["start_date"]).ToString() + " - " + ((string)room["end_date"]).ToString(), font3, txt_color1, new Rectangle(x2, startY, witdh2, height), center);
                    g.DrawRectangle(pen, new Rectangle(x2, startY, witdh2, height));

                    g.DrawString(((string)room["days"]).ToString() + Lang.GetString("print_tordenex_order_night_unit"), font3, txt_color1, new Rectangle(x3, startY, witdh3, height), center);
                    g.DrawRectangle(pen, new Rectangle(x3, startY, witdh3, height));

                    g.DrawString(((string)room["price"]).ToString(), font3, txt_color1, new Rectangle(x4, startY, witdh4, height), center);
                    g.DrawRectangle(pen, new Rectangle(x4, startY, witdh4, height));
                }
                startY += height;
            }

            startY += 50;

            if (!is_prepare)
            {
                double otherPrice = Convert.ToDouble(args["other_receive"]) + Convert.ToDouble(args["other_uncollecte"]);
                string strText;
                PointF pointF = new PointF(s_left, startY);
                strText = Lang.GetString("print_tordenex_order_a4_orderprice");
                SizeF sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = (string)args["order_price"];
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);

                pointF.X += 400;
                strText = Lang.GetString("print_tordenex_order_a4_otherprice");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = otherPrice.ToString("f2");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);

                pointF.X += 400;
                strText = Lang.GetString("print_tordenex_order_a4_vipprice");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = (string)args["discount_price"];
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);
            }
            startY += 85;

            if (!is_prepare)
                g.DrawLine(pen, s_left, startY, s_right, startY);
            startY += 46;

            if (((JArray)args["paid"]).Count > 0)
            {
                if (!is_prepare)
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_receiveinfo"), font2, txt_color1, s_left, startY, near_left);
                // Ninety-eight units for the received header, against 68 on the shortest form.
                startY += 98;
                height = 56;

                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                int pay_height = 0;
                int collect_height = 0;
                foreach (JToken item in args["paid"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if ((string)item["type"] == "0")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                        }
                        pay += decimal.Parse(((string)item["pay"]).ToString());
                        pay_height += height;
                    }
                    if ((string)item["type"] == "1")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(widthMax / 2 + 90, startY + collect_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(widthMax / 2 + 790, startY + collect_height, 1000, height), near_left);
                        }
                        collect += decimal.Parse(((string)item["pay"]).ToString());
                        collect_height += height;
                    }
                }

                // other_paid lines follow type 0 lines in the left column and add to pay.
                foreach (JToken item in args["other_paid"])
                {
                    string name = (string)item["name"];
                    string value = (string)item["pay"] + " (" + (string)item["item"] + ")";
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if (!is_prepare)
                    {
                        g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                        g.DrawString(value, font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                    }

                    pay += decimal.Parse(((string)item["pay"]).ToString());
                    pay_height += height;
                }

                if (!is_prepare)
                {
                    string strText;
                    PointF pointF = new PointF(s_left, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_received_money");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", pay);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);

                    pointF = new PointF(widthMax / 2 + 90, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_received_deposit");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", collect);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);
                }

                // Each money section ends with the taller column plus 30, a rule and 46 units.
                startY += (pay_height > collect_height) ? pay_height + 30 : collect_height + 30;
                if (!is_prepare)
                    g.DrawLine(pen, s_left, startY, s_right, startY);
                startY += 46;
            }

            if (((JArray)args["refund"]).Count > 0)
            {
                if (!is_prepare)
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_refundinfo"), font2, txt_color1, s_left, startY, near_left);
                startY += 108;
                height = 56;

                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                int pay_height = 0;
                int collect_height = 0;
                foreach (JToken item in args["refund"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if ((string)item["type"] == "2")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                        }
                        pay += decimal.Parse(((string)item["pay"]).ToString());
                        pay_height += height;
                    }
                    if ((string)item["type"] == "3")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(widthMax / 2 + 90, startY + collect_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(widthMax / 2 + 790, startY + collect_height, 1000, height), near_left);
                        }
                        collect += decimal.Parse(((string)item["pay"]).ToString());
                        collect_height += height;
                    }
                }

                if (!is_prepare)
                {
                    string strText;
                    PointF pointF = new PointF(s_left, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_refund_money");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", pay);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);


                    pointF = new PointF(widthMax / 2 + 90, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_refund_deposit");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", collect);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);
                }

                startY += (pay_height > collect_height) ? pay_height + 30 : collect_height + 30;
                if (!is_prepare)
                    g.DrawLine(pen, s_left, startY, s_right, startY);
                startY += 46;
            }

            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_remark"), font2, txt_color1, s_left, startY, near_left);
                PointF pointF = new PointF(s_left, startY);
                SizeF sizeF = g.MeasureString(Lang.GetString("print_tordenex_order_a4_remark"), font2, pointF, near_left);
                String remark = (string)args["remark"];
                pointF.X += sizeF.Width;
                pointF.Y += 4;
                int remarkWidth = (int)(widthMax - sizeF.Width - startX * 2);
                SizeF sf2 = g.MeasureString(remark, font3, remarkWidth);
                RectangleF rect = new RectangleF(pointF, sf2);
                g.DrawString(remark, font3, txt_color2, rect, near_left);

                int signatureStartX = (int)(widthMax * 0.7);
                int signatureStartY = startY;
                if (sf2.Width + pointF.X > signatureStartX)
                {
                    // When the remark reaches past 70 percent of the width, the signature drops 40
                    // units below it.
                    signatureStartY = startY + (int)rect.Height + 40;
                }
                g.DrawString(Lang.GetString("print_tordenex_order_a4_signature"), font2, txt_color1, signatureStartX, signatureStartY, near_left);

                if (sizeF.Height > rect.Height)
                {
                    startY += (int)sizeF.Height;
                }
                else
                {
                    startY += (int)rect.Height;
                }

                if (!String.IsNullOrEmpty(((string)args["tips1"])))
                {
                    // tips1 gets 30 units above and 75 for its row.
                    startY += 30;
                    g.DrawString((string)args["tips1"], font2, txt_color1, s_left, startY, near_left);
                    startY += 75;
                }

                if (!String.IsNullOrEmpty(((string)args["tips2"])))
                {
                    g.DrawString((string)args["tips2"], font2, txt_color1, s_left, startY, near_left);
                    startY += 75;
                }
            }

            Common.Debug(startY.ToString());
            return startY;
        }

        /// <summary>
        /// Tallest wide form. It uses the A4 layout's spacing, with 112-unit rows and 108-unit
        /// section headers, inside the printable-area margins. The signature and print time are
        /// anchored to the printable height instead of following the content.
        /// </summary>
        public int print_tordenex_order_241x280(PageSettings pageSetting, Graphics g, JObject args, bool is_prepare)
        {
            PaperSize psize = pageSetting.PaperSize;
            RectangleF marginBounds = pageSetting.PrintableArea;
            marginBounds.Width -= 1;
            marginBounds.Height -= 1;
            float xAdd = (psize.Width - marginBounds.Width) / 2;
            float yAdd = (psize.Height - marginBounds.Height) / 2;

            if (printActionNow == PrintAction.PrintToPreview)
                g.TranslateTransform(xAdd * 3, yAdd * 3);

            int left_margin = 200;
            int top_margin = 60;

            int startX = left_margin - (int)xAdd * 3;
            if (startX < 0)
                startX = 0;

            int startY = -pageLastHeight;

            // The top margin here is 60 units, reduced by the hardware margin when that is
            // smaller.
            if (yAdd * 3 < top_margin)
                startY += top_margin - (int)yAdd * 3;

            int widthMax = (int)marginBounds.Width * 3;
            // Printable height in document units, used for the signature floor and the print-time
            // position.
            int heightMax = (int)Math.Floor(marginBounds.Height * 3);

            int s_left = startX;
            int s_right = widthMax - startX;
            int s_width = s_right - s_left;

            g.PageUnit = GraphicsUnit.Document;
            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            StringFormat near_left = new StringFormat();
            near_left.Alignment = StringAlignment.Near;
            near_left.LineAlignment = StringAlignment.Near;

            StringFormat far_left = new StringFormat();
            far_left.Alignment = StringAlignment.Far;
            far_left.LineAlignment = StringAlignment.Near;

            StringFormat far_right = new StringFormat();
            far_right.Alignment = StringAlignment.Far;
            far_right.LineAlignment = StringAlignment.Near;

            Font font1 = new Font("微软雅黑", 15, FontStyle.Regular);
            Font font2 = new Font("微软雅黑", 12, FontStyle.Regular);
            Font font3 = new Font("微软雅黑", 10.5f, FontStyle.Regular);

            Pen pen = new Pen(Color.FromArgb(90, 90, 90), 3);

            Brush txt_color1 = new SolidBrush(Color.FromArgb(30, 38, 41));
            Brush txt_color2 = new SolidBrush(Color.FromArgb(79, 100, 106));
            Brush txt_color3 = new SolidBrush(Color.FromArgb(155, 155, 155));

            if (printActionNow == PrintAction.PrintToPreview)
            {
                Pen marginPen = new Pen(Color.LightGray);
                marginPen.DashStyle = DashStyle.Dot;
                g.DrawRectangle(marginPen, 0, 0, marginBounds.Width * 3, marginBounds.Height * 3);
            }

            // The title row is 160 units, then 62 units of space.
            int height = 160;
            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, txt_color1, new Rectangle(0, startY, widthMax, height), center);
            startY += height + 62;

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_userinfo"), font2, txt_color1, s_left, startY, near_left);
            startY += 108;

            if (!is_prepare)
            {
                PointF pointF = new PointF(s_left, startY);
                g.DrawString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, txt_color2, pointF, near_left);
                SizeF sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_guestname"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["guest_name"], font3, txt_color1, pointF, near_left);

                pointF.X += 400;
                g.DrawString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, txt_color2, pointF, near_left);
                sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_mobile"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["areacode"] + " " + (string)args["mobile"], font3, txt_color1, pointF, near_left);

                pointF.X += 700;
                g.DrawString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, txt_color2, pointF, near_left);
                sf = g.MeasureString(Lang.GetString("print_tordenex_order_a4_certificate_no"), font3, pointF, near_left);
                pointF.X += sf.Width;
                g.DrawString((string)args["certificate_no"], font3, txt_color1, pointF, near_left);
            }
            // The guest row takes 135 units, then a rule with 86 below.
            startY += 135;

            if (!is_prepare)
                g.DrawLine(pen, s_left, startY, s_right, startY);           
            startY += 86;

            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_orderinfo"), font2, txt_color1, s_left, startY, near_left);
            startY += 108;

            // Table rows are 112 units high, as on the A4 layout.
            height = 112;
            int witdh1 = Convert.ToInt32(s_width * 0.25);
            int witdh2 = Convert.ToInt32(s_width * 0.45);
            int witdh3 = Convert.ToInt32(s_width * 0.15);
            int witdh4 = Convert.ToInt32(s_width * 0.15);

            int x1 = s_left;
            int x2 = s_left + witdh1;
            int x3 = s_left + witdh1 + witdh2;
            int x4 = s_left + witdh1 + witdh2 + witdh3;

            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_roomname"), font3, txt_color2, new Rectangle(x1, startY, witdh1, height), center);
                g.DrawRectangle(pen, new Rectangle(x1, startY, witdh1, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_date"), font3, txt_color2, new Rectangle(x2, startY, witdh2, height), center);
                g.DrawRectangle(pen, new Rectangle(x2, startY, witdh2, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_time"), font3, txt_color2, new Rectangle(x3, startY, witdh3, height), center);
                g.DrawRectangle(pen, new Rectangle(x3, startY, witdh3, height));

                g.DrawString(Lang.GetString("print_tordenex_order_a4_roomprice"), font3, txt_color2, new Rectangle(x4, startY, witdh4, height), center);
                g.DrawRectangle(pen, new Rectangle(x4, startY, witdh4, height));
            }
            startY += height;

            foreach (JToken room in args["rooms"])
            {
                if (!is_prepare)
                {
                    g.DrawString((string)room["name"], font3, txt_color1, new Rectangle(x1, startY, witdh1, height), center);
                    g.DrawRectangle(pen, new Rectangle(x1, startY, witdh1, height));

                    g.DrawString(((string)room["start_date"]).ToString() + " - " + ((string)room["end_date"]).ToString(), font3, txt_color1, new Rectangle(x2, startY, witdh2, height), center);
                    g.DrawRectangle(pen, new Rectangle(x2, startY, witdh2, height));

                    g.DrawString(((string)room["days"]).ToString() + Lang.GetString("print_tordenex_order_night_unit"), font3, txt_color1, new Rectangle(x3, startY, witdh3, height), center);
                    g.DrawRectangle(pen, new Rectangle(x3, startY, witdh3, height));

                    g.DrawString(((string)room["price"]).ToString(), font3, txt_color1, new Rectangle(x4, startY, witdh4, height), center);
                    g.DrawRectangle(pen, new Rectangle(x4, startY, witdh4, height));
                }
                startY += height;
            }

            startY += 50;

            if (!is_prepare)
            {
                double otherPrice = Convert.ToDouble(args["other_receive"]) + Convert.ToDouble(args["other_uncollecte"]);
                string strText;
                PointF pointF = new PointF(s_left, startY);
                strText = Lang.GetString("print_tordenex_order_a4_orderprice");
                SizeF sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = (string)args["order_price"];
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);

                pointF.X += 400;
                strText = Lang.GetString("print_tordenex_order_a4_otherprice");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = otherPrice.ToString("f2");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);

                pointF.X += 400;
                strText = Lang.GetString("print_tordenex_order_a4_vipprice");
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color2, pointF, near_left);
                pointF.X += sf.Width;
                strText = (string)args["discount_price"];
                sf = g.MeasureString(strText, font3, pointF, near_left);
                g.DrawString(strText, font3, txt_color1, pointF, near_left);
            }
            startY += 125;

            if (!is_prepare)
                g.DrawLine(pen, s_left, startY, s_right, startY);
            startY += 86;

            // The money sections here end with the taller column plus 50, a rule and 86 units.
            if (((JArray)args["paid"]).Count > 0)
            {
                if (!is_prepare)
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_receiveinfo"), font2, txt_color1, s_left, startY, near_left);
                startY += 108;
                height = 86;

                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                int pay_height = 0;
                int collect_height = 0;
                foreach (JToken item in args["paid"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if ((string)item["type"] == "0")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                        }
                        pay += decimal.Parse(((string)item["pay"]).ToString());
                        pay_height += height;
                    }
                    if ((string)item["type"] == "1")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(widthMax / 2 + 90, startY + collect_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(widthMax / 2 + 790, startY + collect_height, 1000, height), near_left);
                        }
                        collect += decimal.Parse(((string)item["pay"]).ToString());
                        collect_height += height;
                    }
                }

                foreach (JToken item in args["other_paid"])
                {
                    string name = (string)item["name"];
                    string value = (string)item["pay"] + " (" + (string)item["item"] + ")";
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if (!is_prepare)
                    {
                        g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                        g.DrawString(value, font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                    }

                    pay += decimal.Parse(((string)item["pay"]).ToString());
                    pay_height += height;
                }

                if (!is_prepare)
                {
                    string strText;
                    PointF pointF = new PointF(s_left, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_received_money");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", pay);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);


                    pointF = new PointF(widthMax / 2 + 90, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_received_deposit");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", collect);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);
                }

                startY += (pay_height > collect_height) ? pay_height + 50 : collect_height + 50;
                if (!is_prepare)
                    g.DrawLine(pen, s_left, startY, s_right, startY);
                startY += 86;
            }

            if (((JArray)args["refund"]).Count > 0)
            {
                if (!is_prepare)
                    g.DrawString(Lang.GetString("print_tordenex_order_a4_refundinfo"), font2, txt_color1, s_left, startY, near_left);
                startY += 108;
                height = 86;

                decimal pay;
                decimal collect;
                pay = 0;
                collect = 0;
                int pay_height = 0;
                int collect_height = 0;
                foreach (JToken item in args["refund"])
                {
                    string name = (string)item["name"];
                    name = Regex.Replace(name, "支付$|\\sPay", "");

                    if ((string)item["type"] == "2")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(s_left, startY + pay_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(s_left + 700, startY + pay_height, 1000, height), near_left);
                        }
                        pay += decimal.Parse(((string)item["pay"]).ToString());
                        pay_height += height;
                    }
                    if ((string)item["type"] == "3")
                    {
                        if (!is_prepare)
                        {
                            g.DrawString(name + "：", font3, txt_color2, new Rectangle(widthMax / 2 + 90, startY + collect_height, 700, height), far_left);
                            g.DrawString(((string)item["pay"]).ToString(), font3, txt_color2, new Rectangle(widthMax / 2 + 790, startY + collect_height, 1000, height), near_left);
                        }
                        collect += decimal.Parse(((string)item["pay"]).ToString());
                        collect_height += height;
                    }
                }

                if (!is_prepare)
                {
                    string strText;
                    PointF pointF = new PointF(s_left, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_refund_money");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", pay);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);


                    pointF = new PointF(widthMax / 2 + 90, startY);
                    strText = Lang.GetString("print_tordenex_order_a4_refund_deposit");
                    g.DrawString(strText, font3, txt_color2, pointF, near_left);
                    pointF.X += g.MeasureString(strText, font3, pointF, near_left).Width;
                    strText = String.Format("{0:N2}", collect);
                    g.DrawString(strText, font3, txt_color1, pointF, near_left);
                }

                startY += (pay_height > collect_height) ? pay_height + 50 : collect_height + 50;
                if (!is_prepare)
                    g.DrawLine(pen, s_left, startY, s_right, startY);
                startY += 86;
            }

            if (!is_prepare)
            {
                g.DrawString(Lang.GetString("print_tordenex_order_a4_remark"), font2, txt_color1, s_left, startY, near_left);
                PointF pointF = new PointF(s_left, startY);
                SizeF sizeF = g.MeasureString(Lang.GetString("print_tordenex_order_a4_remark"), font2, pointF, near_left);
                String remark = (string)args["remark"];
                pointF.X += sizeF.Width;
                pointF.Y += 4;
                // Remark width is the full width less the label and both side margins.
                int remarkWidth = (int)(widthMax - sizeF.Width - startX * 2);
                SizeF sf2 = g.MeasureString(remark, font3, remarkWidth);
                RectangleF rect = new RectangleF(pointF, sf2);
                g.DrawString(remark, font3, txt_color2, rect, near_left);
                // The remark adds its wrapped height, or 75 units when it is empty so the spacing
                // below stays the same.
                startY += (int)rect.Height;
                if (rect.Height == 0)
                {
                    startY += 75;
                }

                if (!String.IsNullOrEmpty(((string)args["tips1"])))
                {
                    // tips1 sits 160 units below the remark, tips2 120 units further down, then 75
                    // units follow.
                    startY += 160;
                    g.DrawString((string)args["tips1"], font2, txt_color1, s_left, startY, near_left);
                }

                if (!String.IsNullOrEmpty(((string)args["tips2"])))
                {
                    startY += 120;
                    g.DrawString((string)args["tips2"], font2, txt_color1, s_left, startY, near_left);
                }
                startY += 75;
            }

            // After 200 more units, the signature row is kept at least at 70 percent of the
            // printable height. With heightMax 3270 the floor is 2289, so content ending at 1800
            // puts the signature at 2289.
            startY += 200;
            if (startY < heightMax * 0.7)
            {
                startY = (int)(heightMax * 0.7);
            }

            // Signature x is half the width, after integer division, times 1.2.
            if (!is_prepare)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_signature"), font3, txt_color1,
                    (int)(widthMax / 2 * 1.2), startY, near_left);

            // The print-time box starts 300 units above the printable bottom and is skipped once
            // startY has reached heightMax.
            if (!is_prepare && startY < heightMax)
                g.DrawString(Lang.GetString("print_tordenex_order_a4_print_time") + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                    font3, txt_color2, new Rectangle(0, heightMax - 300, widthMax, 400), center);

            Common.Debug(startY.ToString());
            // Because of the floor, the returned position is at least 70 percent of the page, so a
            // one-page form never triggers a second page by content height alone.
            return startY;
        }
        /// <summary>
        /// Lays out a ticket with a QR code: title, the QR image, two-column room and guest lines,
        /// the deposit, wrapped tips and a boxed footer. The QR bitmap is built even when only
        /// measuring.
        /// </summary>
        public int print_tordenex_qrcode(Graphics g, JObject args, bool is_prepare)
        {
            // A 580-unit column, slightly narrower than the 600-unit width print_x58 sizes the
            // paper for.
            int width = 580;
            int init_height = 0;
            int height = 0;

            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            StringFormat matri_left = new StringFormat();
            matri_left.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            StringFormat far_right = new StringFormat();
            far_right.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            far_right.Alignment = StringAlignment.Far;

            Font font1 = new Font("微软雅黑", 8, FontStyle.Bold);
            Font font2 = new Font("微软雅黑", 6, FontStyle.Regular);
            Font font3 = new Font("微软雅黑", 6, FontStyle.Bold);
            // Layout size for measuring wrapped tips. Only its width limits the wrap.
            SizeF mSize = new SizeF(width, width);

            height = 72;
            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, Brushes.Black, new Rectangle(0, init_height, width, height), center);
            init_height += height;

            using Bitmap qrcode = get_qrcode((string)args["card_data"]);
            if (!is_prepare)
            {
                // The QR is centred: (580 - 252) / 2 = 164.
                int picX = (width - 252) / 2;
                // The whole bitmap is scaled into 252 by 252 units, whatever its pixel size.
                g.DrawImage(qrcode, new Rectangle(picX, init_height, 252, 252), 0, 0, qrcode.Width, qrcode.Height, GraphicsUnit.Pixel);
            }
            // The image takes 270 units: 252 plus 18 of space.
            init_height += 270;

            // Room name on the left and start time right-aligned on the same 48-unit row. The
            // right edge sits 36 units in from the width.
            string room_name = string.Format("{0}: {1}", Lang.GetString("print_tordenex_room_room_name"), (string)args["room_name"]);
            if (!is_prepare)
                g.DrawString(room_name, font2, Brushes.Black, 0, init_height, matri_left);

            string start_time = string.Format("{0}: {1}", Lang.GetString("print_tordenex_room_start_time"), (string)args["start_time"]);
            if (!is_prepare)
                g.DrawString(start_time, font2, Brushes.Black, new Rectangle(0, init_height, width - 36, 48), far_right);
            init_height += 48;

            string guest_name = string.Format("{0}: {1}", Lang.GetString("print_tordenex_room_guest_name"), (string)args["guest_name"]);
            if (!is_prepare)
                g.DrawString(guest_name, font2, Brushes.Black, 0, init_height, matri_left);

            string end_time = string.Format("{0}: {1}", Lang.GetString("print_tordenex_room_end_time"), (string)args["end_time"]);
            if (!is_prepare)
                g.DrawString(end_time, font2, Brushes.Black, new Rectangle(0, init_height, width - 36, 48), far_right);
            init_height += 48;

            // Deposit line in the bold font, 42 units high.
            string deposit_amount = string.Format("{0}: {1}", Lang.GetString("print_tordenex_room_deposit_amount"), (string)args["deposit_amount"]);
            if (!is_prepare)
                g.DrawString(deposit_amount, font3, Brushes.Black, 0, init_height, matri_left);
            init_height += 42;

            // Tips are measured at the 580-unit width and centred. Their wrapped heights move the
            // cursor, with 12 extra units after tips2.
            SizeF sizeF = g.MeasureString((string)args["tips1"], font2, mSize, center);
            if (!is_prepare)
                g.DrawString((string)args["tips1"], font2, Brushes.Black, new RectangleF(0, init_height, width, sizeF.Height), center);
            init_height += Convert.ToInt32(sizeF.Height);

            sizeF = g.MeasureString((string)args["tips2"], font2, mSize, center);
            if (!is_prepare)
                g.DrawString((string)args["tips2"], font2, Brushes.Black, new RectangleF(0, init_height, width, sizeF.Height), center);
            init_height += Convert.ToInt32(sizeF.Height) + 12;

            // Footer box 78 units high with a divider at x 174. The title is on the left, sys_info
            // fills the upper 54 units on the right, and a fixed small-print line overlaps its
            // bottom 18 units.
            height = 78;
            if (!is_prepare)
            {
                int startX = 174;
                int sys_info_height = 54;
                Pen pen = new Pen(Brushes.Black, 4);

                // The box runs from x 6 to 544, which is 42 units short of the column width.
                g.DrawRectangle(pen, new Rectangle(6, init_height, width - 42, height));
                g.DrawLine(pen, startX, init_height, startX, init_height + height);

                g.DrawString(Lang.GetString("print_tordenex_room_sys_title"), new Font("微软雅黑", 8.5f, FontStyle.Bold), Brushes.Black, new RectangleF(0, init_height, startX, height), center);
                g.DrawString(Lang.GetString("print_tordenex_room_sys_info"), new Font("微软雅黑", 8, FontStyle.Bold | FontStyle.Italic), Brushes.Black, new Rectangle(startX, init_height, width - 42 - startX, sys_info_height), center);
                g.DrawString("www.hotel-cloud.example", new Font("微软雅黑", 5.5f, FontStyle.Regular), Brushes.Black, new Rectangle(startX, init_height + sys_info_height - 18, width - 42 - startX, height - sys_info_height + 18), center);
            }
            init_height += height;

            // The footer is added to the height in both passes, so paper sizing includes it.
            return init_height;
        }

        /// <summary>
        /// Lays out a room QR slip on 600 units: title, the QR at x 174 (centred for 252), owner,
        /// room, start and end rows of 48 units, and centred wrapped tips in bold italic.
        /// </summary>
        public int print_qrmaster_room(Graphics g, JObject args, bool is_prepare)
        {
            int width = 600;
            int init_height = 0;
            int height = 0;

            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            StringFormat matri_left = new StringFormat();
            matri_left.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            Font font1 = new Font("微软雅黑", 8, FontStyle.Bold);
            Font font2 = new Font("微软雅黑", 6, FontStyle.Regular);
            Font font3 = new Font("微软雅黑", 6, FontStyle.Bold | FontStyle.Italic);
            // Layout size for wrapping the tips text at the column width.
            SizeF mSize = new SizeF(width, width);

            height = 72;
            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, Brushes.Black, new Rectangle(0, init_height, width, height), center);
            init_height += height;

            using Bitmap qrcode = get_qrcode((string)args["card_data"]);
            if (!is_prepare)
                g.DrawImage(qrcode, new Rectangle(174, init_height, 252, 252), 0, 0, qrcode.Width, qrcode.Height, GraphicsUnit.Pixel);
            init_height += 270;

            string owner = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_room_owner"), (string)args["owner"]);
            if (!is_prepare)
                g.DrawString(owner, font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 48;

            string room_name = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_room_room_name"), (string)args["room_name"]);
            if (!is_prepare)
                g.DrawString(room_name, font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 48;

            string start_time = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_room_start_time"), (string)args["start_time"]);
            if (!is_prepare)
                g.DrawString(start_time, font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 48;

            string end_time = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_room_end_time"), (string)args["end_time"]);
            if (!is_prepare)
                g.DrawString(end_time, font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 48;

            // Missing tips measure as empty and add no height.
            SizeF sizeF = g.MeasureString((string)args["tips"], font3, mSize, center);
            if (!is_prepare)
                g.DrawString((string)args["tips"], font3, Brushes.Black, new RectangleF(0, init_height, width, sizeF.Height), center);
            init_height += Convert.ToInt32(sizeF.Height);

            return init_height;
        }

        /// <summary>
        /// Lays out a staff card slip. card_type 0 to 3 picks the type label, and lost adds a
        /// marker. Types other than 0 add time-period and end-date rows.
        /// </summary>
        public int print_qrmaster_master(Graphics g, JObject args, bool is_prepare)
        {
            int width = 600;
            int init_height = 0;
            int height = 0;

            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;

            StringFormat matri_left = new StringFormat();
            matri_left.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            Font font1 = new Font("微软雅黑", 8, FontStyle.Bold);
            Font font2 = new Font("微软雅黑", 6, FontStyle.Regular);

            height = 72;
            if (!is_prepare)
                g.DrawString((string)args["hotel_name"], font1, Brushes.Black, new Rectangle(0, init_height, width, height), center);
            init_height += height;

            using Bitmap qrcode = get_qrcode((string)args["card_data"]);
            if (!is_prepare)
                g.DrawImage(qrcode, new Rectangle(174, init_height, 252, 252), 0, 0, qrcode.Width, qrcode.Height, GraphicsUnit.Pixel);
            init_height += 270;

            string owner = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_owner"), (string)args["owner"]);
            if (!is_prepare)
                g.DrawString(owner, font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 48;

            string card_type = "";
            // Any other card_type leaves the label empty after the colon.
            switch ((string)args["card_type"])
            {
                case "0":
                    card_type = Lang.GetString("print_qrmaster_master_card_auth");
                    break;
                case "1":
                    card_type = Lang.GetString("print_qrmaster_master_card_master");
                    break;
                case "2":
                    card_type = Lang.GetString("print_qrmaster_master_card_build");
                    break;
                case "3":
                    card_type = Lang.GetString("print_qrmaster_master_card_floor");
                    break;
            }
            // The bool cast throws if lost is missing, which fails the print.
            if ((bool)args["lost"])
            {
                card_type += " (" + Lang.GetString("print_qrmaster_master_lost") + ")";
            }
            card_type = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_card_type"), card_type);
            if (!is_prepare)
                g.DrawString(card_type, font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 48;

            // Type 0 cards skip the two validity rows, so their slip is 96 units shorter.
            if ((string)args["card_type"] != "0")
            {
                string time_periods = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_time_periods"), (string)args["time_periods"]);
                if (!is_prepare)
                    g.DrawString(time_periods, font2, Brushes.Black, 0, init_height, matri_left);
                init_height += 48;

                string end_date = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_end_date"), (string)args["end_date"]);
                if (!is_prepare)
                    g.DrawString(end_date, font2, Brushes.Black, 0, init_height, matri_left);
                init_height += 48;
            }

            string remark = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_remark"), (string)args["remark"]);
            if (!is_prepare)
                g.DrawString(remark, font2, Brushes.Black, 0, init_height, matri_left);
            init_height += 48;

            return init_height;
        }

        /// <summary>
        /// Writes a card with the T57M1 writer. It opens the device, requires an existing readable
        /// card, calls the supplied write, and reads back with one retry after 500 ms. The result
        /// counts only when the readback is non-empty and lacks |T15|. On success it beeps, closes
        /// the device, reports the old and new card data and returns true.
        /// </summary>
        public bool issue_rfcard_t57m1(IssueRFCard_Handler i, JObject data)
        {
            // A non-zero open result means the device is not connected.
            if (_t57m1.OpenUSB57M1 != 0)
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_error_not_connect", "");
                }
                return false;
            }

            // An empty read means no card or an unreadable card. The old data is kept for the
            // report.
            String oldCard = _t57m1.ReadCard57M1;
            if (String.IsNullOrEmpty(oldCard))
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_error_unknown_card", "");
                }
                return false;
            }

            // The write call returns nothing. Success is judged only from the readback.
            i((string)data["cardData"]);

            String st0 = _t57m1.ReadCard57M1;
            if (String.IsNullOrEmpty(st0))
            {
                // One wait of 500 ms, then a single re-read.
                System.Threading.Thread.Sleep(500);
                st0 = _t57m1.ReadCard57M1;
            }

            // A readback containing |T15| is treated as a failed write.
            if (String.IsNullOrEmpty(st0) || st0.IndexOf("|T15|") != -1)
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_write_error", "");
                }
                return false;
            }
            _t57m1.get_Buzzer57M1(20);
            var closeResult = _t57m1.CloseUSB57M1;

            // The report carries the request's serialNum, hotelId and userRoomId with the card
            // data from before and after.
            JObject jmsg = new JObject();
            jmsg["type"] = "report_issue_rf";
            jmsg["serialNum"] = data["serialNum"];
            jmsg["hotelId"] = data["hotelId"];
            jmsg["userRoomId"] = data["userRoomId"];
            jmsg["oldCardData"] = oldCard;
            jmsg["cardData"] = st0;
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(jmsg);

            if (OnInfo != null)
            {
                OnInfo("issue_write_success", "");
            }

            return true;
        }

        /// <summary>
        /// Same flow as issue_rfcard_t57m1, on the QRM1 writer with its own open, read, buzzer and
        /// close members.
        /// </summary>
        public bool issue_rfcard_qrm1(IssueRFCard_Handler i, JObject data)
        {
            if (_qrm1.OpenUSBQRM1 != 0)
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_error_not_connect", "");
                }
                return false;
            }

            String oldCard = _qrm1.ReadCardQRM1;
            if (String.IsNullOrEmpty(oldCard))
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_error_unknown_card", "");
                }
                return false;
            }

            i((string)data["cardData"]);

            String st0 = _qrm1.ReadCardQRM1;
            if (String.IsNullOrEmpty(st0))
            {
                System.Threading.Thread.Sleep(500);
                st0 = _qrm1.ReadCardQRM1;
            }

            if (String.IsNullOrEmpty(st0) || st0.IndexOf("|T15|") != -1)
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_write_error", "");
                }
                return false;
            }
            _qrm1.get_BuzzerQRM1(20);
            var closeResult = _qrm1.CloseUSBQRM1;

            JObject jmsg = new JObject();
            jmsg["type"] = "report_issue_rf";
            jmsg["serialNum"] = data["serialNum"];
            jmsg["hotelId"] = data["hotelId"];
            jmsg["userRoomId"] = data["userRoomId"];
            jmsg["oldCardData"] = oldCard;
            jmsg["cardData"] = st0;
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(jmsg);

            if (OnInfo != null)
            {
                OnInfo("issue_write_success", "");
            }

            return true;
        }

        /// <summary>
        /// Writes a card through the Bluetooth sender. It connects to mac, reads the old data with
        /// readCommand, sends cardData, optionally sends verifyWriteCmd, reads again, then reports
        /// all three results. Each failure closes the port with CloseCom(true), raises OnInfo with
        /// getErrorMsg text and returns false.
        /// </summary>
        private bool issue_bluetooth_card(JObject args)
        {
            Common.Debug(args.ToString());

            BluetoothComHelp bluetoothHelp = BluetoothComHelp.Instance;
            if (!bluetoothHelp.Connect((string)args["mac"]))
            {
                if (OnInfo != null)
                {
                    OnInfo("sender_connect_error", "");
                }
                return false;
            }

            string oldCardData = "";
            // A non-zero ret is an error code, turned into text by getErrorMsg.
            int ret = bluetoothHelp.GetCardString((string)args["readCommand"], ref oldCardData);
            if (ret != 0)
            {
                bluetoothHelp.CloseCom(true);
                if (OnInfo != null)
                {
                    OnInfo("sender_read_error", getErrorMsg(ret));
                }
                return false;
            }

            string verifyData = "";
            // verifyData holds the sender's reply to the write. It is overwritten by the reply to
            // verifyWriteCmd when that key exists.
            ret = bluetoothHelp.SendCardString((string)args["cardData"], ref verifyData);
            if (ret != 0)
            {
                bluetoothHelp.CloseCom(true);
                if (OnInfo != null)
                {
                    OnInfo("issue_write_error", getErrorMsg(ret));
                }
                return false;
            }

            if (args.Property("verifyWriteCmd") != null)
            {
                ret = bluetoothHelp.SendCardString((string)args["verifyWriteCmd"], ref verifyData);
                if (ret != 0)
                {
                    bluetoothHelp.CloseCom(true);
                    if (OnInfo != null)
                    {
                        OnInfo("issue_write_error", getErrorMsg(ret));
                    }
                    return false;
                }
            }

            string verifyReadData = "";
            // The same readCommand is used again to read the card after the write.
            ret = bluetoothHelp.GetCardString((string)args["readCommand"], ref verifyReadData);
            if (ret != 0)
            {
                bluetoothHelp.CloseCom(true);
                if (OnInfo != null)
                {
                    OnInfo("sender_read_error", getErrorMsg(ret));
                }
                return false;
            }

            // The report carries the old data, the last write reply and the re-read data; the
            // server receives them and nothing here compares them.
            JObject jmsg = new JObject();
            jmsg["type"] = "report_issue_bluetooth";
            jmsg["serialNum"] = ((string)args["serialNum"]).ToString();
            jmsg["hotelId"] = args["hotelId"];
            jmsg["userRoomId"] = args["userRoomId"];
            jmsg["mac"] = ((string)args["mac"]).ToString();
            jmsg["oldCardData"] = oldCardData;
            jmsg["verifyData"] = verifyData;
            jmsg["cardData"] = verifyReadData;
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(jmsg);

            if (OnInfo != null)
            {
                OnInfo("issue_write_success", "");
            }

            return true;
        }

        /// <summary>
        /// Reads a card over Bluetooth and always reports, even on failure. The report starts as an
        /// error with empty cardData and becomes error false only after both the read and the
        /// verifyReadCmd exchange return 0.
        /// </summary>
        private bool read_btcard(JObject args)
        {
            JObject jmsg = new JObject();
            jmsg["type"] = "report_read_card";
            jmsg["webId"] = ((string)args["webId"]).ToString();
            jmsg["isCancel"] = args["isCancel"];
            jmsg["mac"] = ((string)args["mac"]).ToString();
            jmsg["cardData"] = "";
            jmsg["error"] = true;

            bool ret = false;

            BluetoothComHelp bluetoothHelp = BluetoothComHelp.Instance;
            Common.Debug("Connecting...");
            if (bluetoothHelp.Connect((string)args["mac"]))
            {
                Common.Debug("Connected");
                string cardData = "";
                Common.Debug("Start Get CardString");
                // deviceCommand selects what the sender reads.
                int errCode = bluetoothHelp.GetCardString((string)args["deviceCommand"], ref cardData);
                Common.Debug("End Get CardString");
                if (errCode == 0)
                {
                    // cardData is filled after the first read, even if the verify step fails
                    // later.
                    jmsg["cardData"] = cardData;

                    string verifyData = "";
                    Common.Debug("Start Get VerifyData");
                    errCode = bluetoothHelp.SendCardString((string)args["verifyReadCmd"], ref verifyData);
                    Common.Debug("End Get VerifyData");
                    if (errCode == 0)
                    {
                        jmsg["verifyData"] = verifyData;
                        jmsg["error"] = false;
                        ret = true;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("sender_read_error", getErrorMsg(errCode));
                        }
                    }
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("sender_read_error", getErrorMsg(errCode));
                    }
                }
            }
            else
            {
                if (OnInfo != null)
                {
                    OnInfo("sender_connect_error", "");
                }
            }
            // The report is sent on every path, so the web side learns the outcome for its webId.
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(jmsg);

            return ret;
        }

        /// <summary>
        /// Sends deviceCommand as the clear operation. Success needs ret 0. Once connected, the
        /// port is closed in both outcomes.
        /// </summary>
        private bool clear_btcard(JObject args)
        {
            Common.Debug(args.ToString());
            BluetoothComHelp bluetoothHelp = BluetoothComHelp.Instance;
            if (!bluetoothHelp.Connect((string)args["mac"]))
            {
                if (OnInfo != null)
                {
                    OnInfo("sender_connect_error", "");
                }
                return false;
            }

            string oldCardData = "";
            int ret = bluetoothHelp.SendCardString((string)args["deviceCommand"], ref oldCardData);
            if (ret != 0)
            {
                bluetoothHelp.CloseCom(true);
                if (OnInfo != null)
                {
                    OnInfo("clear_card_error", getErrorMsg(ret));
                }
                return false;
            }

            bluetoothHelp.CloseCom(true);

            if (OnInfo != null)
            {
                OnInfo("clear_card_success", "");
            }

            return true;
        }

        /// <summary>
        /// Reads with the T57M1 device and reports whatever happened. mac is left empty because no
        /// Bluetooth device is involved.
        /// </summary>
        private bool read_rfcard_t57m1(JObject data)
        {
            JObject jmsg = new JObject();
            jmsg["type"] = "report_read_card";
            jmsg["webId"] = ((string)data["webId"]).ToString();
            jmsg["isCancel"] = data["isCancel"];
            jmsg["cardData"] = "";
            jmsg["error"] = true;
            jmsg["mac"] = "";

            bool ret = false;

            Common.Debug("OpenUSB");
            // Open and read as in the issue flow. Buzzer and close run only when a card was read.
            if (_t57m1.OpenUSB57M1 == 0)
            {
                Common.Debug("Opened, ReadCard...");
                String cardData = _t57m1.ReadCard57M1;
                if (!String.IsNullOrEmpty(cardData))
                {
                    Common.Debug("Reading Completed");
                    _t57m1.get_Buzzer57M1(20);
                    var closeResult = _t57m1.CloseUSB57M1;
                    Common.Debug("Closed");
                    jmsg["cardData"] = cardData;
                    jmsg["error"] = false;
                    ret = true;
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_error_unknown_card", "");
                    }
                }
            }
            else
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_error_not_connect", "");
                }
            }
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(jmsg);

            return ret;
        }

        /// <summary>
        /// Erases only when a card can be read first, and returns true after the erase call.
        /// </summary>
        private bool clear_rfcard_t57m1()
        {
            if (_t57m1.OpenUSB57M1 == 0)
            {
                String oldCard = _t57m1.ReadCard57M1;
                if (!String.IsNullOrEmpty(oldCard))
                {
                    var eraseResult = _t57m1.EraseCard57M1;
                    _t57m1.get_Buzzer57M1(20);
                    var closeResult = _t57m1.CloseUSB57M1;

                    if (OnInfo != null)
                    {
                        OnInfo("clear_card_success", "");
                    }
                    return true;
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_error_unknown_card", "");
                    }
                }
            }
            else
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_error_not_connect", "");
                }
            }

            return false;
        }

        /// <summary>
        /// Same read-and-report flow as read_rfcard_t57m1, on the QRM1 device.
        /// </summary>
        private bool read_rfcard_qrm1(JObject data)
        {
            JObject jmsg = new JObject();
            jmsg["type"] = "report_read_card";
            jmsg["webId"] = ((string)data["webId"]).ToString();
            jmsg["isCancel"] = data["isCancel"];
            jmsg["cardData"] = "";
            jmsg["error"] = true;
            jmsg["mac"] = "";

            bool ret = false;

            if (_qrm1.OpenUSBQRM1 == 0)
            {
                String cardData = _qrm1.ReadCardQRM1;
                if (!String.IsNullOrEmpty(cardData))
                {
                    _qrm1.get_BuzzerQRM1(20);
                    var closeResult = _qrm1.CloseUSBQRM1;
                    jmsg["cardData"] = cardData;
                    jmsg["error"] = false;
                    ret = true;
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_error_unknown_card", "");
                    }
                }
            }
            else
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_error_not_connect", "");
                }
            }
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(jmsg);

            return ret;
        }

        /// <summary>
        /// Same erase flow as clear_rfcard_t57m1, on the QRM1 device.
        /// </summary>
        private bool clear_rfcard_qrm1()
        {
            if (_qrm1.OpenUSBQRM1 == 0)
            {
                String oldCard = _qrm1.ReadCardQRM1;
                if (!String.IsNullOrEmpty(oldCard))
                {
                    var eraseResult = _qrm1.EraseCardQRM1;
                    _qrm1.get_BuzzerQRM1(20);
                    var closeResult = _qrm1.CloseUSBQRM1;

                    if (OnInfo != null)
                    {
                        OnInfo("clear_card_success", "");
                    }
                    return true;
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_error_unknown_card", "");
                    }
                }
            }
            else
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_error_not_connect", "");
                }
            }

            return false;
        }

        /// <summary>
        /// Prepares the per-area folder and database for a non-empty policeAreaName and reports
        /// their paths back with the request's webId. policeInit returns an empty string for an
        /// invalid name or any setup error, which is reported as Init failure.
        /// </summary>
        private bool police_init(JObject data)
        {
            JObject jmsg = new JObject();
            jmsg["type"] = "report_police_init";
            jmsg["webId"] = ((string)data["webId"]).ToString();
            jmsg["error"] = true;
            jmsg["msg"] = "";
            jmsg["dbPath"] = "";
            jmsg["imgPath"] = "";

            bool ret = false;

            if (data.Property("policeAreaName") != null && !string.IsNullOrEmpty((string)data["policeAreaName"]))
            {
                string policeAreaName = (string)data["policeAreaName"];
                string rel = policeInit(policeAreaName);
                if (rel.Length > 0)
                {
                    jmsg["error"] = false;
                    ret = true;
                    // dbPath and imgPath match the layout policeInit creates: police.dat and the
                    // pic folder inside the area folder.
                    jmsg["dbPath"] = rel + "police.dat";
                    jmsg["imgPath"] = rel + "pic\\";
                }
                else
                {
                    jmsg["msg"] = "Init failure";
                }
            }
            else
            {
                jmsg["msg"] = "Wrong area name";
            }


            // The report is sent whether or not setup succeeded.
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(jmsg);

            return ret;
        }

        /// <summary>
        /// Stores one guest record in the area database. It may download the guest photo into the
        /// area's pic folder, saves stageId to the config, then inserts or updates the guestinfo
        /// row keyed by SourceID with only the fields present in guestInfo. Errors outside the
        /// photo step go into msg, and the report is always sent.
        /// </summary>
        private bool police_set_guestinfo(JObject data)
        {
            JObject jmsg = new JObject();
            jmsg["type"] = "report_police_set_guestinfo";
            jmsg["error"] = true;
            jmsg["msg"] = "";
            // stageId stays empty in the report unless a stageId was saved to the config.
            jmsg["stageId"] = "";

            bool ret = false;
            try
            {
                if (data.Property("policeAreaName") != null && !string.IsNullOrEmpty((string)data["policeAreaName"]))
                {
                    string policeAreaName = (string)data["policeAreaName"];
                    string rel = policeInit(policeAreaName);
                    if (rel.Length > 0)
                    {
                        // -1 means no photo length is known. PhotoLen is written only when the
                        // download completed.
                        long length = -1;
                        // The photo step needs both guestPic, a URL, and guestIdNo.
                        if (data.Property("guestPic") != null && !string.IsNullOrEmpty((string)data["guestPic"]) && data.Property("guestIdNo") != null && !string.IsNullOrEmpty((string)data["guestIdNo"]))
                        {
                            string guestPic = (string)data["guestPic"];
                            string guestIdNo = (string)data["guestIdNo"];
                            // Any failure in the photo step is absorbed by the empty catch below,
                            // and the record is still written.
                            try
                            {
                                using Stream picStream = ((HttpWebResponse)((HttpWebRequest)HttpWebRequest.Create(guestPic)).GetResponse()).GetResponseStream();

                                using MemoryStream memoryStream = new MemoryStream();
                                byte[] picBuffer = new byte[1024];
                                int i;
                                // The whole response is copied into memory, so its length and
                                // first bytes can be checked before the file is written.
                                while ((i = picStream.Read(picBuffer, 0, picBuffer.Length)) > 0)
                                {
                                    memoryStream.Write(picBuffer, 0, i);
                                }

                                memoryStream.Position = 0;
                                length = memoryStream.Length;

                                string extName = "";
                                byte[] buffer = new byte[2];
                                memoryStream.Read(buffer, 0, buffer.Length);

                                // The first two bytes, read big-endian, choose the file extension.
                                // An unmatched value leaves the file name without an extension.
                                int Label = (buffer[0] << 8) | buffer[1];
                                switch (Label)
                                {
                                    case 0xffd8://JPG   
                                        extName = ".jpg";
                                        break;
                                    case 0x4749://GIF   
                                        extName = ".gif";
                                        break;
                                    case 0x424D://BMP   
                                        extName = ".bmp";
                                        break;
                                    case 0x8950://PNG   
                                        extName = ".png";
                                        break;
                                }

                                // Both paths are normalised with GetFullPath. A guestIdNo that
                                // resolves outside the pic folder, for example through ..
                                // segments, throws. The catch below absorbs it, so the record is
                                // still written with PhotoLen but without a photo file.
                                string picDir = Path.GetFullPath(rel + "pic\\");
                                string picFile = Path.GetFullPath(picDir + guestIdNo + extName);
                                if (!picFile.StartsWith(picDir, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new ArgumentException("Invalid guestIdNo: " + guestIdNo);
                                }

                                using Stream outStream = new FileStream(picFile, FileMode.Create);
                                // Rewound to copy from the first byte, since the extension check
                                // already read two bytes.
                                memoryStream.Seek(0, SeekOrigin.Begin);
                                while ((i = memoryStream.Read(picBuffer, 0, picBuffer.Length)) > 0)
                                {
                                    outStream.Write(picBuffer, 0, i);
                                }

                                memoryStream.Close();
                                picStream.Close();
                                outStream.Close();
                            }
                            catch
                            {

                            }
                        }

                        // Without guestInfo nothing is written and the result stays false. The
                        // cast throws if guestInfo is not an object, which lands in the outer
                        // catch.
                        if (data.Property("guestInfo") != null)
                        {
                            JObject guestInfo = (JObject)data["guestInfo"];

                            // When the config loads, stageId is saved and echoed in the report.
                            // PoliceReadied later reports it as lastStageId.
                            if (data.Property("stageId") != null && !string.IsNullOrEmpty((string)data["stageId"]))
                            {
                                Config config = Common.LoadConfig();
                                if (config != null)
                                {
                                    jmsg["stageId"] = ((string)data["stageId"]).ToString();
                                    config.LastStageId = ((string)data["stageId"]).ToString();
                                    Common.SaveConfig(config);
                                }
                            }

                            // Without a non-empty SourceID nothing is written, because rows are
                            // matched by it.
                            if (guestInfo.Property("SourceID") != null && !string.IsNullOrEmpty((string)guestInfo["SourceID"]))
                            {
                                string sourceid = (string)guestInfo["SourceID"];

                                bool isExist = false;
                                string dbPath = rel + "police.dat";

                                using SQLiteConnection _conn = new SQLiteConnection(string.Format("Data Source={0};Version=3;", dbPath));
                                // This local connection shadows the _conn field within the block
                                // and is disposed when the block ends.
                                _conn.Open();
                                SQLiteCommand sqlCommand = new SQLiteCommand(_conn);

                                // Existence check: limit 0,1 reads at most one row.
                                sqlCommand.CommandText = "select id from guestinfo where SourceID=@SourceID limit 0,1";
                                sqlCommand.Parameters.Add("SourceID", DbType.String).Value = sourceid;
                                DbDataReader dr = sqlCommand.ExecuteReader();
                                if (dr.Read())
                                {
                                    isExist = true;
                                }
                                sqlCommand.Dispose();
                                dr.Close();

                                // A fresh command. Each present field becomes a parameter named
                                // exactly like its column, so the column lists below are built
                                // from the parameter names.
                                sqlCommand = new SQLiteCommand(_conn);

                                // The length is stored as text, like every column in guestinfo.
                                if (length >= 0)
                                    sqlCommand.Parameters.Add("PhotoLen", DbType.String).Value = length.ToString();

                                if (guestInfo.Property("PERSONTYPE") != null)
                                    sqlCommand.Parameters.Add("PERSONTYPE", DbType.String).Value = (string)guestInfo["PERSONTYPE"];

                                if (guestInfo.Property("DAYID") != null)
                                    sqlCommand.Parameters.Add("DAYID", DbType.String).Value = (string)guestInfo["DAYID"];

                                if (guestInfo.Property("Accnt") != null)
                                    sqlCommand.Parameters.Add("Accnt", DbType.String).Value = (string)guestInfo["Accnt"];

                                if (guestInfo.Property("X_SN") != null)
                                    sqlCommand.Parameters.Add("X_SN", DbType.String).Value = (string)guestInfo["X_SN"];

                                if (guestInfo.Property("M_FN") != null)
                                    sqlCommand.Parameters.Add("M_FN", DbType.String).Value = (string)guestInfo["M_FN"];

                                if (guestInfo.Property("uName") != null)
                                    sqlCommand.Parameters.Add("uName", DbType.String).Value = (string)guestInfo["uName"];

                                if (guestInfo.Property("Sex") != null)
                                    sqlCommand.Parameters.Add("Sex", DbType.String).Value = (string)guestInfo["Sex"];

                                if (guestInfo.Property("Nation") != null)
                                    sqlCommand.Parameters.Add("Nation", DbType.String).Value = (string)guestInfo["Nation"];

                                if (guestInfo.Property("P_NATIONAL") != null)
                                    sqlCommand.Parameters.Add("P_NATIONAL", DbType.String).Value = (string)guestInfo["P_NATIONAL"];

                                if (guestInfo.Property("BirthDay") != null)
                                    sqlCommand.Parameters.Add("BirthDay", DbType.String).Value = (string)guestInfo["BirthDay"];

                                if (guestInfo.Property("Credentials") != null)
                                    sqlCommand.Parameters.Add("Credentials", DbType.String).Value = (string)guestInfo["Credentials"];

                                if (guestInfo.Property("CredentialsNo") != null)
                                    sqlCommand.Parameters.Add("CredentialsNo", DbType.String).Value = (string)guestInfo["CredentialsNo"];

                                if (guestInfo.Property("VISA_T") != null)
                                    sqlCommand.Parameters.Add("VISA_T", DbType.String).Value = (string)guestInfo["VISA_T"];

                                if (guestInfo.Property("VISA_NO") != null)
                                    sqlCommand.Parameters.Add("VISA_NO", DbType.String).Value = (string)guestInfo["VISA_NO"];

                                if (guestInfo.Property("PASS_DATE") != null)
                                    sqlCommand.Parameters.Add("PASS_DATE", DbType.String).Value = (string)guestInfo["PASS_DATE"];

                                if (guestInfo.Property("STAY_DATE") != null)
                                    sqlCommand.Parameters.Add("STAY_DATE", DbType.String).Value = (string)guestInfo["STAY_DATE"];

                                if (guestInfo.Property("SignDepartment") != null)
                                    sqlCommand.Parameters.Add("SignDepartment", DbType.String).Value = (string)guestInfo["SignDepartment"];

                                if (guestInfo.Property("Enterdate") != null)
                                    sqlCommand.Parameters.Add("Enterdate", DbType.String).Value = (string)guestInfo["Enterdate"];

                                if (guestInfo.Property("EnterPort") != null)
                                    sqlCommand.Parameters.Add("EnterPort", DbType.String).Value = (string)guestInfo["EnterPort"];

                                if (guestInfo.Property("ReceiveUnit") != null)
                                    sqlCommand.Parameters.Add("ReceiveUnit", DbType.String).Value = (string)guestInfo["ReceiveUnit"];

                                if (guestInfo.Property("Come") != null)
                                    sqlCommand.Parameters.Add("Come", DbType.String).Value = (string)guestInfo["Come"];

                                if (guestInfo.Property("Gotow") != null)
                                    sqlCommand.Parameters.Add("Gotow", DbType.String).Value = (string)guestInfo["Gotow"];

                                if (guestInfo.Property("Reason") != null)
                                    sqlCommand.Parameters.Add("Reason", DbType.String).Value = (string)guestInfo["Reason"];

                                if (guestInfo.Property("City") != null)
                                    sqlCommand.Parameters.Add("City", DbType.String).Value = (string)guestInfo["City"];

                                if (guestInfo.Property("RoomNo") != null)
                                    sqlCommand.Parameters.Add("RoomNo", DbType.String).Value = (string)guestInfo["RoomNo"];

                                if (guestInfo.Property("Pym") != null)
                                    sqlCommand.Parameters.Add("Pym", DbType.String).Value = (string)guestInfo["Pym"];

                                if (guestInfo.Property("Credit_Code") != null)
                                    sqlCommand.Parameters.Add("Credit_Code", DbType.String).Value = (string)guestInfo["Credit_Code"];

                                if (guestInfo.Property("Credit_No") != null)
                                    sqlCommand.Parameters.Add("Credit_No", DbType.String).Value = (string)guestInfo["Credit_No"];

                                if (guestInfo.Property("ROut_Time") != null)
                                    sqlCommand.Parameters.Add("ROut_Time", DbType.String).Value = (string)guestInfo["ROut_Time"];

                                if (guestInfo.Property("RIn_Time") != null)
                                    sqlCommand.Parameters.Add("RIn_Time", DbType.String).Value = (string)guestInfo["RIn_Time"];

                                if (guestInfo.Property("Address") != null)
                                    sqlCommand.Parameters.Add("Address", DbType.String).Value = (string)guestInfo["Address"];

                                if (guestInfo.Property("GroupName") != null)
                                    sqlCommand.Parameters.Add("GroupName", DbType.String).Value = (string)guestInfo["GroupName"];

                                if (guestInfo.Property("Photo") != null)
                                    sqlCommand.Parameters.Add("Photo", DbType.String).Value = (string)guestInfo["Photo"];

                                if (guestInfo.Property("Memo") != null)
                                    sqlCommand.Parameters.Add("Memo", DbType.String).Value = (string)guestInfo["Memo"];

                                if (guestInfo.Property("SendInfo") != null)
                                    sqlCommand.Parameters.Add("SendInfo", DbType.String).Value = (string)guestInfo["SendInfo"];

                                if (guestInfo.Property("Send_Time") != null)
                                    sqlCommand.Parameters.Add("Send_Time", DbType.String).Value = (string)guestInfo["Send_Time"];

                                if (guestInfo.Property("Sta") != null)
                                    sqlCommand.Parameters.Add("Sta", DbType.String).Value = (string)guestInfo["Sta"];

                                if (guestInfo.Property("sType") != null)
                                    sqlCommand.Parameters.Add("sType", DbType.String).Value = (string)guestInfo["sType"];

                                // With no fields and no photo length there is nothing to write,
                                // and ret stays false.
                                if (sqlCommand.Parameters.Count > 0)
                                {
                                    // For an update the SET list is built before SourceID is
                                    // added, so SourceID appears only in WHERE. With uName and
                                    // Sex: update guestinfo set uName=@uName,Sex=@Sex where
                                    // SourceID=@SourceID.
                                    if (isExist)
                                    {
                                        int i = 0;
                                        string[] sets = new string[sqlCommand.Parameters.Count];
                                        foreach (SQLiteParameter para in sqlCommand.Parameters)
                                        {
                                            sets[i] = string.Format("{0}=@{1}", para.ParameterName, para.ParameterName);
                                            ++i;
                                        }
                                        sqlCommand.Parameters.Add("SourceID", DbType.String).Value = sourceid;
                                        sqlCommand.CommandText = string.Format("update guestinfo set {0} where SourceID=@SourceID", string.Join(",", sets));
                                    }
                                    else
                                    {
                                        // For an insert SourceID is added first, so it joins the
                                        // column list, as in insert into guestinfo
                                        // (uName,Sex,SourceID) values (@uName,@Sex,@SourceID).
                                        sqlCommand.Parameters.Add("SourceID", DbType.String).Value = sourceid;
                                        int i = 0;
                                        string[] k1 = new string[sqlCommand.Parameters.Count];
                                        string[] k2 = new string[sqlCommand.Parameters.Count];
                                        foreach (SQLiteParameter para in sqlCommand.Parameters)
                                        {
                                            k1[i] = para.ParameterName;
                                            k2[i] = "@" + para.ParameterName;
                                            ++i;
                                        }
                                        sqlCommand.CommandText = string.Format("insert into guestinfo ({0}) values ({1})", string.Join(",", k1), string.Join(",", k2));
                                    }
                                    sqlCommand.ExecuteNonQuery();
                                    sqlCommand.Dispose();
                                    _conn.Close();

                                    // Success is set only after the statement has run.
                                    jmsg["error"] = false;
                                    ret = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        jmsg["msg"] = "Init failure";
                    }
                }
                else
                {
                    jmsg["msg"] = "Wrong area name";
                }
            }
            catch (Exception e)
            {
                // The full exception text goes into the report's msg.
                jmsg["msg"] = e.ToString();
            }

            {
                // The report is sent whatever the outcome.
                Thread reportThread = new Thread(new ParameterizedThreadStart(report));
                reportThread.IsBackground = true;
                reportThread.Start(jmsg);

                return ret;
            }
        }

        /// <summary>
        /// Returns the area folder path, ending in a backslash, under the application's police
        /// folder. It creates the pic subfolder and the guestinfo database when they are missing.
        /// It returns an empty string when the name fails validation or any step throws.
        /// </summary>
        private string policeInit(string areaName)
        {
            // One to 20 letters, digits or underscores, so the name cannot add path separators or
            // dots to the folder path.
            if (!Regex.Match(areaName, "^[0-9a-zA-Z_]{1,20}$").Success)
            {
                return "";
            }
            try
            {
                // Built from the executable's folder, so the data does not depend on the current
                // directory.
                string rel = System.Windows.Forms.Application.StartupPath + "\\police\\" + areaName + "\\";

                string picPath = rel + "pic\\";
                if (!Directory.Exists(picPath))
                {
                    Directory.CreateDirectory(picPath);

                    // Checked again after creating, so a silent failure becomes an exception and
                    // an empty result.
                    if (!Directory.Exists(picPath))
                    {
                        throw new Exception("Create folder failure: " + picPath);
                    }
                }

                string dbPath = rel + "police.dat";
                // The table is created only together with a new file. An existing file is used as
                // it is.
                if (!File.Exists(dbPath))
                {
                    SQLiteConnection.CreateFile(dbPath);

                    SQLiteConnection _conn = new SQLiteConnection(string.Format("Data Source={0};Version=3;", dbPath));
                    _conn.Open();

                    // All columns are text with empty defaults. Their names match the parameter
                    // names police_set_guestinfo adds, and that method builds its SQL from those
                    // names.
                    SQLiteCommand command = new SQLiteCommand("" +
                    "create table guestinfo(" +
                    "    [id] integer PRIMARY KEY autoincrement NOT NULL," +
                    "    [PERSONTYPE] varchar(500) NOT NULL DEFAULT ''," +
                    "    [DAYID] varchar(500) NOT NULL DEFAULT ''," +
                    "    [SourceID] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Accnt] varchar(500) NOT NULL DEFAULT ''," +
                    "    [X_SN] varchar(500) NOT NULL DEFAULT ''," +
                    "    [M_FN] varchar(500) NOT NULL DEFAULT ''," +
                    "    [uName] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Sex] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Nation] varchar(500) NOT NULL DEFAULT ''," +
                    "    [P_NATIONAL] varchar(500) NOT NULL DEFAULT ''," +
                    "    [BirthDay] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Credentials] varchar(500) NOT NULL DEFAULT ''," +
                    "    [CredentialsNo] varchar(500) NOT NULL DEFAULT ''," +
                    "    [VISA_T] varchar(500) NOT NULL DEFAULT ''," +
                    "    [VISA_NO] varchar(500) NOT NULL DEFAULT ''," +
                    "    [PASS_DATE] varchar(500) NOT NULL DEFAULT ''," +
                    "    [STAY_DATE] varchar(500) NOT NULL DEFAULT ''," +
                    "    [SignDepartment] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Enterdate] varchar(500) NOT NULL DEFAULT ''," +
                    "    [EnterPort] varchar(500) NOT NULL DEFAULT ''," +
                    "    [ReceiveUnit] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Come] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Gotow] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Reason] varchar(500) NOT NULL DEFAULT ''," +
                    "    [City] varchar(500) NOT NULL DEFAULT ''," +
                    "    [RoomNo] varchar(500) NOT NULL DEFAULT ''," +
                    "    [PhotoLen] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Pym] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Credit_Code] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Credit_No] varchar(500) NOT NULL DEFAULT ''," +
                    "    [ROut_Time] varchar(500) NOT NULL DEFAULT ''," +
                    "    [RIn_Time] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Address] varchar(500) NOT NULL DEFAULT ''," +
                    "    [GroupName] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Photo] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Memo] varchar(500) NOT NULL DEFAULT ''," +
                    "    [SendInfo] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Send_Time] varchar(500) NOT NULL DEFAULT ''," +
                    "    [Sta] varchar(500) NOT NULL DEFAULT ''," +
                    "    [sType] varchar(500) NOT NULL DEFAULT ''" +
                    ");"
                    , _conn);
                    command.ExecuteNonQuery();

                    command.Dispose();
                    _conn.Close();

                    // The file is checked again, so a missing result turns into an empty return
                    // through the catch.
                    if (!File.Exists(dbPath))
                    {
                        throw new Exception("Create file failure: " + dbPath);
                    }
                }
                return rel;
            }
            catch
            {

            }
            // Reached only through the catch. Callers treat the empty string as failure.
            return "";
        }

        /// <summary>
        /// Reads an ID card through CVRUtil.getIdcardInfo and always reports. errorNo in the report
        /// starts at 1, then becomes 0 on success or the reader's error number on failure. apiFlag
        /// is echoed when present.
        /// </summary>
        private bool read_idcard(JObject data)
        {
            JObject jmsg = new JObject();
            jmsg["type"] = "report_read_idcard";
            jmsg["webId"] = ((string)data["webId"]).ToString();
            if (data.Property("apiFlag") != null)
            {
                jmsg["apiFlag"] = ((string)data["apiFlag"]).ToString();
            }
            // cardData stays null in the report unless the read succeeds.
            jmsg["cardData"] = null;
            jmsg["error"] = true;
            jmsg["errorNo"] = 1;

            JObject cardData = new JObject();
            int errorNo = 0;
            bool ret = uclbrt.CVRUtil.getIdcardInfo(ref cardData, ref errorNo);
            if (ret)
            {
                jmsg["cardData"] = cardData;
                jmsg["error"] = false;
                jmsg["errorNo"] = 0;
            }
            else
            {
                jmsg["errorNo"] = errorNo;
            }
            Thread reportThread = new Thread(new ParameterizedThreadStart(report));
            reportThread.IsBackground = true;
            reportThread.Start(jmsg);

            return ret;
        }

        /// <summary>
        /// Thread entry for every report. Each runs on its own background thread, so the caller is
        /// not held up by the socket call. The argument must be a JObject.
        /// </summary>
        private void report(object data)
        {
            SocketHelp.Instance.Report((JObject)data);
        }

        /// <summary>
        /// Builds a QR bitmap from hex text. Spaces are removed and each two characters become one
        /// byte; for input 0A 1B the bytes are 0x0A and 0x1B.
        /// </summary>
        private Bitmap get_qrcode(String data)
        {
            data = data.Replace(" ", "");
            // A trailing odd character is dropped by the halving.
            int len = data.Length / 2;
            byte[] b = new byte[len];
            for (int i = 0; i < len; ++i)
            {
                // Base-16 parse; anything that is not hex throws, which fails the print.
                b[i] = Convert.ToByte(data.Substring(i * 2, 2), 16);
            }

            // ISO-8859-1 maps each byte to the character with the same value, so the QR payload
            // carries the raw bytes. Low error correction keeps the symbol small.
            QrCode qc = new QrEncoder(ErrorCorrectionLevel.L).Encode(Encoding.GetEncoding("iso-8859-1").GetString(b));

            // Ten pixels per module with no quiet zone, so the bitmap side is the module count
            // times 10; 25 modules give 250 pixels.
            var renderer = new GraphicsRenderer(new FixedModuleSize(10, QuietZoneModules.Zero), Brushes.Black, Brushes.White);

            var size = renderer.SizeCalculator.GetSize(qc.Matrix.Width);

            // The caller owns and disposes the returned bitmap; each typesetter holds it in a
            // using declaration.
            Bitmap img = new Bitmap(size.CodeWidth, size.CodeWidth);
            using Graphics gt = Graphics.FromImage(img);

            renderer.Draw(gt, qc.Matrix, new Point(0, 0));

            return img;
        }

        /// <summary>
        /// Switches Lang to the job's language. Underscore and hyphen forms are both accepted. Any
        /// other value, or a missing lang key, leaves the current language.
        /// </summary>
        void setWebLang(JObject args)
        {
            if (args.Property("lang") != null)
            {
                switch (((string)args["lang"]).ToString())
                {
                    case "zh_cn":
                    case "zh-cn":
                        Lang.SetLang("zh-CN");
                        break;
                    case "zh_tw":
                    case "zh-tw":
                        Lang.SetLang("zh-TW");
                        break;
                    case "en_us":
                    case "en-us":
                        Lang.SetLang("en-US");
                        break;
                    case "ja_jp":
                    case "ja-jp":
                        Lang.SetLang("ja-JP");
                        break;
                }
            }
        }

        /// <summary>
        /// Turns a device error code into short text for OnInfo. Codes not listed come back as the
        /// number itself.
        /// </summary>
        string getErrorMsg(int errNo)
        {
            switch (errNo){
                case 1:
                    return "Timeout or exception";
                case 21:
                    return "Package length error";
                case 22:
                    return "Package start error";
                case 23:
                    return "Data length error";
                case 24:
                    return "Package check error";
                case 3:
                    return "Unknown status";
                case 4:
                    return "0xEE";
                case 5:
                    return "0x0B";
                case 6:
                    return "0x0C";
                case 7:
                    return "0x0D";
                case 8:
                    return "0x0F";
                case 9:
                    return "0xFF";
                default:
                    return errNo.ToString();
            }
        }
    }

    /// <summary>
    /// Typesetter contract: draw onto page unless is_prepare is set, and return the end y in
    /// document units.
    /// </summary>
    public delegate int PrintTypesetting_Handler(Graphics page, JObject args, bool is_prepare);
    /// <summary>
    /// Variant that also receives the page settings, for layouts that place content from the
    /// printable area.
    /// </summary>
    public delegate int PrintTypesettingExt_Handler(PageSettings pageSetting, Graphics page, JObject args, bool is_prepare);
    public delegate void ShowInfo_Handler(string key, string message);
    /// <summary>
    /// Returns the print outcome used as the job's result.
    /// </summary>
    public delegate bool ShowPrintPreview_Handler(PrintDocument document);
    public delegate void ShakePrintPreview_Handler();
    /// <summary>
    /// Performs the raw card write. The issue routines judge success by reading the card back.
    /// </summary>
    public delegate void IssueRFCard_Handler(string cardData);
    public delegate void SocketError_Handler(SocketError err);
    public delegate void LoginSuccess_Handler(string token);
    public delegate void UserOffline_Handler(string ip, string time);
}
