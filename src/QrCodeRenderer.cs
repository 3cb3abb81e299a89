using QRCoder;

namespace CodexLauncher
{
    internal static class QrCodeRenderer
    {
        public static byte[] RenderPng(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
            {
                return new PngByteQRCode(data).GetGraphic(6);
            }
        }
    }
}
