/*
 * Reads an ID card through the CVR reader SDK in a fixed order: open the port, authenticate the
 * card, read its content, then copy nine named fields into the caller's JObject. Each failing step
 * returns false with its own errorNo, and the port is closed only if it was opened.
 */
using CVR;
using Newtonsoft.Json.Linq;

namespace uclbrt
{
    public static class CVRUtil
    {
        //读卡器所用的端口（USB）
        private const int ReaderPort = 1001;

        //读身份证：errorNo 1 打开读卡器失败，2 认证失败（无卡），3 读卡失败
        public static bool getIdcardInfo(ref JObject cardData, ref int errorNo)
        {
            if (CVRSDK.CVR_InitComm(ReaderPort) != 1)
            {
                errorNo = 1;
                return false;
            }
            try
            {
                if (CVRSDK.CVR_Authenticate() != 1)
                {
                    errorNo = 2;
                    return false;
                }
                if (CVRSDK.CVR_Read_Content() != 1)
                {
                    errorNo = 3;
                    return false;
                }
                foreach (string field in new[] { "name", "sex", "nation", "birthDate", "address", "idNumber", "department", "startDate", "endDate" })
                {
                    // Fields are written into the given object, so keys it already held are
                    // overwritten and any other keys are kept.
                    cardData[field] = CVRSDK.GetContent(field);
                }
                return true;
            }
            finally
            {
                CVRSDK.CVR_CloseComm();
            }
        }
    }
}
