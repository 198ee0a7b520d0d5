/*
 * Computes rotation angles for a pointer gesture, keeps angles in the range 0 to 360, and measures
 * the box a rotated rectangle needs. It places a rotation handle inside the page and keeps a text
 * addition centred after rotation. It also reads signature ink from JSON and rejects input outside
 * fixed count and coordinate limits. RotationGesture feeds its angle through Normalize, and
 * Recenter takes sizes such as those Bounds returns.
 */
namespace Melbera.Reader
{
    public readonly record struct RotationGesture(double CenterX, double CenterY, double StartX, double StartY)
    {
        public double AngleAt(double original, double x, double y)
        {
            // A pointer closer than 3 units to the start point or the centre returns the original
            // angle, because Atan2 of such short vectors jumps wildly.
            const double minimumSquaredDistance = 9;
            if ((x - StartX) * (x - StartX) + (y - StartY) * (y - StartY) < minimumSquaredDistance || (x - CenterX) * (x - CenterX) + (y - CenterY) * (y - CenterY) < minimumSquaredDistance) return original;
            var start = Math.Atan2(StartY - CenterY, StartX - CenterX);
            var current = Math.Atan2(y - CenterY, x - CenterX);
            // IEEERemainder folds the swept angle into -180 to 180. A start at 170° and a current
            // position at -170° give -340, which becomes 20.
            var movement = Math.IEEERemainder((current - start) * 180 / Math.PI, 360);
            return RotationGeometry.Normalize(original + Math.Round(movement, 2));
        }
    }

    public static class RotationGeometry
    {
        public static double Normalize(double angle)
        {
            if (!double.IsFinite(angle)) throw new ArgumentOutOfRangeException(nameof(angle));
            // For -90, (-90 % 360 + 360) % 360 is 270. Rounding can turn 359.9999999 into 360, and
            // the next line folds that to 0.
            var result = Math.Round((angle % 360 + 360) % 360, 6);
            return result >= 360 ? 0 : result;
        }

        public static (double Width, double Height, double MinimumX, double MinimumY) Bounds(double width, double height, double angle)
        {
            // The width and height edge vectors are rotated separately. At 90° this gives size
            // (height, width), MinimumX = height and MinimumY = 0, the offset that moves the
            // rotated box's lowest corner to the origin.
            var (sin, cos) = Math.SinCos(angle * Math.PI / 180);
            var firstX = cos * width;
            var firstY = sin * width;
            var secondX = -sin * height;
            var secondY = cos * height;
            return (
                Math.Abs(firstX) + Math.Abs(secondX),
                Math.Abs(firstY) + Math.Abs(secondY),
                -Math.Min(0, firstX) - Math.Min(0, secondX),
                -Math.Min(0, firstY) - Math.Min(0, secondY));
        }

        public static (double CenterX, double CenterY, double HandleX, double HandleY) Handle(double x, double y, double halfHeight, double angle, double space, double radius, double width, double height)
        {
            var (sin, cos) = Math.SinCos(angle * Math.PI / 180);
            var distance = halfHeight + space;
            // Max keeps a valid range when the page is narrower than twice the radius.
            var safeWidth = Math.Max(radius, width - radius);
            var safeHeight = Math.Max(radius, height - radius);
            var handleX = x + sin * distance;
            var handleY = y - cos * distance;
            // A handle that falls outside the page is flipped to the opposite side. The clamp
            // below still holds if both sides are outside.
            if (handleX < radius || handleX > safeWidth || handleY < radius || handleY > safeHeight)
            {
                sin = -sin;
                cos = -cos;
                handleX = x + sin * distance;
                handleY = y - cos * distance;
            }
            return (x + sin * halfHeight, y - cos * halfHeight, Math.Clamp(handleX, radius, safeWidth), Math.Clamp(handleY, radius, safeHeight));
        }

        /// <summary>
        /// The position moves by half the size change, so the centre stays put. An addition larger
        /// than the page is pinned to 0.
        /// </summary>
        public static TextAddition Recenter(TextAddition original, double angle, double beforeWidth, double beforeHeight, double afterWidth, double afterHeight, double pageWidth, double pageHeight) => original with
        {
            Rotation = angle,
            X = Math.Clamp(original.X + (beforeWidth - afterWidth) / 2, 0, Math.Max(0, pageWidth - afterWidth)),
            Y = Math.Clamp(original.Y + (beforeHeight - afterHeight) / 2, 0, Math.Max(0, pageHeight - afterHeight)),
        };
    }

    public sealed record SignaturePoint(double X, double Y, float Pressure);
    public sealed record SignatureStroke(SignaturePoint[] Points, double Width, double Height);
    public static class SignatureInk
    {
        public static SignatureStroke[] Read(string data)
        {
            // The length is checked before deserializing, so very large input is never parsed.
            if (data.Length > 2_000_000) throw new InvalidDataException("La firma contiene troppi tratti.");
            var strokes = System.Text.Json.JsonSerializer.Deserialize<SignatureStroke[]>(data);
            // A null result or null stroke fails here. The points are summed as long values.
            if (strokes is not { Length: > 0 and <= 500 } || strokes.Any(s => s?.Points is null) || strokes.Sum(s => (long)s.Points.Length) > 20_000)
                throw new InvalidDataException("La firma deve contenere da 1 a 500 tratti e al massimo 20.000 punti.");
            // Every stroke needs at least one point, a width and height of 0.5 to 12, and points
            // within 640 by 220 with a pressure from 0 to 1.
            foreach (var stroke in strokes)
                if (stroke.Points is { Length: > 0 } && stroke.Width is >= .5 and <= 12 && stroke.Height is >= .5 and <= 12 && stroke.Points.All(p => p is not null && p.X is >= 0 and <= 640 && p.Y is >= 0 and <= 220 && p.Pressure is >= 0 and <= 1)) continue;
                else throw new InvalidDataException("Tratti della firma non validi.");
            return strokes;
        }
    }
}
