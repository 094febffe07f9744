// Stand-in for DevExpress XPO: the attributes the persistent classes carry.
using System;

namespace DevExpress.Xpo
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class KeyAttribute : Attribute
	{
		public KeyAttribute(bool autoGenerate)
		{
			AutoGenerate = autoGenerate;
		}

		public bool AutoGenerate { get; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class NullableAttribute : Attribute
	{
		public NullableAttribute(bool isNullable) { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DeferredDeletionAttribute : Attribute
	{
		/// <summary>
		/// The flag is ignored here; with deferred deletion, XPO marks rows by GCRecord instead of
		/// removing them.
		/// </summary>
		public DeferredDeletionAttribute(bool enabled) { }
	}
}
