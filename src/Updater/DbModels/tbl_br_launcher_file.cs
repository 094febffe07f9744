/*
 * Maps one downloadable launcher file as an XPO persistent row: its guid, remote link and url
 * path, name, target and local paths, a status text, a size and a stamp. Each setter calls
 * SetPropertyValue so the session records changes for the next commit, and deleting the object
 * removes the row at once.
 */
using DevExpress.Xpo;
using System;
using System.Runtime.CompilerServices;

namespace Updater.DbModels
{
    [DeferredDeletion(false)]
    public class tbl_br_launcher_file : XPCustomObject
    {
        int _file_id;
        string _file_guid;
        string _file_url_link;
        string _file_name;
        string _file_end_path;
        string _file_url_path;
        string _file_status;
        string _file_local_path;
        /// <summary>
        /// Both numeric fields are nullable single-precision floats, so null means no value; a
        /// float holds whole numbers exactly only up to 16,777,216, so 16,777,217 reads back as
        /// 16,777,216.
        /// </summary>
        float? _file_size;
        float? _file_m_stamp;

        [Key(true)]
        public int file_id
        {
            get { return _file_id; }
            set { SetPropertyValue(nameof(file_id), ref _file_id, value); }
        }

        [Nullable(true)]
        public string file_guid
        {
            get => _file_guid;
            set => SetPropertyValue(nameof(file_guid), ref _file_guid, value);
        }

        [Nullable(true)]
        public string file_url_link
        {
            get => _file_url_link;
            set => SetPropertyValue(nameof(file_url_link), ref _file_url_link, value);
        }

        [Nullable(true)]
        public string file_name
        {
            get => _file_name;
            set => SetPropertyValue(nameof(file_name), ref _file_name, value);
        }

        [Nullable(true)]
        public string file_end_path
        {
            get => _file_end_path;
            set => SetPropertyValue(nameof(file_end_path), ref _file_end_path, value);
        }

        [Nullable(true)]
        public string file_url_path
        {
            get => _file_url_path;
            set => SetPropertyValue(nameof(file_url_path), ref _file_url_path, value);
        }

        [Nullable(true)]
        public string file_status
        {
            get => _file_status;
            set => SetPropertyValue(nameof(file_status), ref _file_status, value);
        }

        [Nullable(true)]
        public string file_local_path
        {
            get => _file_local_path;
            set => SetPropertyValue(nameof(file_local_path), ref _file_local_path, value);
        }

        [Nullable(true)]
        public float? file_size
        {
            get => _file_size;
            set => SetPropertyValue(nameof(file_size), ref _file_size, value);
        }

        [Nullable(true)]
        public float? file_m_stamp
        {
            get => _file_m_stamp;
            set => SetPropertyValue(nameof(file_m_stamp), ref _file_m_stamp, value);
        }

        public tbl_br_launcher_file() { }
        /// <summary>
        /// The Session overload binds the object to that session, which loads and saves it.
        /// </summary>
        public tbl_br_launcher_file(Session session) : base(session) { }

        /// <summary>
        /// XPO runs AfterConstruction only for newly created objects, not for rows loaded from the
        /// database, so defaults for new rows belong here; this override only calls the base.
        /// </summary>
        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }
    }
}
