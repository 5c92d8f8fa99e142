/*
 * Reads and writes one on/off switch kept in a process environment variable instead of a field.
 * IsEnabled re-reads the variable on every access, so a change made by ApplyProcessSetting or by
 * any other code in the process takes effect at once. Child processes started afterwards inherit
 * the value.
 */
using System;

namespace Aurora.Core
{
    public static class AuroraTraceDebug
    {
        public const string EnvironmentVariableName = "AURORA_WRITE_TRACE_DEBUG";

        public static bool IsEnabled
        {
            get
            {
                return IsEnabledValue(Environment.GetEnvironmentVariable(EnvironmentVariableName));
            }
        }

        /// <summary>
        /// Passing null to SetEnvironmentVariable deletes the variable, so disabling removes it
        /// rather than storing "0".
        /// </summary>
        public static void ApplyProcessSetting(bool enabled)
        {
            Environment.SetEnvironmentVariable(EnvironmentVariableName, enabled ? "1" : null, EnvironmentVariableTarget.Process);
        }

        /// <summary>
        /// Matching ignores case after trimming, so " TRUE " gives true. Any value outside
        /// 1/true/yes/on, such as "0" or "enabled", gives false.
        /// </summary>
        private static bool IsEnabledValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }
    }
}
