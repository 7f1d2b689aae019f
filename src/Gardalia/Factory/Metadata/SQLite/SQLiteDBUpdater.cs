using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Gardalia.Interfaces;
using Gardalia.Localisation;

namespace Gardalia.Factory.Metadata.SQLite
{
    /// <summary>
    /// Brings a metadata database of an older version up to the current one: the columns and
    /// tables added since are created, the version is raised, and the file is compacted. Success
    /// tells whether every step went through.
    /// </summary>
    public class SQLiteDBUpdater
    {
        private readonly IConfiguration _config;
        private readonly LocalisationManager _localisation;
        private readonly ILogger _logger;

        public SQLiteDBUpdater(IConfiguration config, LocalisationManager localisation, ILogger logger)
        {
            _config = config;
            _localisation = localisation;
            _logger = logger;
        }

        public bool Success { get; private set; }

        public void Start()
        {
            string path = Path.Combine(Path.Combine(Path.Combine(Path.Combine(_config.CacheFolder, SQLiteMetaHandler.CACHE_ROOT), _config.CacheName), "$LDMAP$"), "data.dat");
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0}", path)))
                {
                    conn.Open();
                    Log("DBUpdater_Checking", "Checking the database");
                    short version;
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT VersionNumber FROM Version", conn))
                        version = Convert.ToInt16(cmd.ExecuteScalar());
                    Log("DBUpdater_Altering", "Updating the database from version " + version);
                    using (SQLiteTransaction transaction = conn.BeginTransaction())
                    {
                        List<string> columns = new List<string>();
                        using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA table_info(Files)", conn, transaction))
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                            while (reader.Read()) columns.Add(reader["name"].ToString());
                        if (!columns.Contains("FullChecksum"))
                            Execute(conn, transaction, "ALTER TABLE Files ADD COLUMN FullChecksum bigint not null default(0)");
                        if (!columns.Contains("Encrypted"))
                            Execute(conn, transaction, "ALTER TABLE Files ADD COLUMN Encrypted int not null default(0)");
                        Execute(conn, transaction, "CREATE TABLE IF NOT EXISTS Settings(Name nvarchar(1000), Value nvarchar(1000))");
                        Execute(conn, transaction, "CREATE TABLE IF NOT EXISTS TeamFolderMappings(FileId guid not null Primary Key, Permission smallint not null)");
                        Execute(conn, transaction, "CREATE TABLE IF NOT EXISTS LocalBackupExclusions(extension varchar(50) not null collate nocase, description varchar(1024), issystem bit not null, localisationkey varchar(255))");
                        Log("DBUpdater_Converting", "Converting the database");
                        using (SQLiteCommand cmd = new SQLiteCommand("UPDATE Version SET VersionNumber = @VersionNumber", conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@VersionNumber", SQLiteMetaHandler.DBVERSION);
                            cmd.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                    Log("DBUpdater_Compacting", "Compacting the database");
                    Execute(conn, null, "VACUUM");
                }
                Success = true;
            }
            catch (Exception e)
            {
                _logger.LogEvent(this, "Database update failed: " + e);
                Success = false;
            }
        }

        private static void Execute(SQLiteConnection conn, SQLiteTransaction transaction, string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn, transaction))
                cmd.ExecuteNonQuery();
        }

        private void Log(string key, string defaultText)
        {
            _logger.LogEvent(this, _localisation != null ? _localisation.GetString("LanveVan", key, defaultText) : defaultText);
        }
    }
}
