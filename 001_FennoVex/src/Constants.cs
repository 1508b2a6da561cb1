/*
 * Holds the application's shared settings: paths derived from the running executable, file
 * extensions and dialog filters, frozen WPF brushes and pens, zoom, grid and stream limits,
 * printing text settings and the version. Static field initializers run in textual order before
 * the static constructor body. Later fields can therefore build on earlier ones, such as APP_PATH
 * on EXECUTABLE_PATH and the pens on their brushes. The constructor then builds DMX_INVALID_BRUSH
 * from COL_INVALID_DMX and tries to create the config folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Reflection;

namespace FennoVex
{
    /// <summary>
    /// Constants for the dmxPatch application.
    /// </summary>
    public static class Constants
    {

        #region file and path constants

        /// <summary>
        /// The executable's path, taken from the entry assembly's location.
        /// </summary>
        internal static string EXECUTABLE_PATH = Assembly.GetEntryAssembly().Location;
        /// <summary>
        /// Cuts the path at its last separator, so "dir\app.exe" becomes "dir", with no trailing
        /// separator; LIBRARY_PATH and DEFAULT_STATE_ANALYZER_XML therefore add one themselves.
        /// </summary>
        internal static string APP_PATH = EXECUTABLE_PATH.Substring(0, EXECUTABLE_PATH.LastIndexOf(Path.DirectorySeparatorChar));
        internal static string LIBRARY_PATH = APP_PATH + Path.DirectorySeparatorChar + "library";
        internal static string DEFAULT_STATE_ANALYZER_XML = APP_PATH + Path.DirectorySeparatorChar + "DefaultStateDefines.xml";

        /// <summary>
        /// Computed once when the class initializes; the static constructor only tries to create
        /// this folder and does not guarantee it exists.
        /// </summary>
        internal static readonly string APP_CONFIG_PATH = (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) // gets the %ProgramData%\VellaRia-Systems GmbH\PixelPatch path for writing program settings
            + Path.DirectorySeparatorChar + "VellaRia-Systems GmbH"
            + Path.DirectorySeparatorChar + "PixelPatch";

        internal const String ELEMENT_TEMPLATE_FILE_FILTER = "*.xml";

        internal const String PATCH_FILE_EXTENSION = ".s3p";
        internal const String PATCH_FILE_DIALOG_FILTER = "VellaRia PixelPatch|*.s3p";

        internal const String STREAM_FILE_EXTENSION = ".s3s";
        internal const String STREAM_FILE_FILTER = "VellaRia StreamFile|*.s3s";
        
        // ClipboardID
        internal const String CLIPBOARD_ID = "S3P Elements";


        #endregion

        #region gui constants

        // colors and brushes
        internal static readonly Brush SELECTION_BRUSH = new SolidColorBrush(Color.FromRgb(50, 50, 255)).GetAsFrozen() as Brush;
        /// <summary>
        /// Must stay below SELECTION_BRUSH: initializers run top to bottom, so moving it above
        /// would hand the pen a null brush.
        /// </summary>
        internal static readonly Pen SELECTION_PEN = new Pen(SELECTION_BRUSH, 10).GetAsFrozen() as Pen;

        internal static readonly Brush ELEMENT_FILL_BRUSH = new SolidColorBrush(Colors.White).GetAsFrozen() as Brush;
        internal static readonly Brush ELEMENT_OUTLINE_BRUSH = new SolidColorBrush(Colors.Black).GetAsFrozen() as Brush;
        /// <summary>
        /// Relies on ELEMENT_OUTLINE_BRUSH being initialized first, as with SELECTION_PEN.
        /// </summary>
        internal static readonly Pen OUTLINE_PEN = new Pen(ELEMENT_OUTLINE_BRUSH, 1).GetAsFrozen() as Pen;

        /// <summary>
        /// Has no initializer because the static constructor builds this gradient and assigns it.
        /// </summary>
        internal static readonly Brush DMX_INVALID_BRUSH;

        internal static readonly Brush LED_COLOR_BRUSH = new SolidColorBrush(Colors.Red).GetAsFrozen() as Brush;

        /// <summary>
        /// Already set when the static constructor reads it, because field initializers run before
        /// the constructor body.
        /// </summary>
        internal static readonly Color COL_INVALID_DMX = Color.FromRgb(180, 90, 90);

        internal const double SCALE_MIN = 0.1;
        internal const double SCALE_DEFAULT = 2d;
        internal const double SCALE_MAX = 200;

        internal const double MOVE_BORDER_SIZE = 20;
        internal const double MOVE_BORDER_STEP = 20;
        internal const double MOVE_BORDER_SPEED_DIV = 5;

        internal const double GRID_SIZE_MIN = 5;
        internal const double GRID_SIZE_MAX = 1000;

        #endregion

        #region printing constants

        internal static readonly Typeface PRINTING_TEXTFACE = new Typeface("Arial");
        internal static readonly Brush PRINTING_TEXTCOLOR = Brushes.Black;
        internal static readonly double PRINTING_TEXTSIZE = 50;

        internal static readonly string VERSION_STRING = "V" + Assembly.GetEntryAssembly().GetName().Version;

        #endregion

        /// <summary>
        /// Unlike VERSION_STRING, reads the entry assembly's version again on every access.
        /// </summary>
        internal static Version AppVersion
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        #region stream constants

        internal const double RESOLUTION_SCALE_MIN = 0.01;
        internal const double RESOLUTION_SCALE_STEP = 1;
        internal const double RESOLUTION_SCALE_MAX = 200d;

        internal const long SER_INITIAL_OFFSET = 512;

        #endregion

        internal const int MAX_UNIVERSE = 2559;


        static Constants()
        {

            #region setup invalid dmx brush
            // Diagonal white to red to white band; the middle stop is COL_INVALID_DMX.
            GradientStopCollection gsc = new GradientStopCollection();
            // Offsets below 0.2 and above 0.8 are flat white, so only the middle diagonal band
            // shows the colour.
            gsc.Add(new GradientStop(Colors.White, 0.2));
            gsc.Add(new GradientStop(COL_INVALID_DMX, 0.5));
            gsc.Add(new GradientStop(Colors.White, 0.8));
            // Points (0,0) to (1,1) are relative to the painted shape's bounding box, so the band
            // runs corner to corner whatever the element's size.
            LinearGradientBrush lgb = new LinearGradientBrush(gsc, new Point(0, 0), new Point(1, 1)); // create brush
            DMX_INVALID_BRUSH = lgb.GetAsFrozen () as Brush;
            #endregion

            #region try to create the application config path
            // Any failure is swallowed: an exception thrown here would surface as a
            // TypeInitializationException and make every member of Constants unusable.
            if (!Directory.Exists(APP_CONFIG_PATH))
            {
                try
                {
                    Directory.CreateDirectory(APP_CONFIG_PATH);
                }
                catch { } // do nothing if the directory could not be created
            }
            #endregion
        }
    }
}
