// Stand-in for DevExpress XPO: the base of the persistent classes.
using System.Collections.Generic;

namespace DevExpress.Xpo
{
	public class XPCustomObject
	{
		internal Session Session;
		internal bool IsNew;

		/// <summary>
		/// This leaves Session null, while XPO's parameterless constructor takes
		/// XpoDefault.Session.
		/// </summary>
		public XPCustomObject() { }

		public XPCustomObject(Session session)
		{
			Session = session;
			IsNew = true;
			session.Save(this);
			AfterConstruction();
		}

		protected bool SetPropertyValue<T>(string propertyName, ref T propertyValueHolder, T newValue)
		{
			if (EqualityComparer<T>.Default.Equals(propertyValueHolder, newValue))
			{
				return false;
			}
			propertyValueHolder = newValue;
			Session?.Save(this);
			return true;
		}

		public virtual void AfterConstruction() { }

		public void Delete()
		{
			Session.Delete(this);
		}
	}
}
