/*
 * Checks MessageProcess's typesetting methods by binding each by name to a delegate and drawing
 * into an in-memory bitmap. The QR test reads pixels where the code must begin. The order test
 * checks that a second room makes the returned height larger. The language test reads one label in
 * four cultures.
 */
using System.Drawing;
using System.Drawing.Printing;
using Newtonsoft.Json.Linq;
using uclbrt;
using Xunit;

namespace client_tordenex.Tests
{
    public class PrintTests
    {
        /// <summary>
        /// Hex content passed to the QR typesettings as card_data.
        /// </summary>
        private const string CardData = "48656C6C6F20636172642031323334";

        // The 58 mm QR card typesettings draw the hotel, a QR code of the card data and the labels.
        [Theory]
        [InlineData("print_tordenex_qrcode", 164)]
        [InlineData("print_qrmaster_room", 174)]
        [InlineData("print_qrmaster_master", 174)]
        public void QrCardTypesettingDrawsTheCode(string typesetting, int qrLeft)
        {
            // Newtonsoft's parser accepts the unquoted names and single-quoted strings used here.
            JObject args = JObject.Parse("{hotel_name:'Hotel',room_name:'101',guest_name:'Li',owner:'Li',start_time:'2026-12-14',end_time:'2026-12-15',"
                + "deposit_amount:'100',tips:'t',tips1:'t1',tips2:'t2',card_type:'1',lost:true,time_periods:'08-20',end_date:'2027-01-01',remark:'r',card_data:'" + CardData + "'}");
            // CreateDelegate binds the method named by typesetting on MessageProcess.Instance. It
            // throws if no method with the handler's signature has that name.
            var draw = (PrintTypesetting_Handler)System.Delegate.CreateDelegate(typeof(PrintTypesetting_Handler), MessageProcess.Instance, typesetting);
            using (Bitmap page = new Bitmap(600, 1200))
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                // Passing true asks for a measuring pass. The drawing pass that follows must
                // return the same value.
                int prepared = draw(g, args, true);
                Assert.Equal(prepared, draw(g, args, false));
                Assert.True(prepared > 72 + 270);
                // The finder pattern's corner is dark; left of the code the page stays white.
                Assert.Equal(Color.Black.ToArgb(), page.GetPixel(qrLeft + 2, 72 + 2).ToArgb());
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(qrLeft - 4, 72 + 2).ToArgb());
            }
        }

        // The order typesettings: one more room gives a taller page. x58 and A4 measure first
        // (is_prepare) and draw that height; x80 and 241x measure by drawing, on the paper their
        // print method sets (Mono leaves PrintableArea empty, so only the height is checked).
        [Theory]
        [InlineData("print_tordenex_order_x58", 0, 0)]
        [InlineData("print_tordenex_order_a4", 0, 0)]
        [InlineData("print_tordenex_order_x80", 315, 300)]
        [InlineData("print_tordenex_order_241x93", 949, 366)]
        [InlineData("print_tordenex_order_241x140", 949, 551)]
        [InlineData("print_tordenex_order_241x280", 949, 1102)]
        public void OrderTypesettingGrowsWithTheRooms(string typesetting, int paperWidth, int paperHeight)
        {
            JObject args = JObject.Parse("{hotel_name:'Hotel',guest_name:'Li',areacode:'+86',mobile:'13800000000',certificate_no:'110101',order_price:'200',discount_price:'0',"
                + "other_receive:'0',other_uncollecte:'0',remark:'r',tips1:'t1',tips2:'t2',paid:[{type:'0',name:'Cash',pay:'200'}],other_paid:[],refund:[{type:'3',name:'Cash',pay:'50'}],"
                + "rooms:[{name:'101',start_date:'2026-12-14',end_date:'2026-12-15',days:'1',price:'100'}]}");
            using (Bitmap page = new Bitmap(1000, 1000))
            using (Graphics g = Graphics.FromImage(page))
            {
                // Document units, 1/300 inch, set the scale the typesettings draw in.
                g.PageUnit = GraphicsUnit.Document;
                System.Func<int> draw = () =>
                {
                    // A zero paper width picks the handler that takes no page settings (x58 and
                    // A4). Its measuring and drawing results must match.
                    if (paperWidth == 0)
                    {
                        var t = (PrintTypesetting_Handler)System.Delegate.CreateDelegate(typeof(PrintTypesetting_Handler), MessageProcess.Instance, typesetting);
                        int prepared = t(g, args, true);
                        Assert.Equal(prepared, t(g, args, false));
                        return prepared;
                    }
                    // PaperSize takes hundredths of an inch. For example,
                    // print_tordenex_order_241x93 gets 949 by 366 on a fresh PrintDocument's
                    // default page settings.
                    PageSettings pageSetting = new PrintDocument().DefaultPageSettings;
                    pageSetting.PaperSize = new PaperSize("Custum", paperWidth, paperHeight);
                    var ext = (PrintTypesettingExt_Handler)System.Delegate.CreateDelegate(typeof(PrintTypesettingExt_Handler), MessageProcess.Instance, typesetting);
                    return ext(pageSetting, g, args, false);
                };
                int oneRoom = draw();
                ((JArray)args["rooms"]).Add(args["rooms"][0].DeepClone());
                Assert.True(draw() > oneRoom);
            }
        }

        // The culture names MessageProcess.setWebLang switches to.
        [Fact]
        public void LabelsComeInTheLanguageSet()
        {
            try
            {
                // Each pair is a culture name and the expected text of one room label in that
                // culture.
                foreach (var lang in new[] { new[] { "zh-CN", "房间" }, new[] { "zh-TW", "房間" }, new[] { "en-US", "Room" }, new[] { "ja-JP", "部屋" } })
                {
                    Lang.SetLang(lang[0]);
                    Assert.Equal(lang[1], Lang.GetString("print_tordenex_room_room_name"));
                }
            }
            finally
            {
                // Lang is set through a static call, so restoring zh-CN in finally keeps a failed
                // assertion from leaving other tests in another language.
                Lang.SetLang("zh-CN");
            }
        }
    }
}
