/*
 * Runs Tesseract OCR on a page bitmap and returns the recognized words, with bounds scaled into
 * the page's visible size, plus the engine's mean confidence. The constructor accepts only the
 * three listed language codes and requires their model files in the OcrData folder beside the
 * application. Recognize first reads the bitmap upright and, unless that gives at least four words
 * at 0.70 confidence or more, retries at 90, 180 and 270 degrees, keeping the best-scoring result.
 * RecognizeUpright does each single pass: it encodes the image as PNG, runs the engine and parses
 * its TSV output.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Melbera.Reader;

namespace Melbera.Reader;

public sealed record OcrRecognition(IReadOnlyList<PdfWord> Words, double Confidence, int TextRotation = 0);

internal sealed class OcrRecognitionEngine : IDisposable
{
    private readonly TesseractOCR.Engine engine;

    public OcrRecognitionEngine(string language)
    {
        if (language is not ("ita" or "eng" or "ita+eng"))
        {
            throw new ArgumentException("Scegli Italiano, Inglese o Italiano e Inglese.");
        }

        var modelDirectory = Path.Combine(AppContext.BaseDirectory, "OcrData");
        // A combined code such as "ita+eng" requires both ita.traineddata and eng.traineddata.
        if (language.Split('+').Any(name => !File.Exists(Path.Combine(modelDirectory, name + ".traineddata"))))
        {
            throw new InvalidOperationException("I modelli OCR non sono presenti. Reinstalla MELBERA Reader o estrai l’intero pacchetto portable.");
        }

        engine = new TesseractOCR.Engine(
            modelDirectory,
            language,
            TesseractOCR.Enums.EngineMode.LstmOnly);

        // Tesseract stima un DPI anche per i bitmap senza metadati DPI.
        engine.SetVariable("user_defined_dpi", 300);
    }

    public OcrRecognition Recognize(
        BitmapSource bitmap,
        Size visible,
        CancellationToken cancellation)
    {
        // Cubing the confidence favours reliable text over sheer word count: 10 words at 0.5 score
        // 1.25, while 6 words at 0.9 score about 4.37.
        static double Score(OcrRecognition result) =>
            result.Words.Count * Math.Pow(Math.Max(0.05, result.Confidence), 3);

        var best = RecognizeUpright(bitmap, visible, cancellation);
        if (best.Words.Count >= 4 && best.Confidence >= 0.70)
        {
            return best;
        }

        // The comparison below is strict, so on a tie the earlier result is kept and the upright
        // reading wins.
        foreach (var angle in new[] { 90, 180, 270 })
        {
            cancellation.ThrowIfCancellationRequested();
            var rotatedBitmap = new TransformedBitmap(bitmap, new RotateTransform(angle));
            rotatedBitmap.Freeze();
            // Quarter turns swap width and height, so the pixel-to-page scaling in
            // RecognizeUpright matches the rotated bitmap.
            var size = angle is 90 or 270
                ? new Size(visible.Height, visible.Width)
                : visible;
            var rotated = RecognizeUpright(rotatedBitmap, size, cancellation);
            if (Score(rotated) <= Score(best))
            {
                continue;
            }

            // Word bounds are found in the rotated frame and are mapped back through PageRotation
            // with the negated angle and the rotated size.
            best = rotated with
            {
                TextRotation = PageRotation.Normalize(-angle),
                Words = rotated.Words
                    .Select(word => word with
                    {
                        Bounds = PageRotation.Bounds(word.Bounds, size, -angle)
                    })
                    .ToArray()
            };
        }

        return best;
    }

    private OcrRecognition RecognizeUpright(
        BitmapSource bitmap,
        Size visible,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // The PNG round-trip turns the WPF bitmap into bytes that the Tesseract image loader can
        // read.
        using var image = TesseractOCR.Pix.Image.LoadFromMemory(stream.ToArray());
        using var page = engine.Process(image, TesseractOCR.Enums.PageSegMode.Auto);
        var tsv = page.TsvText;
        cancellation.ThrowIfCancellationRequested();
        var words = new List<PdfWord>();
        // The first TSV row is the column header.
        foreach (var line in tsv.Split('\n').Skip(1))
        {
            // A limit of 12 keeps any tabs inside the text column. Only level-5 (word) rows with
            // positive sizes and non-negative confidence are used.
            var fields = line.TrimEnd('\r').Split('\t', 12);
            if (fields.Length != 12 ||
                fields[0] != "5" ||
                string.IsNullOrWhiteSpace(fields[11]) ||
                !int.TryParse(fields[6], out var left) ||
                !int.TryParse(fields[7], out var top) ||
                !int.TryParse(fields[8], out var width) ||
                !int.TryParse(fields[9], out var height) ||
                width < 1 || height < 1 ||
                !double.TryParse(fields[10], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var confidence) ||
                confidence < 0)
            {
                continue;
            }

            var text = new string(fields[11].Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // Scales pixels to page units: with a bitmap 2480 pixels wide and a visible width of
            // 595, left 1240 becomes 297.5.
            var bounds = new Rect(
                left * visible.Width / bitmap.PixelWidth,
                top * visible.Height / bitmap.PixelHeight,
                width * visible.Width / bitmap.PixelWidth,
                height * visible.Height / bitmap.PixelHeight);
            // Clips to the visible area, and words lying wholly outside it are dropped.
            bounds.Intersect(new Rect(new Point(), visible));
            if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
            {
                words.Add(new PdfWord(text, bounds));
            }
        }

        // Always upright here, because Recognize sets TextRotation when a rotated pass wins.
        return new OcrRecognition(
            words,
            page.MeanConfidence,
            0);
    }

    public void Dispose() => engine.Dispose();
}
