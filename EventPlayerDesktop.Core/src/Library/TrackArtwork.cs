namespace EventPlayerDesktop.Core.Library;

/// <summary>Reads the cover picture embedded in an audio file's tags.</summary>
public static class TrackArtwork
{
    /// <summary>
    /// The first embedded picture's bytes (front cover preferred); empty when the file has none or
    /// cannot be read.
    /// </summary>
    public static byte[] Load(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            var pictures = file.Tag.Pictures;
            var picture = pictures.FirstOrDefault(p => p.Type == TagLib.PictureType.FrontCover) ?? pictures.FirstOrDefault();
            return picture?.Data?.Data ?? [];
        }
        catch
        {
            return [];
        }
    }
}
