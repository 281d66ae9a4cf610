/*
 * Shows rows from the search database's phrase table in a read-only grid. The constructor sets up
 * the columns once. Each load method connects only when the wrapper is not already connected, runs
 * one query, and disconnects only if it made the connection, so a caller's open connection stays
 * open. LoadNumDatabaseEntries and the paged LoadDatabase overload let a caller show the table a
 * window at a time.
 */
using System.Data;
using TELTATRO.AppKit;
using System.Windows.Forms;

namespace TELTATRO.IndexingSqlKit
{
    public class SearchDatabaseCustomDataGridView : CustomDataGridView
    {
        /// <summary>
        /// The public field and the property share this reference, and every load method replaces
        /// it with the database passed in.
        /// </summary>
        public SearchDatabaseWrapper mDatabase;
        private int mNumEntries;

        public int NumEntries
        {
            get { return mNumEntries; }
            set { mNumEntries = value; }
        }

        public SearchDatabaseWrapper Database
        {
            get { return mDatabase; }
            set { mDatabase = value; }
        }

        public SearchDatabaseCustomDataGridView()
        {
            SuspendLayout();
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Dock = DockStyle.Fill;

            AddStandardTextColumn("Text", Strings.Get(7, "Text"));
            AddStandardTextColumn("Ranking", Strings.Get(8, "Ranking"));
            AddStandardTextColumn("Path", Strings.Get(4, "Topic"));
            AddStandardTextColumn("TopicID", Strings.Get(10, "TopicID"));
            AddStandardTextColumn("PhraseDefinitionID", Strings.Get(11, "PhraseDefinitionID"));
            AddStandardTextColumn("Stem", Strings.Get(12, "Stem"));
            AddStandardTextColumn("StemID", Strings.Get(13, "StemID"));
            AddStandardTextColumn("WordIndex", Strings.Get(14, "WordIndex"));
            AddStandardTextColumn("ID", Strings.Get(6, "ID"));
            AddFillerColumn();

            ResumeLayout();
        }

        public void LoadDatabase(SearchDatabaseWrapper database)
        {
            mDatabase = database;

            // The connection spans only the query. LoadTable runs afterwards on the returned
            // table, so filling the grid needs no open connection.
            bool connectedByMethod = mDatabase.ConnectIfNeeded();
            DataTable dataTable = mDatabase.LookupPhrases();

            if (connectedByMethod)
                mDatabase.Disconnect();

            LoadTable(dataTable);
        }

        public void LoadDatabase(SearchDatabaseWrapper database, int startId, int numEntries)
        {
            mDatabase = database;

            bool connectedByMethod = mDatabase.ConnectIfNeeded();
            // Fetches one window of rows for paging; startId and numEntries go straight to the
            // wrapper's query.
            DataTable dataTable = mDatabase.LookupPhrases(startId, numEntries);

            if (connectedByMethod)
                mDatabase.Disconnect();

            LoadTable(dataTable);
        }

        public void LoadNumDatabaseEntries(SearchDatabaseWrapper database)
        {
            mDatabase = database;

            bool connectedByMethod = mDatabase.ConnectIfNeeded();
            // Only counts rows and stores the result in NumEntries; the grid itself is left
            // unchanged.
            mNumEntries = mDatabase.CountPhrases();

            if (connectedByMethod)
                mDatabase.Disconnect();
        }
    }
}
