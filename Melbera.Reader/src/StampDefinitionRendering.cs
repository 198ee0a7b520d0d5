/*
 * Validates stamp definitions, decodes a stamp's stored PNG into a frozen bitmap cached per stamp
 * instance, and imports image files as new stamps. ImportImage re-encodes the file's first frame
 * as base64 PNG and then calls Validate, which decodes through the same cache, so an imported
 * stamp's bitmap is already cached when it is returned.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Melbera.Reader;

public static class StampDefinitionRendering
{
    /// <summary>
    /// Keyed by object reference; an entry does not keep its stamp alive and disappears once the
    /// stamp is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<StampDefinition, BitmapSource> Images = new();

    public static void Validate(this StampDefinition stamp)
    {
        stamp.ValidateFields();
        if (stamp.IsSignature) SignatureArtwork.ValidateSource(stamp);
        if (stamp.IsImage) DecodeImage(stamp);
    }

    /// <summary>
    /// ReadImage runs only on the first request for an instance; if it throws, nothing is cached
    /// and the next call decodes again.
    /// </summary>
    public static BitmapSource DecodeImage(this StampDefinition stamp) =>
        Images.GetValue(stamp, ReadImage);

    private static BitmapSource ReadImage(StampDefinition value)
    {
        using var stream = new MemoryStream(value.ReadPngBytes());
        BitmapFrame frame = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        // Both bounds are inclusive, so 4096×4096 passes, and a zero-sized frame is rejected here.
        if (frame.PixelWidth > 4096 || frame.PixelHeight > 4096 || frame.PixelWidth < 1 || frame.PixelHeight < 1)
            throw new InvalidDataException("L’immagine può avere al massimo 4096 pixel per lato.");
        // Freezing makes the shared cached bitmap read-only and usable from threads other than the
        // one that created it.
        frame.Freeze();
        return frame;
    }

    public static StampDefinition ImportImage(string path)
    {
        // The limit is 6,000,000 bytes, so a file of 6,000,001 bytes fails before it is opened.
        if (new FileInfo(path).Length > 6000000L) throw new InvalidDataException("L’immagine può occupare al massimo 6 MB.");
        using var input = File.OpenRead(path);
        var frame = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (frame.PixelWidth > 4096 || frame.PixelHeight > 4096)
            throw new InvalidDataException("L’immagine può avere al massimo 4096 pixel per lato.");
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(frame));
        using var output = new MemoryStream(); encoder.Save(output);
        // The stamp name is the file name without its extension, so "firma.png" becomes "firma".
        var result = new StampDefinition { Name = Path.GetFileNameWithoutExtension(path), ImagePng = Convert.ToBase64String(output.ToArray()) };
        result.Validate(); return result;
    }
}
