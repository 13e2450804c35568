using System.Drawing;

namespace BraroNex.Properties
{
    // The tab images, embedded by BraroNex.csproj; their order in Form1_Load is the image index.
    internal static class Resources
    {
        static Bitmap get(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("BraroNex." + name + ".png"));
        }

        internal static Bitmap IQ { get { return get("IQ"); } }
        internal static Bitmap RENLEFEN { get { return get("RENLEFEN"); } }
        internal static Bitmap OLEDB { get { return get("OLEDB"); } }
        internal static Bitmap MDF { get { return get("MDF"); } }
    }
}
