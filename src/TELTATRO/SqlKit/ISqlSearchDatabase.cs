/*
 * An empty interface; importers hand back their search database typed as it.
 */
namespace TELTATRO.SqlKit
{
    public interface ISqlSearchDatabase
    {
    }
}
