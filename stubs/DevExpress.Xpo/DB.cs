// Stand-in for DevExpress XPO: the database options and errors.
using System;

namespace DevExpress.Xpo.DB
{
	public enum AutoCreateOption
	{
		DatabaseAndSchema
	}
}

namespace DevExpress.Xpo.DB.Exceptions
{
	public class UnableToOpenDatabaseException : Exception
	{
		public UnableToOpenDatabaseException(string dataSource, Exception innerException)
			: base("Unable to open database " + dataSource, innerException) { }
	}
}
