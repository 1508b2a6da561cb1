/*
 * Converts a point array into a PointCollection shifted so that its smallest X and smallest Y sit
 * at zero. Converting back is a plain copy.
 */
namespace FennoVex.gui.converter {
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Konvertierung zwischen Punkt-Arrays und PointCollections.
    /// </summary>
    internal class PointArrayToPointCollectionConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            Point[] pnts = value as Point[];
            // Example: (3,5) and (7,2) give a minimum of (3,2) and become (0,3) and (4,0). An
            // empty array yields an empty collection.
            if (pnts != null) {

                // Punkte müssen normiert sein
                Double minX = Double.MaxValue, minY = Double.MaxValue;

                for (int i = 0; i < pnts.Length; i++) {
                    minX = Math.Min(minX, pnts[i].X);
                    minY = Math.Min(minY, pnts[i].Y);
                }

                Vector offset = new Vector(-minX, -minY);
                PointCollection col = new PointCollection(pnts.Length);

                for (int i = 0; i < pnts.Length; i++) {
                    col.Add(pnts[i] + offset);
                }

                return col;
            }

            // Any value that is not a Point array yields UnsetValue, which lets the binding use
            // its fallback.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            PointCollection pnts = value as PointCollection;
            if (pnts != null) {
                // The shift from Convert is not undone, so points come back exactly as they are in
                // the collection.
                Point[] points = new Point[pnts.Count];

                Int32 i = 0;
                foreach (Point p in pnts) {
                    points[i++] = p;
                }

                return points;
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
