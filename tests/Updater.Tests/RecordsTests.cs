/*
 * Runs the updater's record classes through XPO on throwaway SQLite files, so no test sees another
 * test's rows. The first test moves one launcher-file record and its child records through four
 * units of work in turn, each opened after the previous one commits, so every step reads what the
 * last one wrote. It sets the static XpoDefault.DataLayer, which the parameterless UnitOfWork
 * constructor uses; the other tests pass their own layers. The second test commits from three
 * tasks at once, and the third expects a database that cannot be opened to fail when the layer is
 * made.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Updater.DbModels;
using Xunit;

namespace Updater.Tests
{
	// The updater's records of its files, kept as MainWindow keeps them.
	public class RecordsTests
	{
		/// <summary>
		/// Each call names a new file in the temp folder by a Guid, so every test starts from an
		/// empty database.
		/// </summary>
		static string NewDatabase()
		{
			return "XpoProvider=SQLite;Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
		}

		[Fact]
		public async Task Launcher_file_is_recorded_marked_downloaded_and_deleted_with_its_child_files()
		{
			string connectionString = NewDatabase();
			// The second unit of work below gets its own layer over the same file, so what it
			// reads must have reached the file and not just this layer.
			XpoDefault.DataLayer = XpoDefault.GetDataLayer(connectionString, AutoCreateOption.DatabaseAndSchema);
			XpoDefault.Session.UpdateSchema();
			string guid = Guid.NewGuid().ToString();
			using (var uow = new UnitOfWork())
			{
				// The object joins the unit of work through its constructor, so no Save call is
				// needed before the commit.
				new tbl_br_launcher_file(uow) { file_name = "data.7z", file_guid = guid, file_status = "not_downloaded", file_size = 1520, file_m_stamp = 1765630000 };
				uow.CommitChanges();
			}
			using (var uow = new UnitOfWork(XpoDefault.GetDataLayer(connectionString, AutoCreateOption.DatabaseAndSchema)))
			{
				uow.Save(new tbl_br_child_files_launcher(uow) { parent_file_guid = guid, file_path = "maps/first.txt" });
				// This finds the record that the first unit of work committed, by its guid.
				var item = uow.FindObject<tbl_br_launcher_file>(CriteriaOperator.Parse("file_guid=?", guid));
				item.file_status = "downloaded";
				uow.Save(item);
				await uow.CommitChangesAsync();
			}
			using (var uow = new UnitOfWork())
			{
				var item = Assert.Single(new XPCollection<tbl_br_launcher_file>(uow));
				Assert.Equal("downloaded", item.file_status);
				Assert.Equal(1765630000f, item.file_m_stamp);
				// Same instance: a second lookup in one unit of work returns the object it already
				// loaded, not a new copy.
				Assert.Same(item, uow.FindObject<tbl_br_launcher_file>(CriteriaOperator.Parse("file_guid=?", guid)));
				// ToList copies the collection first, so deleting inside the loop does not change
				// what is being enumerated.
				foreach (var child in new XPCollection<tbl_br_child_files_launcher>(uow, CriteriaOperator.Parse("parent_file_guid=?", guid)).ToList())
				{
					uow.Delete(child);
				}
				item.Delete();
				uow.CommitChanges();
			}
			using (var uow = new UnitOfWork())
			{
				// A fresh unit of work reads from the file, so both collections being empty shows
				// that the deletes of children and parent were written.
				Assert.Empty(new XPCollection<tbl_br_launcher_file>(uow));
				Assert.Empty(new XPCollection<tbl_br_child_files_launcher>(uow));
			}
		}

		[Fact]
		public async Task Three_downloads_record_their_child_files_at_once()
		{
			string connectionString = NewDatabase();
			// Three tasks, each with its own data layer and unit of work, write 200 child records
			// apiece into one file; n gives them the parent guids "0", "1" and "2".
			var downloads = Enumerable.Range(0, 3).Select(n => Task.Run(async () =>
			{
				using (var uow = new UnitOfWork(XpoDefault.GetDataLayer(connectionString, AutoCreateOption.DatabaseAndSchema)))
				{
					for (int i = 0; i < 200; i++)
					{
						uow.Save(new tbl_br_child_files_launcher(uow) { parent_file_guid = n.ToString(), file_path = "file" + i });
					}
					await uow.CommitChangesAsync();
				}
			})).ToArray();
			await Task.WhenAll(downloads);
			using (var uow = new UnitOfWork(XpoDefault.GetDataLayer(connectionString, AutoCreateOption.DatabaseAndSchema)))
			{
				// 3 × 200 = 600 distinct file_id values means no commit was lost and every record
				// came back with its own id.
				Assert.Equal(600, new XPCollection<tbl_br_child_files_launcher>(uow).Select(f => f.file_id).Distinct().Count());
			}
		}

		[Fact]
		public void Database_that_cannot_be_opened_raises_UnableToOpenDatabaseException()
		{
			// The Guid folder is never created, so the file cannot be made there and the open
			// fails inside GetDataLayer itself.
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Garagum.db");
			Assert.Throws<UnableToOpenDatabaseException>(() => XpoDefault.GetDataLayer("XpoProvider=SQLite;Data Source=" + file, AutoCreateOption.DatabaseAndSchema));
		}
	}
}
