// Stand-in for the host application's licence store (Aurora.Runtime.license): it only removes
// the stored licence file; it creates no licence and no key.
using System;
using System.IO;

namespace Aurora.Runtime
{
    public static class license
    {
        internal static string LicensePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Aurora",
                    "license.dat");
            }
        }

        public static void removeLicense()
        {
            if (!File.Exists(LicensePath))
            {
                throw new FileNotFoundException("No stored license was found at " + LicensePath + ".");
            }

            File.Delete(LicensePath);
        }
    }
}
