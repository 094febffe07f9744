// Stand-in for DevExpress XPO: the objects of a class loaded through a session.
using System.Collections;
using System.Collections.Generic;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo
{
	public class XPCollection<T> : IEnumerable<T> where T : XPCustomObject
	{
		readonly List<T> objects;

		public XPCollection(Session session) : this(session, null) { }

		public XPCollection(Session session, CriteriaOperator criteria)
		{
			// The objects load here at construction; XPO's XPCollection loads lazily on first
			// access.
			objects = session.Load<T>(criteria);
		}

		public void Add(T newObject)
		{
			objects.Add(newObject);
		}

		public void Remove(T theObject)
		{
			objects.Remove(theObject);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return objects.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
