using System.Drawing;

using PELTELOR.ElreVia.Core.Security;

namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// The host's security UI service and the plug-in's images.
    /// </summary>
    public static class Helper
    {
        // Blank placeholders: the plug-in's own art is missing.
        internal static readonly Bitmap BITMAP_REFRESH = new Bitmap(16, 16);
        internal static readonly Bitmap BITMAP_REFRESH_90_DEGREE = new Bitmap(16, 16);
        internal static readonly Bitmap BITMAP_CREATE_CERT = new Bitmap(16, 16);
        internal static readonly Bitmap BITMAP_DOWNLOAD = new Bitmap(16, 16);
        internal static readonly Bitmap BITMAP_UPLOAD = new Bitmap(16, 16);

        /// <summary>
        /// The host's security UI service, set by the host when it starts the plug-in.
        /// </summary>
        public static ISecurityUIService UIService { get; set; }

        /// <summary>
        /// The text of a scenario's component, never null.
        /// </summary>
        internal static string CheckInformation(string component)
        {
            return component ?? string.Empty;
        }
    }
}
