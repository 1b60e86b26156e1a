// Stand-in for the platform's DynaDBMngmt library: the database object that opens, updates and
// closes a database. The stand-in keeps its databases in SQLite; the connection string is a
// Microsoft.Data.Sqlite one, used as given.
using System;
using DynaDataLib;
using DynaDataMngmt;
using DynaFoundation;
using Microsoft.Data.Sqlite;
using VBA;

namespace DynaDBMngmt
{
    public enum NetworkProtocolEnum
    {
        npTCPIP,
    }

    public enum SelectCompanyOptionEnum
    {
        caActiveCompany,
    }

    public enum DBMSEnum
    {
        dbmsJETModC,
    }

    public class CDatabase
    {
        /// <summary>The database version that the stand-in's tables make up.</summary>
        internal const int Version = 1;
        private const string UpdateMessageGUID = "{DF01B3BD-0BDD-44AF-AC87-59A35F920F0F}";
        private static readonly string[] CommitParams = { "LastCommitUsers", "LastCommitUsersBy", "LastCommitUsersDate", "LastCommit", "LastCommitBy", "LastCommitDate", "LastCommitDataObjects", "LastCommitViewsRefresh" };

        private readonly CAppObject _app;

        internal CDatabase(CAppObject app)
        {
            _app = app;
        }

        /// <summary>The open connection, null when none is open.</summary>
        public CConnection Connection { get; private set; }

        /// <summary>
        /// Opens the database of ConnectionString. One that is not up to date is updated only when
        /// the event handler answers vbYes to the update message. Errors go to the handler's
        /// HandleError and give false. The other arguments are not modelled by the stand-in.
        /// </summary>
        public bool OpenDatabase(string Server, string Database, string UserName, string Password, ref NetworkProtocolEnum NetworkProtocol, int Timeout, string ConnectionString, ref CLoginInfo Login, SelectCompanyOptionEnum SelectCompany, DBMSEnum DBMS)
        {
            Close();
            SqliteConnection sqlite = null;
            bool upToDate;
            try
            {
                sqlite = new SqliteConnection(ConnectionString);
                sqlite.Open();
                upToDate = StoredVersion(sqlite) >= Version;
            }
            catch (Exception e)
            {
                return Fail(sqlite, e, "OpenDatabase");
            }

            if (!upToDate)
            {
                VbMsgBoxResult answer = _app.EventHandler.HandleMessage("This database must be updated to version " + Version + " before it can be opened. Update it now?", VbMsgBoxStyle.vbYesNo, "Database update", UpdateMessageGUID);
                if (answer != VbMsgBoxResult.vbYes)
                {
                    sqlite.Dispose();
                    return false;
                }
                try
                {
                    Update(sqlite);
                }
                catch (Exception e)
                {
                    return Fail(sqlite, e, "Update");
                }
            }

            Connection = new CConnection(sqlite);
            return true;
        }

        internal void Close()
        {
            if (Connection != null)
                Connection.Sqlite.Dispose();
            Connection = null;
        }

        private bool Fail(SqliteConnection sqlite, Exception e, string procedure)
        {
            if (sqlite != null)
                sqlite.Dispose();
            int number = e is SqliteException ? ((SqliteException)e).SqliteErrorCode : e.HResult;
            _app.EventHandler.HandleError(number, e.Message, "DynaDBMngmt", "CDatabase", procedure, 0);
            return false;
        }

        /// <summary>0 when the stand-in's tables or the DBVersion row are missing.</summary>
        private static int StoredVersion(SqliteConnection sqlite)
        {
            using (SqliteCommand tables = CConnection.Command(sqlite, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN (@p0, @p1, @p2)", "DynaParams", "Addons", "PackageComponents"))
                if (Convert.ToInt32(tables.ExecuteScalar()) < 3)
                    return 0;
            using (SqliteCommand version = CConnection.Command(sqlite, "SELECT ParamValue FROM DynaParams WHERE ParamName = @p0", "DBVersion"))
            {
                int stored;
                return int.TryParse(Convert.ToString(version.ExecuteScalar()), out stored) ? stored : 0;
            }
        }

        /// <summary>Creates what is missing and sets DBVersion, in one transaction.</summary>
        private static void Update(SqliteConnection sqlite)
        {
            using (SqliteTransaction transaction = sqlite.BeginTransaction())
            {
                using (SqliteCommand create = CConnection.Command(sqlite,
                    "CREATE TABLE IF NOT EXISTS DynaParams (ParamName TEXT PRIMARY KEY, ParamValue TEXT);" +
                    "CREATE TABLE IF NOT EXISTS Addons (ID TEXT PRIMARY KEY, Name TEXT, Version TEXT);" +
                    "CREATE TABLE IF NOT EXISTS PackageComponents (Description TEXT PRIMARY KEY, Type TEXT, InstallPath TEXT);"))
                    create.ExecuteNonQuery();
                foreach (string name in CommitParams)
                    using (SqliteCommand param = CConnection.Command(sqlite, "INSERT OR IGNORE INTO DynaParams (ParamName, ParamValue) VALUES (@p0, @p1)", name, string.Empty))
                        param.ExecuteNonQuery();
                using (SqliteCommand version = CConnection.Command(sqlite, "INSERT OR REPLACE INTO DynaParams (ParamName, ParamValue) VALUES (@p0, @p1)", "DBVersion", Convert.ToString(Version)))
                    version.ExecuteNonQuery();
                transaction.Commit();
            }
        }
    }
}
