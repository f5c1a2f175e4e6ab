using System.IO;
using Newtonsoft.Json.Linq;
using uclbrt;
using Xunit;

namespace client_tordenex.Tests
{
    [Collection("devices")]
    public class IdCardTests
    {
        [Fact]
        public void ReadsTheCardAndNamesTheStepThatFailed()
        {
            File.WriteAllText("idcard.txt", "name=张三\nsex=男\nidNumber=110101199001011234\nendDate=2036.01.01\n");
            JObject card = new JObject();
            int errorNo = 0;
            Assert.True(CVRUtil.getIdcardInfo(ref card, ref errorNo));
            Assert.Equal("张三", (string)card["name"]);
            Assert.Equal("110101199001011234", (string)card["idNumber"]);
            Assert.Equal("2036.01.01", (string)card["endDate"]);

            File.WriteAllText("idcard.txt", "");
            Assert.False(CVRUtil.getIdcardInfo(ref card, ref errorNo));
            Assert.Equal(2, errorNo);

            File.Delete("idcard.txt");
            Assert.False(CVRUtil.getIdcardInfo(ref card, ref errorNo));
            Assert.Equal(1, errorNo);
        }
    }
}
