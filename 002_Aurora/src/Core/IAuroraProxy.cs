/*
 * Describes the job object the host exposes: read-only status and progress, settable display and
 * logging options, collected logs, errors and calculated XML, and the commands that start,
 * validate, pause, resume or cancel a job and answer its requests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Aurora.Core
{
    public interface IAuroraProxy
    {
        bool IsRunning { get; }
        int ProgressPosition { get; }
        int Status { get; }
        bool ExecutionCompleted { get; }
        int ProgressEnd { get; }
        string ProgressStage { get; }
        /// <summary>
        /// ProcessId and Guid are settable, unlike the status members above, so a caller can assign
        /// them.
        /// </summary>
        int ProcessId { get; set; }
        string Guid { get; set; }
        bool PopupErrors { get; set; }
        int LogLevel { get; set; }
        bool ShowScriptLines { get; set; }
        bool ShowPrint { get; set; }
        ICollection<string> Logs { get; }
        ICollection<string> Errors { get; }
        IList<string> CalculatedXmlList { get; }
        void Execute(string jobData, string jobName, bool showInfo);
        void Validate(string jobData, string jobName);
        void CancelJob();
        void Pause();
        void ResumeExecution();
        bool WaitForActions(int timeout);
        void AcknowledgeError();
        void SetArgumentValue(string argument);
        int ArgumentIndex { get; }
        bool InfoSeen { get; }
        void SetTablesReceived();
    }
}
