using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using QRCoder;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SelviLio.Services;

public static class QrHelper
{
    /// <summary>Encode "text" to a QR code as PNG bytes.</summary>
    public static byte[] PngBytes(string text, int pixelsPerModule = 8)
    {
        // Both the generator and its QR data are disposable, so they are released once the PNG
        // bytes are built.
        using var gen = new QRCodeGenerator();
        // Error-correction level Q lets the code still decode with about a quarter of its
        // codewords damaged, at the cost of a denser symbol than L or M.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data);
        // Dark modules on a white background
        return png.GetGraphic(pixelsPerModule,
            new byte[] { 0x0F, 0x11, 0x17, 0xFF },  // dark modules
            new byte[] { 0xFF, 0xFF, 0xFF, 0xFF },  // white background
            drawQuietZones: true);
    }
}
