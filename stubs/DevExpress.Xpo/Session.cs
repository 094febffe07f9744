// Stand-in for DevExpress XPO: a session loads, tracks and writes persistent objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DevExpress.Data.Filtering;
using Microsoft.Data.Sqlite;

namespace DevExpress.Xpo
{
	public class Session : IDisposable
	{
		readonly SQLiteDataLayer dataLayer;
		readonly Dictionary<Tuple<Type, object>, XPCustomObject> identityMap = new Dictionary<Tuple<Type, object>, XPCustomObject>();
		readonly HashSet<XPCustomObject> changed = new HashSet<XPCustomObject>();
		readonly HashSet<XPCustomObject> deleted = new HashSet<XPCustomObject>();

		internal Session(IDataLayer dataLayer)
		{
			// Only this stub's SQLite data layer is accepted, and any other IDataLayer fails the
			// cast, unlike XPO, whose sessions take any data layer.
			this.dataLayer = (SQLiteDataLayer)dataLayer;
		}

		// Makes the tables of every persistent class of the loaded assemblies.
		public void UpdateSchema()
		{
			string xpo = typeof(Session).Assembly.GetName().Name;
			var types = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(n => n.Name == xpo))
				.SelectMany(TypesOf)
				.Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(XPCustomObject)));
			using (var connection = dataLayer.Open())
			{
				foreach (var type in types)
				{
					Command(connection, ClassInfo.Get(type).CreateTableSql()).ExecuteNonQuery();
				}
			}
		}

		// Under Mono the updater's WPF classes don't load; its persistent classes do.
		static IEnumerable<Type> TypesOf(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				return ex.Types.Where(t => t != null);
			}
		}

		/// <summary>
		/// This only marks the object pending until a commit; XPO's plain Session.Save writes it at
		/// once, and only a unit of work defers it.
		/// </summary>
		public void Save(object theObject)
		{
			var obj = (XPCustomObject)theObject;
			deleted.Remove(obj);
			changed.Add(obj);
		}

		/// <summary>
		/// Also only pending here, and an object never committed is just dropped; XPO's plain
		/// Session deletes at once.
		/// </summary>
		public void Delete(object theObject)
		{
			var obj = (XPCustomObject)theObject;
			changed.Remove(obj);
			if (!obj.IsNew)
			{
				deleted.Add(obj);
			}
		}

		public T FindObject<T>(CriteriaOperator criteria) where T : XPCustomObject
		{
			return Load<T>(criteria).FirstOrDefault();
		}

		internal List<T> Load<T>(CriteriaOperator criteria) where T : XPCustomObject
		{
			var info = ClassInfo.Get(typeof(T));
			var result = new List<T>();
			using (var connection = dataLayer.Open())
			{
				Command(connection, info.CreateTableSql()).ExecuteNonQuery();
				var command = criteria == null
					? Command(connection, "SELECT * FROM " + info.Table)
					: Command(connection, "SELECT * FROM " + info.Table + " WHERE " + ClassInfo.Quote(info.Column(criteria.PropertyName).Name) + " = $p0", criteria.Value);
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						result.Add((T)Materialize(info, reader));
					}
				}
			}
			return result;
		}

		// A row this session has loaded before comes back as the same instance.
		XPCustomObject Materialize(ClassInfo info, SqliteDataReader reader)
		{
			var id = Tuple.Create(info.Type, ToType(reader[info.Key.Name], info.Key.PropertyType));
			if (!identityMap.TryGetValue(id, out var obj))
			{
				obj = (XPCustomObject)Activator.CreateInstance(info.Type);
				foreach (var column in info.Columns)
				{
					column.SetValue(obj, ToType(reader[column.Name], column.PropertyType));
				}
				obj.Session = this;
				identityMap[id] = obj;
			}
			return obj;
		}

		static object ToType(object value, Type type)
		{
			return value is DBNull ? null : Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
		}

		static SqliteCommand Command(SqliteConnection connection, string sql, params object[] values)
		{
			var command = connection.CreateCommand();
			command.CommandText = sql;
			for (int i = 0; i < values.Length; i++)
			{
				command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
			}
			return command;
		}

		// Writes the pending deletes, inserts and updates in one transaction.
		internal void Commit()
		{
			var inserted = new List<XPCustomObject>();
			using (var connection = dataLayer.Open())
			using (var transaction = connection.BeginTransaction())
			{
				foreach (var obj in deleted)
				{
					var info = ClassInfo.Get(obj.GetType());
					Command(connection, "DELETE FROM " + info.Table + " WHERE " + ClassInfo.Quote(info.Key.Name) + " = $p0", info.Key.GetValue(obj)).ExecuteNonQuery();
				}
				foreach (var type in changed.Select(o => o.GetType()).Distinct().ToList())
				{
					Command(connection, ClassInfo.Get(type).CreateTableSql()).ExecuteNonQuery();
				}
				foreach (var obj in changed.ToList())
				{
					var info = ClassInfo.Get(obj.GetType());
					var columns = info.Columns.Where(p => p != info.Key || (obj.IsNew && !info.AutoKey)).ToArray();
					var values = columns.Select(p => p.GetValue(obj));
					if (obj.IsNew)
					{
						Command(connection, "INSERT INTO " + info.Table + " (" + string.Join(", ", columns.Select(p => ClassInfo.Quote(p.Name)))
							+ ") VALUES (" + string.Join(", ", columns.Select((p, i) => "$p" + i)) + ")", values.ToArray()).ExecuteNonQuery();
						if (info.AutoKey)
						{
							info.Key.SetValue(obj, ToType(Command(connection, "SELECT last_insert_rowid()").ExecuteScalar(), info.Key.PropertyType));
						}
						inserted.Add(obj);
					}
					else
					{
						Command(connection, "UPDATE " + info.Table + " SET " + string.Join(", ", columns.Select((p, i) => ClassInfo.Quote(p.Name) + " = $p" + i))
							+ " WHERE " + ClassInfo.Quote(info.Key.Name) + " = $p" + columns.Length, values.Concat(new[] { info.Key.GetValue(obj) }).ToArray()).ExecuteNonQuery();
					}
				}
				transaction.Commit();
			}
			foreach (var obj in deleted)
			{
				identityMap.Remove(IdOf(obj));
			}
			foreach (var obj in inserted)
			{
				obj.IsNew = false;
				identityMap[IdOf(obj)] = obj;
			}
			changed.Clear();
			deleted.Clear();
		}

		static Tuple<Type, object> IdOf(XPCustomObject obj)
		{
			return Tuple.Create(obj.GetType(), ClassInfo.Get(obj.GetType()).Key.GetValue(obj));
		}

		public void Dispose()
		{
			identityMap.Clear();
			changed.Clear();
			deleted.Clear();
		}
	}
}
