// Stand-in for the host application's label helpers: labels written into VAR and XML text are
// kept to one line.
using System.Text.RegularExpressions;

namespace Aurora.Runtime
{
    public static class helpers
    {
        /// <summary>Line breaks and tabs become spaces, runs of spaces one space, and the ends are trimmed.</summary>
        public static string prepareLabel(string label)
        {
            return Regex.Replace(label ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <summary>A prepared label without the separators that end it, as in "Brand:" to "Brand".</summary>
        public static string prepareLabelTrimEndChar(string label)
        {
            return prepareLabel(label).TrimEnd('-', ':', ';', ',', '.', ' ');
        }
    }
}
