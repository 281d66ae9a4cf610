/*
 * An exception for search database wrapper failures that can carry a table name. Its Message is
 * rebuilt from Table and the inner exception, not from the message given to the constructor.
 */
using System;
using System.Text;

namespace TELTATRO.IndexingSqlKit
{
	public class SearchDatabaseWrapperException : Exception
	{
		/// <summary>
		/// For example, Table "Words" with inner message "Timeout" gives "Words: Timeout". With
		/// neither set, the result is an empty string.
		/// </summary>
		public override string Message
		{
			get
			{
				var s = new StringBuilder();

				if (!string.IsNullOrEmpty(Table))
				{
					s.AppendFormat("{0}: ", Table);
				}

				if (InnerException != null)
					s.Append(InnerException.Message);

				return s.ToString();
			}
		}

		private string mTable;

		public string Table
		{
			get => mTable;
			set => mTable = value;
		}

		public SearchDatabaseWrapperException(string message) :
			base(message)
		{
		}

		public SearchDatabaseWrapperException(string message, Exception innerException) :
			base(message, innerException)
		{
		}

		public SearchDatabaseWrapperException(string message, Exception innerException, string table) :
			base(message, innerException)
		{
			Table = table;
		}
	}
}
