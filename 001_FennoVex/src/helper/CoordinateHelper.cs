using System;
using System.Windows;
using FennoVex.resolutions;

namespace FennoVex.helper
{
    /// <summary>
    /// Geometry helpers in canvas units; angles are given in degrees.
    /// </summary>
    static class CoordinateHelper
    {
        /// <summary>
        /// rotates a vector about an angle
        /// </summary>
        /// <param name="v">the vector to rotate</param>
        /// <param name="angle">the angle to rotate</param>
        /// <returns>the rotated vector</returns>
        public static Vector RotateVector(Vector v, double angle)
        {
            // Standard 2D rotation; with y pointing down on the WPF canvas a positive angle turns
            // clockwise on screen. Example: (1,0) at 90 gives (0,1).
            double angleRad = AngleDegreesToRad(angle);
            double newX = v.X * Math.Cos(angleRad) - v.Y * Math.Sin(angleRad);
            double newY = v.X * Math.Sin(angleRad) + v.Y * Math.Cos(angleRad);
            return new Vector(newX, newY);
        }

        /// <summary>
        /// converts an angle in degrees to radians
        /// </summary>
        /// <param name="degAngle">the angle in degrees</param>
        /// <returns>the angle in radians</returns>
        public static double AngleDegreesToRad(double degAngle)
        {
            return Math.PI * degAngle / 180.0;
        }

        /// <summary>
        /// rounds a vector to an interval step
        /// </summary>
        /// <param name="v">the vector to round</param>
        /// <param name="interval">the interval to round in</param>
        /// <returns>the rounded vector</returns>
        public static Vector roundToInterval(Vector v, double interval)
        {
            // Rounds each axis to the nearest multiple of interval using Math.Round's banker's
            // rounding, so (7.5,2) with interval 5 gives (10,0); an interval of 0 gives NaN.
            double x = Math.Round(v.X / interval) * interval;
            double y = Math.Round(v.Y / interval) * interval;
            return new Vector(x, y);
        }

        /// <summary>
        /// sets a given point to be the nearest grid point
        /// </summary>
        /// <param name="p">the point to put on grid</param>
        /// <param name="gridInterval">the grid distance</param>
        /// <returns>the point moved to nearest grid point</returns>
        public static Point findNearestGridPoint(Point p, double gridInterval)
        {
            // Same rounding as roundToInterval applied to a point; example (12,18) on grid 10
            // gives (10,20).
            double x = Math.Round(p.X / gridInterval) * gridInterval;
            double y = Math.Round(p.Y / gridInterval) * gridInterval;
            return new Point(x, y);
        }

        /// <summary>
        /// checks if four given points build a well ordered ring rectangle
        /// </summary>
        /// <param name="pts">the four corner points</param>
        /// <returns>the rectangle spanned by the points, or Rect.Empty if they build none</returns>
        public static Rect DoPointsBuildARectangle(Point[] pts)
        {
            if (pts.Length != 4)
                return Rect.Empty;

            // Accepts the corners in ring order starting either vertically or horizontally, so
            // (0,0),(0,5),(4,5),(4,0) builds a rectangle; points out of ring order or tilted give
            // Rect.Empty.
            if ((pts[0].X == pts[1].X && pts[2].X == pts[3].X
                        && pts[0].Y == pts[3].Y && pts[1].Y == pts[2].Y)
                    || (pts[0].X == pts[3].X && pts[1].X == pts[2].X
                        && pts[0].Y == pts[1].Y && pts[2].Y == pts[3].Y))
            {
                // Opposite corners 0 and 2 span the rectangle, in whichever direction they lie.
                return new Rect(pts[0], pts[2]);
            }
            else
                return Rect.Empty;
        }

        /// <summary>
        /// calculates the screen rectangle for a source resolution with a given scale and origin offset
        /// </summary>
        /// <param name="res">he resolution for which to calculate</param>
        /// <param name="scale">the screen scale</param>
        /// <param name="ptOrigin">the origin offset</param>
        /// <returns>a rectangle which represents the position and dimension of the resolution</returns>
        public static Rect CalculateScreenRect(AbstractSourceResolution res, double scale, Point ptOrigin)
        {
            // Pixel counts times per-pixel scale, divided by the screen scale; example 10 pixels
            // at ScaleX 25 with screen scale 5 gives 50.
            double width = res.Resolution.Width * res.ScaleX / scale;
            double height = res.Resolution.Height * res.ScaleY / scale;

            double x = 0;
            double y = 0;
            if (res is DerivedSourceResolution)
            {
                DerivedSourceResolution derRes = (DerivedSourceResolution)res;
                // A derived resolution is placed relative to its parent display, adding the parent
                // offset in parent units to its own offset in its own units, minus half a pixel so
                // that pixel centres sit on the offset coordinates.
                x = ((derRes.ParentDisplay.OffsetX * derRes.ParentDisplay.ScaleX
                        + derRes.OffsetX * derRes.ScaleX - derRes.ScaleX / 2.0) 
                    / scale) + ptOrigin.X;
                y = ((derRes.ParentDisplay.OffsetY * derRes.ParentDisplay.ScaleY
                        + derRes.OffsetY * derRes.ScaleY - derRes.ScaleY / 2.0)
                    / scale) + ptOrigin.Y;
            }
            else
            {
                // Example: OffsetX 2, ScaleX 10, screen scale 1 and origin 0 give x = 15, the left
                // edge of a pixel centred at 20.
                x = ((res.OffsetX - 0.5) * res.ScaleX / scale) + ptOrigin.X;
                y = ((res.OffsetY - 0.5) * res.ScaleY / scale) + ptOrigin.Y;
            }
            return new Rect( x, y, width, height );
        }
    }
}
