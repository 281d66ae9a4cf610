using System.ComponentModel;

namespace TELTATRO.CoreKit
{
    /// <summary>
    /// A BackgroundWorker whose work, reported through its ExecContext, is OnDoCustomWork; an
    /// exception there reaches RunWorkerCompleted as the Error.
    /// </summary>
    public abstract class CustomBackgroundWorker : BackgroundWorker
    {
        public ExecContext ExecContext { get; }

        protected CustomBackgroundWorker(ExecContext exe)
        {
            ExecContext = exe;
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            base.OnDoWork(e);
            OnDoCustomWork(e);
        }

        protected abstract void OnDoCustomWork(DoWorkEventArgs e);
    }
}
