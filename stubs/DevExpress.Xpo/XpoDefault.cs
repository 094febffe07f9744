// Stand-in for DevExpress XPO: the default data layer and session, and the SQLite data layer.
using System.Data.Common;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using Microsoft.Data.Sqlite;

namespace DevExpress.Xpo
{
	public interface IDataLayer
	{
	}

	public static class XpoDefault
	{
		static Session session;

		public static IDataLayer DataLayer { get; set; }

		public static Session Session
		{
			get => session ?? new Session(DataLayer);
			set => session = value;
		}

		public static IDataLayer GetDataLayer(string connectionString, AutoCreateOption autoCreateOption)
		{
			// The auto-create option is ignored and any XpoProvider value gives a SQLite layer;
			// XPO picks the provider by that key and honors the option.
			return new SQLiteDataLayer(connectionString);
		}
	}

	class SQLiteDataLayer : IDataLayer
	{
		static SQLiteDataLayer()
		{
			SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
		}

		readonly string connectionString;

		// "XpoProvider=SQLite;Data Source=<file>": the file is created when it is missing.
		public SQLiteDataLayer(string xpoConnectionString)
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = xpoConnectionString };
			builder.Remove("XpoProvider");
			connectionString = builder.ConnectionString;
			try
			{
				Open().Dispose();
			}
			catch (SqliteException ex)
			{
				throw new UnableToOpenDatabaseException(connectionString, ex);
			}
		}

		public SqliteConnection Open()
		{
			var connection = new SqliteConnection(connectionString);
			connection.Open();
			return connection;
		}
	}
}
