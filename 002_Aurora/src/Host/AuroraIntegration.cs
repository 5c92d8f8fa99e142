/*
 * Exposes the exports of Aurora.Adapter.dll to this assembly as internal static methods that
 * forward their arguments unchanged. RegisterUser3 is the only member that returns a uint, which
 * is the type every other member takes as userId. All other calls return void, so the native side
 * reports no result or error code through them. The DLL is found and bound by name on first use.
 * If it cannot be loaded, that first call throws DllNotFoundException, and a missing export throws
 * EntryPointNotFoundException.
 */
using System.Runtime.InteropServices;

namespace Aurora.Host
{
    public static class AuroraIntegration
    {
        internal static void SelectJobVariables(uint userId, string key, bool ext)
        {
            NativeMethods.SelectJobVariables(userId, key, ext);
        }

        internal static void ExecuteJob(uint userId, string jobData, string jobName)
        {
            NativeMethods.ExecuteJobWithName(userId, jobData, jobName);
        }

        internal static void ValidateJob(uint userId, string jobData, string jobName)
        {
            NativeMethods.ValidateJobWithName(userId, jobData, jobName);
        }

        internal static void ContinueJob(uint userId)
        {
            NativeMethods.ContinueJob(userId);
        }

        internal static void CancelJob(uint userId)
        {
            NativeMethods.CancelJob(userId);
        }

        internal static void PauseJob(uint userId)
        {
            NativeMethods.PauseJob(userId);
        }

        internal static void EndPauseJob(uint userId)
        {
            NativeMethods.EndPauseJob(userId);
        }

        internal static void AcknowledgeError(uint userId)
        {
            NativeMethods.AcknowledgeError(userId);
        }

        /// <summary>
        /// The callback structure is passed by reference, so the native side sees the caller's
        /// instance and can write back into it. Any delegates it holds must stay reachable while
        /// native code may call them.
        /// </summary>
        internal static uint RegisterUser3(ref AuroraCallback Callback)
        {
            return NativeMethods.RegisterUser3(ref Callback);
        }

        internal static void UnregisterUser(uint userId)
        {
            NativeMethods.UnregisterUser(userId);
        }

        /// <summary>
        /// No CallingConvention is given, so these imports use the platform default (Winapi, which
        /// is StdCall on 32-bit Windows). The entry names carry no decoration.
        /// </summary>
        private static class NativeMethods
        {
            private const string _dll = "Aurora.Adapter.dll";

            /// <summary>
            /// LPWStr sends each string as a null-terminated UTF-16 pointer. Bool is marshalled as
            /// a 4-byte Win32 BOOL, not a 1-byte value.
            /// </summary>
            [DllImport(NativeMethods._dll, EntryPoint = "SelectJobVariables")]
            internal static extern void SelectJobVariables(uint userId, [MarshalAs(UnmanagedType.LPWStr)] string key, [MarshalAs(UnmanagedType.Bool)] bool ext);

            [DllImport(NativeMethods._dll, EntryPoint = "ExecuteJobWithName")]
            internal static extern void ExecuteJobWithName(uint userId, [MarshalAs(UnmanagedType.LPWStr)] string jobData, [MarshalAs(UnmanagedType.LPWStr)] string jobName);

            [DllImport(NativeMethods._dll, EntryPoint = "ValidateJobWithName")]
            internal static extern void ValidateJobWithName(uint userId, [MarshalAs(UnmanagedType.LPWStr)] string jobData, [MarshalAs(UnmanagedType.LPWStr)] string jobName);

            [DllImport(NativeMethods._dll, EntryPoint = "ContinueJob")]
            internal static extern void ContinueJob(uint userId);

            [DllImport(NativeMethods._dll, EntryPoint = "CancelJob")]
            internal static extern void CancelJob(uint userId);

            [DllImport(NativeMethods._dll, EntryPoint = "PauseJob")]
            internal static extern void PauseJob(uint userId);

            [DllImport(NativeMethods._dll, EntryPoint = "EndPauseJob")]
            internal static extern void EndPauseJob(uint userId);

            [DllImport(NativeMethods._dll, EntryPoint = "RegisterUser3")]
            internal static extern uint RegisterUser3(ref AuroraCallback Callback);

            [DllImport(NativeMethods._dll, EntryPoint = "AcknowledgeError")]
            internal static extern void AcknowledgeError(uint userId);

            [DllImport(NativeMethods._dll, EntryPoint = "UnregisterUser")]
            internal static extern void UnregisterUser(uint userId);
        }
    }
}
