using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IXMEDEX;

/// <summary>
/// Profile images.
///
/// The photo of a profile is a file in the profile folder (avatar.img), loaded the way favicons
/// are: decoded with BitmapCacheOption.OnLoad + Freeze, so no open file is left behind that
/// might need replacing. Uploading a photo turns it upright, crops it to a square and
/// resizes it around 96px.
/// </summary>
public static class ProfileAvatars
{
    /// <summary>The avatar value that stands for the photo.</summary>
    public const string Photo = "foto";

    /// <summary>Side of the stored image and of the round frame on the screen.</summary>
    public const int Size = 96;

    private static readonly Dictionary<string, (DateTime File, ImageSource Img)> Cache = [];

    public static string PhotoPath(Profile p) => Path.Combine(Profiles.DirOf(p), "avatar.img");

    /// <summary>
    /// Photo bytes, cropped square and downsized, keeping PNG when there is transparency.
    /// </summary>
    public static byte[] MakePhoto(string file)
    {
        // The orientation is read first, so that the photo is turned upright before the
        // square crop below.
        BitmapSource source;
        // 0, 90, 180 or 270 clockwise degrees, from the EXIF tag.
        int rotation;
        {
            using FileStream input = File.OpenRead(file);
            // Only the header is read here: the orientation tag and the size.
            BitmapFrame frame = BitmapDecoder.Create(input,
                BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            rotation = Rotation(frame);
            int w = frame.PixelWidth, h = frame.PixelHeight;
            // The same stream is rewound and decoded again, this time in full.
            input.Position = 0;
            // Down at decode (the uploaded image might come from a high-definition camera):
            // the shorter side becomes Size, keeping the source's shape.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = input;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // The colour profile is ignored.
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Example: 4000x3000 decodes to 128x96; an image whose shorter side is already 96 or
            // less keeps its size.
            if (Math.Min(w, h) > Size)
            {
                if (w <= h) bitmap.DecodePixelWidth = Size; else bitmap.DecodePixelHeight = Size;
            }
            bitmap.EndInit();
            source = bitmap;
        }
        // Rotation comes before the crop: a 128x96 rotated by 90 becomes 96x128, and only then is
        // the centre square cut.
        if (rotation != 0) source = new TransformedBitmap(source, new RotateTransform(rotation));
        int side = Math.Min(source.PixelWidth, source.PixelHeight);
        source = new CroppedBitmap(source, new Int32Rect(
            (source.PixelWidth - side) / 2, (source.PixelHeight - side) / 2, side, side));

        // Four channel masks or a Bgra format means alpha, so PNG keeps the transparency; all
        // other formats go to JPEG.
        BitmapEncoder encoder = source.Format.Masks.Count == 4
            || source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32
            ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var bytes = new MemoryStream();
        encoder.Save(bytes);   // everything computed above — a throw here keeps the old photo
        return bytes.ToArray();
    }

    /// <summary>
    /// Clockwise degrees that turn the stored pixels upright. Only the rotations
    /// (EXIF orientation 3, 6 and 8) are applied: anything else is left as it is.
    /// </summary>
    private static int Rotation(BitmapFrame frame)
    {
        try
        {
            object? raw = ((ImageSource)frame).Metadata is BitmapMetadata meta
                ? meta.GetQuery("System.Photo.Orientation") : null;
            // Orientations 2, 4, 5 and 7 (mirrored) fall to 0 and stay as stored.
            return raw is ushort orientation ? orientation switch
            {
                3 => 180, 6 => 90, 8 => 270, _ => 0,
            } : 0;
        }
        catch { return 0; }   // a malformed tag is ignored
    }

    /// <summary>Saves the bytes of an avatar (already computed off-screen) and invalidates its cache.</summary>
    public static void SavePhoto(Profile p, byte[] bytes)
    {
        string path = PhotoPath(p);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes a temp file and then replaces the photo in one move, so a failed write leaves the
        // old photo intact.
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, true);
        Cache.Remove(path);
    }

    public static void DeletePhoto(Profile p)
    {
        string path = PhotoPath(p);
        if (File.Exists(path)) File.Delete(path);
        Cache.Remove(path);
    }

    /// <summary>Shows a newly-computed avatar (settings preview) without touching the cache.</summary>
    public static ImageSource FromBytes(byte[] bytes)
    {
        BitmapImage img = new();
        img.BeginInit();
        img.StreamSource = new MemoryStream(bytes);
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>Cached photo only — never decodes.</summary>
    public static ImageSource? Cached(Profile p)
    {
        string path = PhotoPath(p);
        // A changed write time on disk means the cached image is stale and yields null.
        return Cache.TryGetValue(path, out var e) && e.File == File.GetLastWriteTimeUtc(path) ? e.Img : null;
    }

    /// <summary>The photo as an image source; null if it is none.</summary>
    public static ImageSource? Load(Profile p)
    {
        string path = PhotoPath(p);
        try
        {
            if (!File.Exists(path)) return null;
            DateTime t = File.GetLastWriteTimeUtc(path);
            // Keyed on the file's write time, so a photo replaced outside SavePhoto is still
            // decoded again.
            if (Cache.TryGetValue(path, out var cached) && cached.File == t) return cached.Img;
            BitmapImage img = new();
            img.BeginInit();
            img.UriSource = new Uri(path);
            img.CacheOption = BitmapCacheOption.OnLoad;
            // IgnoreImageCache stops WPF reusing an older decode of the same URI after the file
            // changes.
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Decoded small: a full-size photo would weigh several MB for a small frame.
            img.DecodePixelWidth = Size;
            img.EndInit();
            img.Freeze();
            Cache[path] = (t, img);
            return img;
        }
        catch (Exception ex) { App.LogError(ex); return null; }
    }
}
