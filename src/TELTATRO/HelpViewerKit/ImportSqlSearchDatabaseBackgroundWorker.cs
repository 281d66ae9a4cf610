/*
 * Runs a SQL search database import on a background worker and reports where the results went.
 * Callers set OutputBaseFolder before the work runs. OnDoCustomWork creates an importer for the
 * source URL, gives it this worker's execution context, imports with ClearOld set, and then copies
 * the output, SDF and cache info URLs. Those URLs stay null unless the import produced a search
 * database.
 */
using System.ComponentModel;
using TELTATRO.CoreKit;
using TELTATRO.IndexingBaseKit;

namespace TELTATRO.HelpViewerKit
{
    public class ImportSqlSearchDatabaseBackgroundWorker : CustomBackgroundWorker
    {
        private IUrl mOutputBaseFolder;
        private IUrl mOutputCacheInfoUrl;
        private IUrl mOutputSdfUrl;
        private IUrl mOutputUrl;
        private IUrl mSourceUrl;
        /// <summary>
        /// Starts as true, so it reads true until the work has run.
        /// </summary>
        private bool mSuccess = true;

        public IUrl OutputBaseFolder
        {
            get => mOutputBaseFolder;
            set => mOutputBaseFolder = value;
        }

        public IUrl OutputCacheInfoUrl => mOutputCacheInfoUrl;

        public IUrl OutputSdfUrl => mOutputSdfUrl;

        public IUrl OutputUrl => mOutputUrl;

        public IUrl SourceUrl => mSourceUrl;
        public bool Success => mSuccess;

        public ImportSqlSearchDatabaseBackgroundWorker(ExecContext exe, IUrl src) :
            base(exe)
        {
            mSourceUrl = src;
        }

        protected override void OnDoCustomWork(DoWorkEventArgs e)
        {
            // The using block disposes the importer even if Import throws.
            using (var dbi = IndexDatabase.CreateSqlDatabaseImporter(mSourceUrl))
            {
                ((IController)dbi).ExecContext = ExecContext;
                dbi.OutputBaseFolder = mOutputBaseFolder;
                dbi.ClearOld = true;

                dbi.Import();

                // A null SearchDatabase after Import counts as failure.
                mSuccess = dbi.SearchDatabase != null;

                if (mSuccess == false)
                    return;

                mOutputUrl = dbi.OutputUrl;
                mOutputSdfUrl = dbi.SdfUrl;
                mOutputCacheInfoUrl = dbi.CacheInfoUrl;
            }
        }
    }
}
