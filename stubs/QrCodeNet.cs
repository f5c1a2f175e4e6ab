// Replaces the QrCode.Net library (Gma.QrCodeNet.Encoding and its Windows.Render part), which no
// registry serves: only what MessageProcess.get_qrcode calls. The encoding is handed on to the
// QRCoder package; the renderer draws the modules on a Graphics.
using System.Drawing;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel { L, M, Q, H }

    public class BitMatrix
    {
        private readonly bool[,] _modules;

        public BitMatrix(bool[,] modules)
        {
            _modules = modules;
        }

        public int Width { get { return _modules.GetLength(0); } }

        public bool this[int x, int y] { get { return _modules[x, y]; } }
    }

    public class QrCode
    {
        public BitMatrix Matrix { get; internal set; }
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel _level;

        public QrEncoder(ErrorCorrectionLevel level)
        {
            _level = level;
        }

        public QrCode Encode(string content)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, (QRCodeGenerator.ECCLevel)_level))
            {
                // QRCoder's matrix holds a quiet zone of four modules on each side; it is left out here.
                int width = data.ModuleMatrix.Count - 8;
                bool[,] modules = new bool[width, width];
                for (int y = 0; y < width; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        modules[x, y] = data.ModuleMatrix[y + 4][x + 4];
                    }
                }
                return new QrCode { Matrix = new BitMatrix(modules) };
            }
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public enum QuietZoneModules { Zero = 0, Two = 2, Four = 4 }

    public class DrawingSize
    {
        public int CodeWidth { get; internal set; }
    }

    public class FixedModuleSize
    {
        public int ModuleSize { get; private set; }
        public QuietZoneModules QuietZone { get; private set; }

        public FixedModuleSize(int moduleSize, QuietZoneModules quietZone)
        {
            ModuleSize = moduleSize;
            QuietZone = quietZone;
        }

        public DrawingSize GetSize(int matrixWidth)
        {
            return new DrawingSize { CodeWidth = (matrixWidth + 2 * (int)QuietZone) * ModuleSize };
        }
    }

    public class GraphicsRenderer
    {
        private readonly Brush _dark;
        private readonly Brush _light;

        public FixedModuleSize SizeCalculator { get; private set; }

        public GraphicsRenderer(FixedModuleSize sizeCalculator, Brush darkBrush, Brush lightBrush)
        {
            SizeCalculator = sizeCalculator;
            _dark = darkBrush;
            _light = lightBrush;
        }

        public void Draw(Graphics g, BitMatrix matrix, Point offset)
        {
            int size = SizeCalculator.ModuleSize;
            int quiet = (int)SizeCalculator.QuietZone;
            int width = SizeCalculator.GetSize(matrix.Width).CodeWidth;
            g.FillRectangle(_light, offset.X, offset.Y, width, width);
            for (int y = 0; y < matrix.Width; y++)
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    if (matrix[x, y])
                    {
                        g.FillRectangle(_dark, offset.X + (x + quiet) * size, offset.Y + (y + quiet) * size, size, size);
                    }
                }
            }
        }
    }
}
