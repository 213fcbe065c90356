/*
 * Serves the embedded HH400px image through one shared ResourceManager reading the named resource
 * set of this assembly.
 */
namespace Sicherungsroboter.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The program's resources (Resources.resx).
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceMan = new ResourceManager("Sicherungsroboter.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap HH400px
        {
            // GetObject gives null for an unknown name, and the cast passes that null on.
            get { return (Bitmap)resourceMan.GetObject("HH400px"); }
        }
    }
}
