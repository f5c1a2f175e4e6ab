// Stand-ins for the two USB RF card encoders, COM classes on Windows (IEV957M1.IEV957M1CLSClass
// and IEQRM1.IEQRM1CLSClass), a device each. Each keeps its state in a text file named after it in
// the working folder: no file means not plugged in, an empty file means no card on it, otherwise
// the file holds the card's data.
using System.IO;

namespace stubs
{
    public class UsbEncoder
    {
        private readonly string _file;

        protected UsbEncoder(string name)
        {
            _file = name + ".txt";
        }

        // 0: opened, 1: not plugged in
        protected int Open()
        {
            return File.Exists(_file) ? 0 : 1;
        }

        protected string Read()
        {
            return File.Exists(_file) ? File.ReadAllText(_file).Trim() : "";
        }

        // 0: written, 1: no encoder or no card
        protected int Write(string cardData)
        {
            if (Read() == "")
            {
                return 1;
            }
            File.WriteAllText(_file, cardData);
            return 0;
        }

        // The erased card holds zeros of its length.
        protected int Erase()
        {
            return Write(new string('0', Read().Length));
        }
    }
}

namespace IEV957M1
{
    public class IEV957M1CLSClass : stubs.UsbEncoder
    {
        public IEV957M1CLSClass() : base("IEV957M1") { }
        public int OpenUSB57M1 { get { return Open(); } }
        public string ReadCard57M1 { get { return Read(); } }
        public int WriteCard57M1(string cardData) { return Write(cardData); }
        public int EraseCard57M1 { get { return Erase(); } }
        public int get_Buzzer57M1(int time) { return Open(); }
        public int CloseUSB57M1 { get { return 0; } }
    }
}

namespace IEQRM1
{
    public class IEQRM1CLSClass : stubs.UsbEncoder
    {
        public IEQRM1CLSClass() : base("IEQRM1") { }
        public int OpenUSBQRM1 { get { return Open(); } }
        public string ReadCardQRM1 { get { return Read(); } }
        public int WriteCardQRM1(string cardData) { return Write(cardData); }
        public int EraseCardQRM1 { get { return Erase(); } }
        public int get_BuzzerQRM1(int time) { return Open(); }
        public int CloseUSBQRM1 { get { return 0; } }
    }
}
