/*
 * Reads columns by index from a data reader with DBNull handled, and copies a command's whole
 * result into a DataTable. ExecuteDataTable creates the columns from the reader's names and types
 * before reading any row, then adds each row's values with one GetValues call.
 */
using System;
using System.Data;
using System.Data.Common;

namespace TELTATRO.SqlKit
{
    public class DbDataReaderWrapper
    {
        private DbDataReader mReader;

        public DbDataReaderWrapper(DbDataReader reader)
        {
            mReader = reader;
        }

        public string GetString(int i)
        {
            // DBNull gives null; any other value goes through Convert.ToString.
            return mReader.IsDBNull(i) ? null : Convert.ToString(mReader.GetValue(i));
        }

        public int GetInt(int i)
        {
            // A DBNull makes Convert.ToInt32 throw InvalidCastException; use the overload with a
            // default when the column may be null.
            return Convert.ToInt32(mReader.GetValue(i));
        }

        public int GetInt(int i, int defaultValue)
        {
            return mReader.IsDBNull(i) ? defaultValue : GetInt(i);
        }
    }

    public static class DbCommandExtensions
    {
        /// <summary>
        /// One column for each column of the result, named as the query names it.
        /// </summary>
        public static DataTable ExecuteDataTable(this DbCommand cmd)
        {
            var table = new DataTable();
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                // A query that returns two columns with the same name makes Columns.Add throw
                // DuplicateNameException.
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));

                // One buffer serves every row, because Rows.Add copies the values into the new
                // row.
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }
    }
}
