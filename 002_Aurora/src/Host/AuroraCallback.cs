/*
 * Groups the delegates that native code can call back into managed code, one field per event:
 * errors, logs, page and line output, printed data, progress, argument requests, end of execution,
 * XML results and variable lookups. The MarshalAs attributes set how each argument crosses the
 * native boundary.
 */
using System;
using System.Runtime.InteropServices;

namespace Aurora.Host
{
    public struct AuroraCallback
    {
        public WriteAuroraError AuroraError;
        public WriteAuroraLogCom AuroraLogCom;
        public WriteAuroraLogLine AuroraLogline;
        public AuroraNewPage AuroraPage;
        public AuroraNewLine AuroraLine;
        public AuroraPrintData AuroraPrint;
        public AuroraStartProgress AuroraSProgress;
        public AuroraNotifyProgress AuroraNProgress;
        public AuroraEndProgress AuroraEProgress;
        public AuroraGetArgument AuroraGetArg;
        public AuroraEndExecution AuroraEExecution;
        public AuroraXmlParse AuroraXMLP;
        public AuroraXmlVars AuroraXMLV;
        public AuroraXmlOutput AuroraXMLO;
        public AuroraExecuteVars AuroraExecVars;
    }

    public delegate void AuroraEndExecution([MarshalAs(UnmanagedType.I4)] int status);

    public delegate void AuroraEndProgress();

    /// <summary>
    /// The returned string is marshalled as a BSTR, which the native side receives as a
    /// length-prefixed string.
    /// </summary>
    [return: MarshalAs(UnmanagedType.BStr)]
    public delegate string AuroraGetArgument([MarshalAs(UnmanagedType.I4)] int argumentIndex);

    public delegate void AuroraNewLine([MarshalAs(UnmanagedType.I4)] int line);

    public delegate void AuroraNewPage();

    /// <summary>
    /// U4 marshals these as unsigned 32-bit values although the managed parameters are int, so a
    /// value above int.MaxValue arrives negative.
    /// </summary>
    public delegate void AuroraNotifyProgress(
        [MarshalAs(UnmanagedType.U4)] int position,
        [MarshalAs(UnmanagedType.U4)] int previousPosition,
        [MarshalAs(UnmanagedType.U4)] int totalSize);

    /// <summary>
    /// Printed data arrives as a byte count and a raw pointer rather than as a managed array.
    /// </summary>
    public delegate void AuroraPrintData(
        [MarshalAs(UnmanagedType.I4)] int dataSize,
        IntPtr data);

    public delegate void AuroraStartProgress();

    public delegate void WriteAuroraError([MarshalAs(UnmanagedType.LPWStr)] string reportedError);

    public delegate void WriteAuroraLogCom(int level, [MarshalAs(UnmanagedType.LPWStr)] string log);

    public delegate void WriteAuroraLogLine(int level, string logLine, int fileType, string file);

    public delegate void AuroraXmlParse([MarshalAs(UnmanagedType.LPWStr)] string xml);

    public delegate void AuroraXmlVars(string xml);

    public delegate void AuroraXmlOutput(string xml);

    public delegate string AuroraExecuteVars(string path);
}
