/*
 * Looks up localized strings by key in the assembly's embedded resources. When no string is found,
 * the key itself is returned.
 */
using System.Resources;

namespace XResourceUtils
{
    /// <summary>The app's localized strings (Strings/Resources.resx).</summary>
    public static class XRUtils
    {
        static readonly ResourceManager resourceManager = new ResourceManager("ClassLibraryUnoUWP.Strings.Resources", typeof(XRUtils).Assembly);

        public static string GetString(string sKey)
        {
            return resourceManager.GetString(sKey) ?? sKey;
        }
    }
}
