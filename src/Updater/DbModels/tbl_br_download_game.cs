/*
 * Maps one game's database row through XPO: its name, install path, a downloaded flag, a database
 * file path and a version number. Setters route through SetPropertyValue so the owning session
 * tracks edits. Without a DeferredDeletion attribute, deletes follow the base class default rather
 * than the immediate deletion the other two tables request.
 */
using DevExpress.Xpo;
using System;
using System.Runtime.CompilerServices;

namespace Updater.DbModels
{
    public class tbl_br_download_game : XPCustomObject
    {
        int _game_id;
        string _game_name;
        string _game_path;
        bool _downloaded;
        string _file_db_path;

        int _version;

        [Key(true)]
        public int game_id
        {
            get { return _game_id; }
            set { SetPropertyValue(nameof(game_id), ref _game_id, value); }
        }

        [Nullable(true)]
        public string game_name
        {
            get => _game_name;
            set => SetPropertyValue(nameof(game_name), ref _game_name, value);
        }

        [Nullable(true)]
        public string game_path
        {
            get => _game_path;
            set => SetPropertyValue(nameof(game_path), ref _game_path, value);
        }

        /// <summary>
        /// The column may be NULL, but the property is a plain bool, so in memory it only ever
        /// holds true or false.
        /// </summary>
        [Nullable(true)]
        public bool downloaded
        {
            get => _downloaded;
            set => SetPropertyValue(nameof(downloaded), ref _downloaded, value);
        }

        [Nullable(true)]
        public string file_db_path
        {
            get => _file_db_path;
            set => SetPropertyValue(nameof(file_db_path), ref _file_db_path, value);
        }

        [Nullable(true)]
        public int version
        {
            get => _version;
            set => SetPropertyValue(nameof(version), ref _version, value);
        }

        public tbl_br_download_game() { }
        public tbl_br_download_game(Session session) : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }
    }
}
