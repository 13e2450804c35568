using System.Drawing;

namespace Six.Win.Properties
{
    // Resources embedded in the assembly (EmbeddedResource).
    internal static class Resources
    {
        // The close icon drawn on each tab (16x16).
        internal static Icon window_close
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("Six.Win.window_close.ico")); }
        }
    }
}
