/*
 * Computes the bounding rectangle of a rotated size and the offset that moves that rectangle back
 * to the origin.
 */
using System.Windows;
using System.Windows.Media;
using Rect = System.Windows.Rect;
using Matrix = System.Windows.Media.Matrix;

namespace Melbera.Reader;

public static class ObjectRotation
{
    public static double Normalize(double angle)
        => RotationGeometry.Normalize(angle);

    public static Rect Bounds(Size size,double angle)
    {
        double normalized=Normalize(angle);
        // Quarter turns are built directly rather than through a transform; for example, 100×50 at
        // 90 degrees gives (-50, 0, 50, 100).
        if(normalized==0)return new(0,0,size.Width,size.Height);
        if(normalized==90)return new(-size.Height,0,size.Height,size.Width);
        if(normalized==180)return new(-size.Width,-size.Height,size.Width,size.Height);
        if(normalized==270)return new(0,-size.Width,size.Height,size.Width);
        var rotate=new RotateTransform(normalized);
        return rotate.TransformBounds(new Rect(size));
    }

    /// <summary>
    /// For the 100×50 size at 90 degrees, the bounds start at (-50, 0), so the offset is (50, 0).
    /// </summary>
    public static System.Windows.Point Offset(Size size,double angle)
    {
        var bounds=Bounds(size,angle);
        return new(-bounds.Left,-bounds.Top);
    }

    /// <summary>
    /// Angles above 180 become negative; for example, 270 becomes -90.
    /// </summary>
    public static double DisplayAngle(double angle)
        => angle>180?angle-360:angle;
}
