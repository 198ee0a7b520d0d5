/*
 * Loads PDF bytes into a WinRT PdfDocument held in an in-memory stream and rasterises pages into
 * frozen WPF bitmaps: whole pages for on-screen display, whole pages at an exact DPI, and clipped
 * page regions. Page sizes are read once at open, so size queries never touch the native document.
 * Each public render waits on a one-slot semaphore, has WinRT render into a fresh stream, and
 * decodes on the thread pool, reading BMP pixels directly when the header allows and using WPF
 * decoders otherwise. One static byte array is shared by all instances as a reusable read buffer.
 * Dispose marks the instance and frees the stream once no render holds the gate.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;

namespace Melbera.Reader;

public sealed class PdfRasterDocument : IDisposable
{
    /// <summary>
    /// Backing store the PdfDocument was loaded from; it must outlive every render, so it is
    /// disposed only through the gate in Dispose.
    /// </summary>
    readonly InMemoryRandomAccessStream stream;
    readonly PdfDocument pdf;
    /// <summary>
    /// Page sizes in the renderer's page units, captured in the constructor; PageCount and PageSize
    /// read only this array.
    /// </summary>
    readonly (double Width, double Height)[] sizes;
    /// <summary>
    /// At most one cached buffer, shared across all instances and threads; null means a renter
    /// currently holds it or none has been returned yet.
    /// </summary>
    static byte[] displayBuffer;
    /// <summary>
    /// Serialises every use of pdf for rendering; RenderPageAsync and RenderRegionCoreAsync assume
    /// their caller or they themselves hold it.
    /// </summary>
    readonly SemaphoreSlim renderGate = new(1, 1);
    bool disposed;

    [DllImport("user32.dll")]
    static extern uint GetDpiForSystem();

    static byte[] RentDisplayBuffer(int length)
    {
        // Exchange leaves null behind, so a concurrent renter cannot receive the same array and
        // allocates its own instead.
        var rented = Interlocked.Exchange(ref displayBuffer, null);
        // A cached array that is too small is dropped here. New arrays are rounded up to whole
        // MiB: a length of 5,000,000 gives (6,048,575 / 1,048,576) = 5 MiB = 5,242,880 bytes.
        // Contents are uninitialised, so callers must honour their own length rather than the
        // array's.
        return rented?.Length >= length
            ? rented
            : GC.AllocateUninitializedArray<byte>(
                checked(((length + 1024 * 1024 - 1) / (1024 * 1024)) * 1024 * 1024),
                pinned: false);
    }

    static void ReturnDisplayBuffer(byte[] buffer)
    {
        // Arrays above 65 MiB are left to the GC rather than kept alive in the static field.
        if (buffer.Length > 65 * 1024 * 1024)
            return;
        byte[] current;
        do
        {
            current = Volatile.Read(ref displayBuffer);
            // Keeps whichever array is larger; the compare-exchange retries only when another
            // thread changed the field between the read and the swap.
            if (current?.Length >= buffer.Length)
                return;
        }
        while (Interlocked.CompareExchange(ref displayBuffer, buffer, current) != current);
    }

    PdfRasterDocument(InMemoryRandomAccessStream stream, PdfDocument pdf)
    {
        this.stream = stream;
        this.pdf = pdf;
        // Opens and closes every page once so later size lookups need no native call.
        sizes = Enumerable.Range(0, (int)pdf.PageCount).Select(i =>
        {
            using var page = pdf.GetPage((uint)i);
            return (page.Size.Width, page.Size.Height);
        }).ToArray();
    }

    public int PageCount => sizes.Length;
    internal IntPtr NativePointer
    {
        get
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Raw pointer to the native PdfDocument object; the disposed check covers only the
            // moment of reading, so the pointer must not be used after this instance is disposed.
            return ((IWinRTObject)pdf).NativeObject.ThisPtr;
        }
    }

    public static async Task<PdfRasterDocument> OpenAsync(byte[] bytes)
    {
        // Runs before any WinRT PDF call in this class.
        PdfGraphicsRuntime.EnsureInitialized();
        // The compatibility pass runs on the thread pool, and its result replaces the caller's
        // bytes before loading.
        bytes = await Task.Run(() => PdfRenderCompatibility.Prepare(bytes));
        var stream = new InMemoryRandomAccessStream();
        try
        {
            // The writer is disposed after StoreAsync, leaving the written data in stream, which
            // the returned instance keeps for the document's lifetime.
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
            }
            var pdf = await PdfDocument.LoadFromStreamAsync(stream);
            if (pdf.PageCount == 0)
                throw new InvalidDataException("Il PDF non contiene pagine.");
            return new PdfRasterDocument(stream, pdf);
        }
        catch
        {
            // On any failure, including an empty PDF, the stream is released because no instance
            // will own it.
            stream.Dispose();
            throw;
        }
    }

    public (double Width, double Height) PageSize(int index) => sizes[index];

    public async Task<BitmapSource> RenderAsync(
        int index,
        double scale,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await renderGate.WaitAsync(cancellationToken);
        try
        {
            // Cancellation is observed only while waiting and just before starting; a render
            // already running completes.
            ObjectDisposedException.ThrowIf(disposed, this);
            cancellationToken.ThrowIfCancellationRequested();
            // Task.Run unwraps the async delegate, so the WinRT render and its continuations start
            // off the caller's context.
            return await Task.Run(() => RenderPageAsync(index, scale));
        }
        finally
        {
            renderGate.Release();
        }
    }

    public async Task<BitmapImage> RenderAtDpiAsync(int index, double dpi,
        int maxDimension = 4096, long maxPixels = 16_777_216)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Evaluated only for its effect before taking the gate: if PdfPixelSizing rejects the
        // arguments, the call fails without waiting on other renders.
        PixelSize(sizes[index].Width, sizes[index].Height, dpi, maxDimension, maxPixels);
        await renderGate.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The cast holds because with a DPI the exact-size path keeps the PNG bytes, and
            // Decode then returns the BitmapImage itself rather than a WriteableBitmap copy.
            return (BitmapImage)await RenderPageAsync(
                index, 1, dpi, maxDimension, maxPixels);
        }
        finally
        {
            renderGate.Release();
        }
    }

    public static (int Width, int Height) PixelSize(
        double width,
        double height,
        double dpi,
        int maxDimension,
        long maxPixels) =>
        PdfPixelSizing.AtDpi(width, height, dpi, maxDimension, maxPixels);

    async Task<BitmapSource> RenderPageAsync(
        int index,
        double scale,
        double? dpi = null,
        int maxDimension = 4096,
        long maxPixels = 16_777_216)
    {
        var output = new InMemoryRandomAccessStream();
        byte[] bytes = null;
        try
        {
            using var page = pdf.GetPage((uint)index);
            // System display scale, never below 1: a 144 DPI system gives 1.5.
            var dipScale = Math.Max(1.0, GetDpiForSystem() / 96.0);
            // Display mode renders at 1.5 times the zoom, capped so the longest side stays within
            // 4096 physical pixels. For a 612 x 792 page at scale 1 and dipScale 1.5: min(1.5,
            // 4096 / 1188 ≈ 3.45) = 1.5, so the destination is 918 x 1188.
            var preferredScale = Math.Min(
                scale * 1.5, 4096.0 / (Math.Max(page.Size.Width, page.Size.Height) * dipScale));
            (int Width, int Height)? exactSize = dpi is null
                ? null
                : PixelSize(page.Size.Width,
                page.Size.Height, dpi.Value, maxDimension, maxPixels);
            // Display mode asks for BMP so TryDisplayPixels can read it directly; exact mode asks
            // for PNG, whose header supplies the real output size checked below, and requests the
            // target divided by dipScale.
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = exactSize is null
                    ? (uint)Math.Max(1, page.Size.Width * preferredScale)
                    : (uint)Math.Max(1, Math.Ceiling(exactSize.Value.Width / dipScale)),
                DestinationHeight = exactSize is null
                    ? (uint)Math.Max(1, page.Size.Height * preferredScale)
                    : (uint)Math.Max(1, Math.Ceiling(exactSize.Value.Height / dipScale)),
                BitmapEncoderId = dpi is null
                    ? Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId
                    : Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId
            };
            for (var attempt = 0; ; attempt++)
            {
                // Clearing and rewinding stops a retry from leaving the first attempt's trailing
                // bytes in the stream.
                output.Size = 0;
                output.Seek(0);
                await page.RenderToStreamAsync(output, options);

                if (!exactSize.HasValue)
                    break;
                var size = exactSize.Value;
                using var reader = new DataReader(output.GetInputStreamAt(0));
                await reader.LoadAsync((uint)output.Size);
                bytes = new byte[(int)output.Size];
                reader.ReadBytes(bytes);
                // Exact mode only: checks length and a fixed eight-byte signature, then takes the
                // output size from big-endian fields at offsets 16 and 20.
                if (bytes.Length < 24
                    || !bytes.AsSpan(0, 8).SequenceEqual<byte>(
                        [137, 80, 78, 71, 13, 10, 26, 10]))
                {
                    throw new InvalidDataException(
                        "Il renderer PDF non ha restituito un’immagine PNG valida.");
                }
                var actualWidth = BinaryPrimitives.ReadInt32BigEndian(
                    bytes.AsSpan(16, 4));
                var actualHeight = BinaryPrimitives.ReadInt32BigEndian(
                    bytes.AsSpan(20, 4));
                if (actualWidth >= size.Width && actualHeight >= size.Height)
                    break;
                // Only one enlargement is tried; a second shortfall, or a header with non-positive
                // size, is an error.
                if (attempt != 0 || actualWidth <= 0 || actualHeight <= 0)
                {
                    throw new InvalidOperationException(
                        "Il renderer non riesce a produrre la risoluzione scelta. "
                        + "Prova la qualità Standard.");
                }
                // Scales the destination by the larger shortfall ratio: asking for 2000 x 2600 and
                // getting 1333 x 1733 gives about 1.5004 on both axes.
                var enlarge = Math.Max(
                    size.Width / (double)actualWidth,
                    size.Height / (double)actualHeight);
                options.DestinationWidth = (uint)Math.Ceiling(
                    options.DestinationWidth * enlarge);
                options.DestinationHeight = (uint)Math.Ceiling(
                    options.DestinationHeight * enlarge);
            }
            // Display mode sets only the longer side's decode size and leaves the other 0, so WPF
            // keeps the aspect ratio; for the 612 x 792 example decodeHeight = ceil(792 × 1.5 ×
            // 1.5) = 1782. Exact mode sets both, forcing exactly the computed size even when the
            // renderer overshot.
            var renderResult = new
            {
                bytes,
                output,
                decodeWidth = exactSize?.Width ?? (page.Size.Width >= page.Size.Height
                    ? Math.Min(4096, (int)Math.Ceiling(
                        page.Size.Width * preferredScale * dipScale)) : 0),
                decodeHeight = exactSize?.Height ?? (page.Size.Width < page.Size.Height
                    ? Math.Min(4096, (int)Math.Ceiling(
                        page.Size.Height * preferredScale * dipScale)) : 0),
                dpi
            };
            // Rewound because the display path in Decode reads from the stream's current position.
            output.Seek(0);

            BitmapSource Decode()
            {
                byte[] pooled = null;
                try
                {
                    // bytes is non-null only in exact mode; display mode copies the BMP from the
                    // stream into the shared buffer.
                    var length = bytes?.Length ?? checked((int)output.Size);
                    if (bytes is null)
                    {
                        pooled = RentDisplayBuffer(length);
                        using var source = output.AsStreamForRead();
                        for (var copied = 0; copied < length;)
                        {
                            var count = source.Read(pooled, copied, length - copied);
                            if (count == 0)
                                throw new EndOfStreamException("Immagine PDF incompleta.");
                            copied += count;
                        }
                        var pixels = TryDisplayPixels(
                            pooled,
                            length,
                            renderResult.decodeWidth,
                            renderResult.decodeHeight);
                        if (pixels is not null)
                            return pixels;
                    }
                    // Fallback for PNG output or any BMP TryDisplayPixels rejects; OnLoad makes
                    // EndInit read the whole stream, so it can be disposed right after.
                    using var input = new DetachableReadStream(
                        bytes ?? pooled,
                        length);
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = renderResult.decodeWidth;
                    image.DecodePixelHeight = renderResult.decodeHeight;
                    image.StreamSource = input;
                    image.EndInit();
                    image.Freeze();
                    // Exact mode returns the BitmapImage; display mode returns a frozen
                    // WriteableBitmap copy of it.
                    if (renderResult.dpi is not null)
                        return image;
                    var legacyDisplay = new WriteableBitmap(image);
                    legacyDisplay.Freeze();
                    return legacyDisplay;
                }
                finally
                {
                    // Returned only after every bitmap built from it exists, since
                    // TryDisplayPixels flips rows in place inside this array.
                    if (pooled is not null)
                        ReturnDisplayBuffer(pooled);
                }
            }
            // Freezing inside Decode lets the bitmap made on a pool thread be used from the UI
            // thread.
            return await Task.Run(Decode);
        }
        finally
        {
            output.Dispose();
        }
    }

    /// <summary>
    /// Read-only view of the first length bytes of an array; after Dispose the inner stream is
    /// dropped, so the shared buffer is no longer referenced and any later access throws
    /// ObjectDisposedException.
    /// </summary>
    sealed class DetachableReadStream : Stream
    {
        MemoryStream inner;

        public DetachableReadStream(byte[] buffer, int length)
        {
            inner = new MemoryStream(buffer, 0, length, false);
        }

        MemoryStream Active =>
            inner ?? throw new ObjectDisposedException(nameof(DetachableReadStream));

        /// <summary>
        /// Report false rather than throwing once disposed, as Stream callers expect.
        /// </summary>
        public override bool CanRead => inner?.CanRead == true;
        public override bool CanSeek => inner?.CanSeek == true;
        public override bool CanWrite => false;
        public override long Length => Active.Length;
        public override long Position
        {
            get => Active.Position;
            set => Active.Position = value;
        }

        public override int Read(byte[] target, int offset, int count) =>
            Active.Read(target, offset, count);

        public override int Read(Span<byte> target) =>
            Active.Read(target);

        public override int ReadByte() => Active.ReadByte();

        public override long Seek(long offset, SeekOrigin origin) =>
            Active.Seek(offset, origin);

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] target, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner?.Dispose();
                inner = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Builds a Bgr32 bitmap straight from a 32-bit uncompressed BMP with a 40-byte info header, or
    /// returns null for anything else so the caller can fall back to a general decoder.
    /// </summary>
    static BitmapSource TryDisplayPixels(
        byte[] buffer, int length, int decodeWidth, int decodeHeight)
    {
        var bytes = buffer.AsSpan(0, length);
        if (length < 54 || bytes[0] != (byte)'B' || bytes[1] != (byte)'M'
            || BinaryPrimitives.ReadInt32LittleEndian(bytes[14..]) != 40
            || BinaryPrimitives.ReadInt16LittleEndian(bytes[26..]) != 1
            || BinaryPrimitives.ReadInt16LittleEndian(bytes[28..]) != 32
            || BinaryPrimitives.ReadInt32LittleEndian(bytes[30..]) != 0)
        {
            return null;
        }
        var offset = BinaryPrimitives.ReadInt32LittleEndian(bytes[10..]);
        var width = BinaryPrimitives.ReadInt32LittleEndian(bytes[18..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(bytes[22..]);
        // int.MinValue is excluded because Math.Abs would overflow on it; a negative height means
        // rows are stored top-down.
        if (width <= 0 || width > 8192 || height == 0 || height == int.MinValue
            || Math.Abs(height) > 8192 || offset < 54)
        {
            return null;
        }
        var pixelHeight = Math.Abs(height);
        var stride = checked(width * 4);
        // Computed in long so the end offset cannot wrap before comparing with length.
        if (offset + (long)stride * pixelHeight > length)
            return null;
        // Positive height means bottom-up rows; they are swapped in place through one rented row
        // so the data reads top-down. For odd heights the middle row stays put.
        if (height > 0)
        {
            var row = ArrayPool<byte>.Shared.Rent(stride);
            try
            {
                for (var y = 0; y < pixelHeight / 2; y++)
                {
                    var top = bytes.Slice(offset + y * stride, stride);
                    var bottom = bytes.Slice(offset + (pixelHeight - y - 1) * stride, stride);
                    top.CopyTo(row);
                    bottom.CopyTo(top);
                    row.AsSpan(0, stride).CopyTo(bottom);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(row);
            }
        }
        GCHandle pin = default;
        BitmapSource source;
        try
        {
            // BitmapSource.Create copies the pixels out of the pinned array, so the pin ends here
            // and the array can go back to the cache.
            pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            source = BitmapSource.Create(
                width, pixelHeight, 96, 96, PixelFormats.Bgr32, null,
                IntPtr.Add(pin.AddrOfPinnedObject(), offset), stride * pixelHeight, stride);
        }
        finally
        {
            if (pin.IsAllocated)
                pin.Free();
        }
        source.Freeze();
        if (decodeWidth == 0 && decodeHeight == 0) return source;
        // With one decode side 0, the other follows the aspect ratio by integer division: a 1000 x
        // 1500 image with decodeHeight 1782 gives width 1000 × 1782 / 1500 = 1188.
        var outputWidth = decodeWidth > 0 ? decodeWidth : Math.Max(
            1, width * decodeHeight / pixelHeight);
        var outputHeight = decodeHeight > 0 ? decodeHeight : Math.Max(
            1, pixelHeight * decodeWidth / width);
        if (outputWidth == width && outputHeight == pixelHeight) return source;
        var scaled = new WriteableBitmap(new TransformedBitmap(
            source,
            new ScaleTransform(outputWidth / (double)width, outputHeight / (double)pixelHeight)));
        scaled.Freeze();
        return scaled;
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set before disposing the stream, so renders still waiting on the gate throw once they
        // get it. The stream is disposed only once the gate is free, never under a running render.
        disposed = true;
        // Dispose returns at once; the continuation runs whenever the gate next becomes free.
        renderGate.WaitAsync().ContinueWith(_ => stream.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// Pixel budget for the longest side of an on-screen page: the active zoom
    /// with some headroom, at the system display scale, capped at 4096 pixels.
    /// </summary>
    public static int DisplayLongestSide(double width, double height, double scale)
    {
        var dipScale = Math.Max(1.0, GetDpiForSystem() / 96.0);
        // Same formula as the display-mode decode size in RenderPageAsync; keep the two in step or
        // predicted sizes will differ from rendered ones.
        return Math.Min(4096, (int)Math.Ceiling(Math.Max(width, height) * Math.Min(
            scale * 1.5,
            4096.0 / (Math.Max(width, height) * dipScale))
            * dipScale));
    }

    public Task<BitmapSource> RenderRegionAsync(
        int index, System.Windows.Rect region, double pixelsPerDip)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Region is in page units; the sum test rejects any NaN or infinite component at once, and
        // 0.01 of slack at the right and bottom absorbs rounding. All failures, including a bad
        // pixelsPerDip, are reported under the region parameter name.
        if (region.IsEmpty || !double.IsFinite(
                region.X + region.Y + region.Width + region.Height)
            || region.Width <= 0 || region.Height <= 0
            || region.Left < 0 || region.Top < 0 ||
            region.Right > sizes[index].Width + 0.01 ||
            region.Bottom > sizes[index].Height + 0.01 ||
            !double.IsFinite(pixelsPerDip) || pixelsPerDip <= 0 ||
            pixelsPerDip > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(region));
        }
        return Task.Run(() => RenderRegionCoreAsync(index, region, pixelsPerDip));
    }

    /// <summary>
    /// Target size is fixed before waiting on the gate. For a 300 x 400 region at 10 pixels per
    /// DIP: min(10, 2560 / 400 = 6.4, √(6,000,000 / 120,000) ≈ 7.07) = 6.4, giving 1920 x 2560.
    /// </summary>
    async Task<BitmapSource> RenderRegionCoreAsync(
        int index, System.Windows.Rect region, double pixelsPerDip)
    {
        // 6 megapixels per tile keeps the worst-case memory bounded.
        var scale = Math.Min(pixelsPerDip, Math.Min(
            2560 / Math.Max(region.Width, region.Height),
            Math.Sqrt(6_000_000.0 / (region.Width * region.Height))));
        var width = Math.Max(1, (int)Math.Floor(region.Width * scale));
        var height = Math.Max(1, (int)Math.Floor(region.Height * scale));
        await renderGate.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var page = pdf.GetPage((uint)index);
            var output = new InMemoryRandomAccessStream();
            try
            {
                var dipScale = Math.Max(1.0, GetDpiForSystem() / 96.0);
                var options = new PdfPageRenderOptions
                {
                    SourceRect = new Windows.Foundation.Rect(region.X, region.Y, region.Width, region.Height),
                    DestinationWidth = (uint)Math.Max(1, Math.Ceiling(width / dipScale)),
                    DestinationHeight = (uint)Math.Max(1, Math.Ceiling(height / dipScale)),
                    BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId
                };
                // Same one-retry scheme as RenderPageAsync, but the BMP is decoded to learn the
                // real size, then scaled down exactly when the renderer overshot.
                for (var attempt = 0; ; attempt++)
                {
                    output.Size = 0;
                    output.Seek(0);
                    await page.RenderToStreamAsync(output, options);

                    BitmapSource Decode()
                    {
                        var size = checked((int)output.Size);
                        var bytes = RentDisplayBuffer(size);
                        try
                        {
                            // Reads from offset 0 through a new input stream, so no rewind is
                            // needed; ReadExactly throws if fewer bytes arrive than Size reported.
                            using var input = output.GetInputStreamAt(0);
                            using var source = input.AsStreamForRead();
                            source.ReadExactly(bytes, 0, size);
                            // Zero decode sizes keep the native resolution; the size check below
                            // does the scaling.
                            var pixels = TryDisplayPixels(bytes, size, 0, 0);
                            if (pixels is not null)
                                return pixels;
                            using var fallback = new MemoryStream(bytes, 0, size, false);
                            var frame = new WriteableBitmap(BitmapFrame.Create(
                                fallback, BitmapCreateOptions.PreservePixelFormat,
                                BitmapCacheOption.OnLoad));
                            frame.Freeze();
                            return frame;
                        }
                        finally
                        {
                            ReturnDisplayBuffer(bytes);
                        }
                    }
                    var native = await Task.Run(Decode);
                    if (native.PixelWidth >= width && native.PixelHeight >= height)
                    {
                        if (native.PixelWidth == width && native.PixelHeight == height)
                            return native;
                        var scaled = new WriteableBitmap(new TransformedBitmap(
                            native,
                            new ScaleTransform(
                                width / (double)native.PixelWidth,
                                height / (double)native.PixelHeight)));
                        scaled.Freeze();
                        return scaled;
                    }
                    if (attempt != 0)
                    {
                        throw new InvalidOperationException(
                            "Il renderer non ha prodotto il dettaglio richiesto.");
                    }
                    var enlarge = Math.Max(
                        width / (double)native.PixelWidth,
                        height / (double)native.PixelHeight);
                    options.DestinationWidth = (uint)Math.Ceiling(
                        options.DestinationWidth * enlarge);
                    options.DestinationHeight = (uint)Math.Ceiling(
                        options.DestinationHeight * enlarge);
                }
            }
            finally
            {
                output.Dispose();
            }
        }
        finally
        {
            renderGate.Release();
        }
    }
}
