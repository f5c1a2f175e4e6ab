// Stand-in for the ID card reader (a device) and its SDK, called by uclbrt.CVRUtil.
// The reader is the file idcard.txt in the working folder: no file means no reader, an empty
// file means no card on it, otherwise each line "field=value" is one field of the card.
using System.Collections.Generic;
using System.IO;

namespace CVR
{
    public static class CVRSDK
    {
        private const string ReaderFile = "idcard.txt";
        private static bool _open;
        private static Dictionary<string, string> _content = new Dictionary<string, string>();

        // 1: the reader is open, 0: no reader
        public static int CVR_InitComm(int port)
        {
            _open = File.Exists(ReaderFile);
            return _open ? 1 : 0;
        }

        // 1: a card is on the reader
        public static int CVR_Authenticate()
        {
            return _open && File.Exists(ReaderFile) && new FileInfo(ReaderFile).Length > 0 ? 1 : 0;
        }

        // 1: the card's fields were read
        public static int CVR_Read_Content()
        {
            _content.Clear();
            if (CVR_Authenticate() != 1)
            {
                return 0;
            }
            foreach (string line in File.ReadAllLines(ReaderFile))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    _content[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            return _content.Count > 0 ? 1 : 0;
        }

        public static string GetContent(string field)
        {
            string value;
            return _content.TryGetValue(field, out value) ? value : "";
        }

        public static int CVR_CloseComm()
        {
            _open = false;
            return 1;
        }
    }
}
