/*
 * Maps one database row that links a file path and name to a parent file by guid, using DevExpress
 * XPO. Each setter goes through SetPropertyValue so the owning session sees the change and saves
 * it on commit, and deleting the object removes the row at once.
 */
using DevExpress.Xpo;
using System;
using System.Runtime.CompilerServices;

namespace Updater.DbModels
{
    [DeferredDeletion(false)]
    public class tbl_br_child_files_launcher : XPCustomObject
    {
        int _file_id;
        string _parent_file_guid;
        string _file_path;
        string _file_name;

        [Key(true)]
        public int file_id
        {
            get { return _file_id; }
            set { SetPropertyValue(nameof(file_id), ref _file_id, value); }
        }

        [Nullable(true)]
        public string parent_file_guid
        {
            get => _parent_file_guid;
            set => SetPropertyValue(nameof(parent_file_guid), ref _parent_file_guid, value);
        }

        [Nullable(true)]
        public string file_path
        {
            get => _file_path;
            set => SetPropertyValue(nameof(file_path), ref _file_path, value);
        }

        [Nullable(true)]
        public string file_name
        {
            get => _file_name;
            set => SetPropertyValue(nameof(file_name), ref _file_name, value);
        }

        public tbl_br_child_files_launcher() { }
        public tbl_br_child_files_launcher(Session session) : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }


    }
}
