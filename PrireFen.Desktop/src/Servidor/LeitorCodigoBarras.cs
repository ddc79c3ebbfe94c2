/*
 * Turns photo bytes into barcode text. The first frame is decoded, shrunk to 2000 px wide if
 * larger, converted to BGRA pixels and read by ZXing, which tries seven linear formats. Null comes
 * back when no code is found and when any step throws.
 */
namespace PrireFen.Desktop.Servidor;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

/// <summary>Decodifica o código de barras de uma foto mandada pelo celular (ZXing).</summary>
public static class LeitorCodigoBarras
{
    public static string? Ler(byte[] imagem)
    {
        try
        {
            using var ms = new MemoryStream(imagem);
            var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapSource fonte = dec.Frames[0];
            // Both axes use the same factor, so proportions hold: 4000x3000 gets 0.5 and becomes
            // 2000x1500.
            if (fonte.PixelWidth > 2000)   // fotos largas são reduzidas a 2000 px de largura
                fonte = new TransformedBitmap(fonte, new ScaleTransform(2000.0 / fonte.PixelWidth, 2000.0 / fonte.PixelWidth));
            var bgra = new FormatConvertedBitmap(fonte, PixelFormats.Bgra32, null, 0);
            // BGRA uses four bytes per pixel with unpadded rows, so the buffer and
            // RGBLuminanceSource share this layout.
            int stride = bgra.PixelWidth * 4;
            var pix = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pix, stride, 0);
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true, TryInverted = true,
                    PossibleFormats = [BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E,
                        BarcodeFormat.CODE_128, BarcodeFormat.CODE_39, BarcodeFormat.ITF],
                },
            };
            return reader.Decode(new RGBLuminanceSource(pix, bgra.PixelWidth, bgra.PixelHeight, RGBLuminanceSource.BitmapFormat.BGRA32))?.Text;
        }
        catch { return null; }
    }
}
