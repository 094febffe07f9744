// Stand-in for DevExpress XPO: criteria of the one form the updater uses, "property=?".
using System;

namespace DevExpress.Data.Filtering
{
	public class CriteriaOperator
	{
		internal string PropertyName { get; private set; }
		internal object Value { get; private set; }

		public static CriteriaOperator Parse(string criteria, params object[] parameters)
		{
			var parts = criteria.Split('=');
			if (parts.Length != 2 || parts[1].Trim() != "?" || parameters.Length != 1)
			{
				throw new ArgumentException("Only criteria of the form 'property=?' with one value are understood: " + criteria);
			}
			return new CriteriaOperator { PropertyName = parts[0].Trim(), Value = parameters[0] };
		}
	}
}
