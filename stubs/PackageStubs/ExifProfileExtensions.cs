// Stand-in for ImageSharp 3's ExifProfile.TryGetValue, on the 2.1.13 that is served free of
// charge: hands on to GetValue, which answers null when the tag is absent.
namespace SixLabors.ImageSharp.Metadata.Profiles.Exif;

public static class ExifProfileExtensions
{
    public static bool TryGetValue<T>(this ExifProfile profile, ExifTag<T> tag, out IExifValue<T> value)
    {
        value = profile.GetValue(tag);
        return value != null;
    }
}
