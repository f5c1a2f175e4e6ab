using System.Drawing;
using Newtonsoft.Json.Linq;
using uclbrt;
using Xunit;

namespace client_tordenex.Tests
{
    public class PrintTests
    {
        private const string CardData = "48656C6C6F20636172642031323334";

        // The 58 mm QR card typesettings draw the hotel, a QR code of the card data and the labels.
        [Theory]
        [InlineData("print_tordenex_qrcode", 164)]
        [InlineData("print_qrmaster_room", 174)]
        [InlineData("print_qrmaster_master", 174)]
        public void QrCardTypesettingDrawsTheCode(string typesetting, int qrLeft)
        {
            JObject args = JObject.Parse("{hotel_name:'Hotel',room_name:'101',guest_name:'Li',owner:'Li',start_time:'2026-12-14',end_time:'2026-12-15',"
                + "deposit_amount:'100',tips:'t',tips1:'t1',tips2:'t2',card_type:'1',lost:true,time_periods:'08-20',end_date:'2027-01-01',remark:'r',card_data:'" + CardData + "'}");
            var draw = (PrintTypesetting_Handler)System.Delegate.CreateDelegate(typeof(PrintTypesetting_Handler), MessageProcess.Instance, typesetting);
            using (Bitmap page = new Bitmap(600, 1200))
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                int prepared = draw(g, args, true);
                Assert.Equal(prepared, draw(g, args, false));
                Assert.True(prepared > 72 + 270);
                // The finder pattern's corner is dark; left of the code the page stays white.
                Assert.Equal(Color.Black.ToArgb(), page.GetPixel(qrLeft + 2, 72 + 2).ToArgb());
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(qrLeft - 4, 72 + 2).ToArgb());
            }
        }

        // The culture names MessageProcess.setWebLang switches to.
        [Fact]
        public void LabelsComeInTheLanguageSet()
        {
            try
            {
                foreach (var lang in new[] { new[] { "zh-CN", "房间" }, new[] { "zh-TW", "房間" }, new[] { "en-US", "Room" }, new[] { "ja-JP", "部屋" } })
                {
                    Lang.SetLang(lang[0]);
                    Assert.Equal(lang[1], Lang.GetString("print_tordenex_room_room_name"));
                }
            }
            finally
            {
                Lang.SetLang("zh-CN");
            }
        }
    }
}
