// Stand-in for the host application's localization service: a key is looked up in the string
// resources that the plug-in assembly itself carries.
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Aurora.Runtime
{
    public static class PluginLocalizationService
    {
        public static string T(Assembly assembly, string key, string fallback)
        {
            return Lookup(assembly, key) ?? fallback;
        }

        public static string Format(Assembly assembly, string key, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, Lookup(assembly, key) ?? key, args ?? new object[0]);
        }

        private static string Lookup(Assembly assembly, string key)
        {
            if (assembly == null || string.IsNullOrEmpty(key))
                return null;

            const string suffix = ".resources";
            foreach (string name in assembly.GetManifestResourceNames().Where(name => name.EndsWith(suffix)))
            {
                string text = new ResourceManager(name.Substring(0, name.Length - suffix.Length), assembly).GetString(key, CultureInfo.CurrentUICulture);
                if (text != null)
                    return text;
            }

            return null;
        }
    }
}
