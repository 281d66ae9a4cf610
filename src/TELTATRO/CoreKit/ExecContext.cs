/*
 * Carries a job's status text and progress counters, which the job sets and a watcher reads, plus
 * an Aborted flag that the job polls through ThrowOnAborted to stop with
 * OperationCanceledException. Controller only holds an ExecContext, so classes built on it report
 * through a context passed in or set later.
 */
using System;
using System.Diagnostics;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// Carries a job's status and progress to whoever watches it, and lets it be aborted.
    /// </summary>
    public class ExecContext
    {
        public string Status { get; private set; }
        public int Progress { get; private set; }
        public int ProgressMax { get; private set; }
        public bool Aborted { get; set; }

        public void SetStatus(string status)
        {
            Status = status;
        }

        public void SetProgress(int value, int max)
        {
            Progress = value;
            ProgressMax = max;
        }

        public void IncProgress(int n)
        {
            // Not checked against ProgressMax, so Progress can run past it.
            Progress += n;
        }

        public void ThrowOnAborted()
        {
            if (Aborted)
                throw new OperationCanceledException();
        }

        public void LogException(string format, params object[] args)
        {
            Trace.TraceError(format, args);
        }
    }

    public interface IController
    {
        ExecContext ExecContext { get; set; }
    }

    public class Controller : IController
    {
        public ExecContext ExecContext { get; set; }

        public Controller(ExecContext exe)
        {
            ExecContext = exe;
        }
    }
}
