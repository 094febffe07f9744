// Stand-in for DevExpress XPO: a session whose changes are written on commit.
using System.Threading.Tasks;

namespace DevExpress.Xpo
{
	public class UnitOfWork : Session
	{
		public UnitOfWork() : base(XpoDefault.DataLayer) { }

		public UnitOfWork(IDataLayer dataLayer) : base(dataLayer) { }

		public void CommitChanges()
		{
			Commit();
		}

		public Task CommitChangesAsync()
		{
			return Task.Run(() => Commit());
		}
	}
}
