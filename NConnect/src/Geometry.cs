/*
 * Plane geometry helpers: the intersection points of two circles, the distance from a point to a
 * line segment, and the plain distance between two points. The methods share no state, and the
 * segment distance falls back to the point distance at its ends.
 */
using System;

using System.Drawing;

internal static class Geometry
{
    /// <summary>
    /// Works along the chord through both crossings: a is the distance from the first centre to the
    /// chord's midpoint and h is half the chord. For example, centres (0,0) and (0,8) with both
    /// radii 5 give d 8, a 4 and h 3, so p1 is (3,4) and p2 is (-3,4). Circles that do not meet
    /// make r*r - a*a negative, so both points come out NaN.
    /// </summary>
    public static void ComputeCircleIntersections(float x_0, float y_0, float r, float x_1, float y_1, float r1, out PointF p1, out PointF p2)
    {
        float C2X = x_0 - x_1;
        float C2Y = y_0 - y_1;

        double d = SquareRoot(C2X * C2X + C2Y * C2Y);

        double a = ((r * r) - (r1 * r1) + (d * d)) / (2.0 * d);

        double h = SquareRoot((r * r) - (a * a));

        double cx2 = x_0 + a * (x_1 - x_0) / d;
        double cy2 = y_0 + a * (y_1 - y_0) / d;

        p1 = new PointF((float)(cx2 + h * (y_1 - y_0) / d), (float)(cy2 - h * (x_1 - x_0) / d));
        p2 = new PointF((float)(cx2 - h * (y_1 - y_0) / d), (float)(cy2 + h * (x_1 - x_0) / d));
    }


    public static double DistanceToSegment(PointF metricPoint, PointF lineStart, PointF lineEnd)
    {
        if (lineStart.Equals(lineEnd))
            return PointDistance(metricPoint, lineStart);

        var mix = (metricPoint.X - lineStart.X) * (lineEnd.X - lineStart.X) + (metricPoint.Y - lineStart.Y) * (lineEnd.Y - lineStart.Y);

        var l2 = (lineEnd.X - lineStart.X) * (lineEnd.X - lineStart.X) + (lineEnd.Y - lineStart.Y) * (lineEnd.Y - lineStart.Y);

        // r is where the point projects along the segment, 0 at lineStart and 1 at lineEnd.
        // Outside that range the nearest point is an end.
        var r = mix / l2;
        if (r <= 0.0)
            return PointDistance(metricPoint, lineStart);
        if (r >= 1.0)
            return PointDistance(metricPoint, lineEnd);

        // s is the signed cross product divided by the squared length, so s times the length is
        // the perpendicular distance. For example, ends (0,0) and (10,0) with point (5,3) give r
        // 0.5, s -0.3 and a result of 3.
        double s = ((lineStart.Y - metricPoint.Y) * (lineEnd.X - lineStart.X) - (lineStart.X - metricPoint.X) * (lineEnd.Y - lineStart.Y)) / ((lineEnd.X - lineStart.X) * (lineEnd.X - lineStart.X) + (lineEnd.Y - lineStart.Y) * (lineEnd.Y - lineStart.Y));

        return Math.Abs(s) * Math.Sqrt((lineEnd.X - lineStart.X) * (lineEnd.X - lineStart.X) + (lineEnd.Y - lineStart.Y) * (lineEnd.Y - lineStart.Y));
    }

    private static double PointDistance(PointF circle_center, PointF lineStart)
    {//calculate distance between two points
        return Math.Sqrt(Math.Pow(circle_center.X - lineStart.X, 2) + Math.Pow(circle_center.Y - lineStart.Y, 2));
    }

    public static double Distance(PointF circle_center, PointF lineStart)
    {//calculate distance between two points
        return Math.Sqrt(Math.Pow(circle_center.X - lineStart.X, 2) + Math.Pow(circle_center.Y - lineStart.Y, 2));
    }



    internal static double SquareRoot(double s)
    {
        return Math.Sqrt(s);
    }
}
