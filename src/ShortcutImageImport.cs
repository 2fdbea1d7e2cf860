/*
 * Turns a picture file chosen for a shortcut button into the PNG bytes and reference that
 * ShortcutImageStore keeps. Windows' imaging codecs read the file, so any format they know works.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace CompanionDock;

public static class ShortcutImageImport
{
    /// <summary>The picture's reference and PNG bytes; a CatalogException when it can't be read.</summary>
    public static (string Reference, byte[] Bytes) Import(string path)
    {
        BitmapFrame frame;
        try
        {
            using var file = File.OpenRead(path);
            frame = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            throw CatalogException.Invalid($"\"{Path.GetFileName(path)}\" can't be read as a picture. HEIC and AVIF pictures need the HEIF Image Extension installed.");
        }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var png = new MemoryStream();
        encoder.Save(png);
        var bytes = png.ToArray();
        return (ShortcutImageStore.Reference(bytes), bytes);
    }
}
