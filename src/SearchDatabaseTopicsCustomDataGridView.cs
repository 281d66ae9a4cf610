/*
 * Lists the topics stored in a search database by path, title and ID in a read-only grid.
 * LoadDatabase connects only if needed, queries the topics, disconnects only when it made the
 * connection, and then fills the grid.
 */
using System.Data;
using TELTATRO.AppKit;
using System.Windows.Forms;

namespace TELTATRO.IndexingSqlKit
{
    public class SearchDatabaseTopicsCustomDataGridView : CustomDataGridView
    {
        public SearchDatabaseWrapper mDatabase;

        public SearchDatabaseWrapper Database
        {
            get { return mDatabase; }
            set { mDatabase = value; }
        }

        public SearchDatabaseTopicsCustomDataGridView()
        {
            SuspendLayout();
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Dock = DockStyle.Fill;

            AddStandardTextColumn("Path", Strings.Get(4, "Topic"));
            AddStandardTextColumn("Title", Strings.Get(5, "Title"));
            AddStandardTextColumn("ID", Strings.Get(6, "ID"));
            AddFillerColumn();

            ResumeLayout();
        }

        public void LoadDatabase(SearchDatabaseWrapper database)
        {
            mDatabase = database;

            // The returned flag is what keeps a connection the caller already had open after the
            // load.
            bool connectedByMethod = mDatabase.ConnectIfNeeded();

            DataTable dataTable = mDatabase.LookupTopics();

            if (connectedByMethod)
                mDatabase.Disconnect();

            LoadTable(dataTable);
        }
    }
}
