// Stands in for the TesseractOCR package (not served here): only the members OcrRecognition.cs calls,
// handing on to the installed Tesseract 5 and Leptonica libraries through their C API.
using System.Runtime.InteropServices;
using TesseractOCR.Enums;

namespace TesseractOCR.Enums
{
    public enum EngineMode { LstmOnly = 1 }
    public enum PageSegMode { Auto = 3 }
}

namespace TesseractOCR.Pix
{
    /// <summary>A Leptonica image decoded from encoded bytes (PNG, TIFF, JPEG...).</summary>
    public sealed class Image : IDisposable
    {
        internal IntPtr Handle;
        private Image(IntPtr handle) => Handle = handle;
        public static Image LoadFromMemory(byte[] bytes)
        {
            var handle = Native.pixReadMem(bytes, (nuint)bytes.Length);
            return handle == IntPtr.Zero ? throw new IOException("Immagine non leggibile per l’OCR.") : new Image(handle);
        }
        public void Dispose() { if (Handle != IntPtr.Zero) Native.pixDestroy(ref Handle); }
    }
}

namespace TesseractOCR
{
    public sealed class Engine : IDisposable
    {
        private IntPtr handle = Native.TessBaseAPICreate();

        public Engine(string dataPath, string language, EngineMode engineMode)
        {
            if (Native.TessBaseAPIInit2(handle, dataPath, language, (int)engineMode) != 0)
            {
                Dispose();
                throw new InvalidOperationException("Tesseract non si avvia con la lingua " + language + " in " + dataPath + ".");
            }
        }

        public bool SetVariable(string name, int value) => Native.TessBaseAPISetVariable(handle, name, value.ToString(System.Globalization.CultureInfo.InvariantCulture)) != 0;

        /// <summary>Recognises one image; dispose the page before processing the next one.</summary>
        public Page Process(Pix.Image image, PageSegMode pageSegMode)
        {
            Native.TessBaseAPISetPageSegMode(handle, (int)pageSegMode);
            Native.TessBaseAPISetImage2(handle, image.Handle);
            if (Native.TessBaseAPIRecognize(handle, IntPtr.Zero) != 0) throw new InvalidOperationException("Riconoscimento OCR non riuscito.");
            return new Page(handle);
        }

        public void Dispose() { if (handle != IntPtr.Zero) { Native.TessBaseAPIDelete(handle); handle = IntPtr.Zero; } }
    }

    /// <summary>The result of Engine.Process, read from the engine until disposed.</summary>
    public sealed class Page : IDisposable
    {
        private readonly IntPtr handle;
        internal Page(IntPtr handle) => this.handle = handle;

        /// <summary>Tesseract's TSV: one row per page, block, paragraph, line and word (level 5), 12 columns.</summary>
        public string TsvText
        {
            get
            {
                var text = Native.TessBaseAPIGetTsvText(handle, 0);
                try { return Marshal.PtrToStringUTF8(text) ?? ""; }
                finally { Native.TessDeleteText(text); }
            }
        }

        /// <summary>Mean word confidence, 0 to 1.</summary>
        public float MeanConfidence => Native.TessBaseAPIMeanTextConf(handle) / 100f;

        public void Dispose() => Native.TessBaseAPIClear(handle);
    }

    internal static class Native
    {
        private const string Tesseract = "tesseract", Leptonica = "leptonica";

        // Windows finds tesseract.dll and leptonica.dll next to the program; Linux has the versioned
        // runtime libraries (Debian: libtesseract5, liblept5).
        static Native() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, _, _) =>
            OperatingSystem.IsLinux() && NativeLibrary.TryLoad(name == Tesseract ? "libtesseract.so.5" : "liblept.so.5", out var library) ? library : IntPtr.Zero);

        [DllImport(Tesseract)] internal static extern IntPtr TessBaseAPICreate();
        [DllImport(Tesseract)] internal static extern void TessBaseAPIDelete(IntPtr handle);
        [DllImport(Tesseract, CharSet = CharSet.Ansi, BestFitMapping = false)] internal static extern int TessBaseAPIInit2(IntPtr handle, string dataPath, string language, int mode);
        [DllImport(Tesseract, CharSet = CharSet.Ansi, BestFitMapping = false)] internal static extern int TessBaseAPISetVariable(IntPtr handle, string name, string value);
        [DllImport(Tesseract)] internal static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
        [DllImport(Tesseract)] internal static extern void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);
        [DllImport(Tesseract)] internal static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
        [DllImport(Tesseract)] internal static extern IntPtr TessBaseAPIGetTsvText(IntPtr handle, int page);
        [DllImport(Tesseract)] internal static extern int TessBaseAPIMeanTextConf(IntPtr handle);
        [DllImport(Tesseract)] internal static extern void TessBaseAPIClear(IntPtr handle);
        [DllImport(Tesseract)] internal static extern void TessDeleteText(IntPtr text);
        [DllImport(Leptonica)] internal static extern IntPtr pixReadMem(byte[] data, nuint size);
        [DllImport(Leptonica)] internal static extern void pixDestroy(ref IntPtr pix);
    }
}
