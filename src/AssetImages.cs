using System.IO;
using System.Windows.Media.Imaging;

namespace FNReplayStats;

public static class AssetImages
{
    /// <summary>
    /// Reads an image from disk or from inside a packed data pack, fully loaded and frozen so it can
    /// be cached and shared. A missing or unreadable file throws IOException; bad image data
    /// throws NotSupportedException.
    /// </summary>
    public static BitmapImage Load(string path, int? decodePixelWidth = null)
    {
        using var stream = DataPack.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        if (decodePixelWidth is int width) image.DecodePixelWidth = width;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
