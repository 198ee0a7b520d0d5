/*
 * Holds the decoded pixels of a PDF image along with the two edge vectors of its placement on the
 * page. Open is the only way to build one. It returns null for an oversized, undecodable or
 * degenerate image, so every instance has pixels and a placement with non-zero area.
 */
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SysCollectionsMarshal = System.Runtime.InteropServices.CollectionsMarshal;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Tables;

namespace Melbera.Reader;

public static partial class WordExport
{
    sealed partial class OcrBitmap
    {
        readonly byte[] pixels;
        readonly int width, height;
        /// <summary>
        /// (ux, uy) runs along the top edge and (vx, vy) down the left edge from the top-left
        /// corner. Their cross product is the signed area: an axis-aligned 100 by 50 placement with
        /// Y up gives 100 * -50 - 0 * 0 = -5000.
        /// </summary>
        readonly double ux, uy, vx, vy, determinant;

        public IPdfImage Source { get; }

        OcrBitmap(IPdfImage source, byte[] pixels, int width, int height)
        {
            Source = source;
            this.pixels = pixels;
            this.width = width;
            this.height = height;
            ux = source.Bounds.TopRight.X - source.Bounds.TopLeft.X;
            uy = source.Bounds.TopRight.Y - source.Bounds.TopLeft.Y;
            vx = source.Bounds.BottomLeft.X - source.Bounds.TopLeft.X;
            vy = source.Bounds.BottomLeft.Y - source.Bounds.TopLeft.Y;
            determinant = ux * vy - uy * vx;
        }

        public static OcrBitmap? Open(IPdfImage image)
        {
            // The multiplication is done in long so that large dimensions cannot overflow int.
            // Images over 40 million samples are skipped before any decoding.
            if (image.WidthInSamples * (long)image.HeightInSamples > 40_000_000) return null;
            if (!image.TryGetPng(out var buffer))
            {
                buffer = image.RawMemory.ToArray();
                // Without a PNG form, only raw data that begins with the JPEG start-of-image bytes
                // is passed on to decoding.
                if (buffer.Length < 2 || buffer[0] != 0xFF || buffer[1] != 0xD8) return null;
            }
            if (DecodeWordImage(buffer) is not var (bitmap, width, height)) return null;
            var result = new OcrBitmap(image, bitmap, width, height);
            // An area under .01 means the bounds collapse to a line or a point, and such images
            // are dropped.
            return Math.Abs(result.determinant) < .01 ? null : result;
        }
    }
}
