// Stand-in for DevExpress XPO: how a persistent class maps to its table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DevExpress.Xpo
{
	class ClassInfo
	{
		static readonly Dictionary<Type, ClassInfo> cache = new Dictionary<Type, ClassInfo>();

		public readonly Type Type;
		public readonly string Table;
		public readonly PropertyInfo Key;
		public readonly bool AutoKey;
		public readonly PropertyInfo[] Columns;

		ClassInfo(Type type)
		{
			Type = type;
			Table = Quote(type.Name);
			// Only the class's own read-write properties become columns; XPO's XPCustomObject
			// tables also get OptimisticLockField and GCRecord columns.
			Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();
			Key = Columns.First(p => p.IsDefined(typeof(KeyAttribute)));
			AutoKey = Key.GetCustomAttribute<KeyAttribute>().AutoGenerate;
		}

		public static ClassInfo Get(Type type)
		{
			lock (cache)
			{
				if (!cache.TryGetValue(type, out var info))
				{
					cache[type] = info = new ClassInfo(type);
				}
				return info;
			}
		}

		public static string Quote(string name)
		{
			return "\"" + name + "\"";
		}

		public PropertyInfo Column(string name)
		{
			return Columns.FirstOrDefault(p => p.Name == name) ?? throw new ArgumentException(Type.Name + " has no property " + name);
		}

		public string CreateTableSql()
		{
			var columns = Columns.Select(p => Quote(p.Name) + " " + SqlType(p.PropertyType)
				+ (p == Key ? (AutoKey ? " PRIMARY KEY AUTOINCREMENT" : " PRIMARY KEY") : ""));
			return "CREATE TABLE IF NOT EXISTS " + Table + " (" + string.Join(", ", columns) + ")";
		}

		static string SqlType(Type type)
		{
			type = Nullable.GetUnderlyingType(type) ?? type;
			if (type == typeof(int) || type == typeof(long) || type == typeof(bool))
			{
				return "INTEGER";
			}
			return type == typeof(float) || type == typeof(double) ? "REAL" : "TEXT";
		}
	}
}
