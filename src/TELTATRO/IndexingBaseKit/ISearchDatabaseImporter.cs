/*
 * Declares the surface a search database importer offers: its output folder and ClearOld settings,
 * the search database and result urls it exposes, and Import, plus how a search database reports
 * fatal exceptions and the kinds of entry population.
 */
using System;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;

namespace TELTATRO.IndexingBaseKit
{
    public interface ISearchDatabaseImporter : IDisposable
    {
        IUrl OutputBaseFolder { get; set; }
        bool ClearOld { get; set; }
        ISqlSearchDatabase SearchDatabase { get; }
        IUrl OutputUrl { get; }
        IUrl SdfUrl { get; }
        IUrl CacheInfoUrl { get; }

        void Import();
    }

    public interface ISearchDatabase
    {
        bool IsFatalException(Exception ex);
    }

    public class SynonymFile
    {
    }

    public enum PopulateIndexEntryType
    {
        Bulk,
        TransactionCache,
        TempFileCache
    }
}
