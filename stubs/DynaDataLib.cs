// Stand-in for the platform's DynaDataLib library: the open database connection, kept in SQLite.
using Microsoft.Data.Sqlite;

namespace DynaDataLib
{
    public class CConnection
    {
        internal CConnection(SqliteConnection sqlite)
        {
            Sqlite = sqlite;
        }

        internal SqliteConnection Sqlite { get; }

        /// <summary>
        /// Runs the SQL as given and sets RecordsAffected. ThreadID, Parameters and Async are not
        /// modelled by the stand-in.
        /// </summary>
        public void Execute(string CommandText, ref int RecordsAffected, ref int ThreadID, int CommandTimeout, object Parameters, bool Async)
        {
            using (SqliteCommand command = Sqlite.CreateCommand())
            {
                command.CommandText = CommandText;
                command.CommandTimeout = CommandTimeout;
                RecordsAffected = command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A command for the stand-in's own SQL, whose values are given as @p0, @p1, ...
        /// </summary>
        internal SqliteCommand Command(string sql, params object[] values)
        {
            return Command(Sqlite, sql, values);
        }

        internal static SqliteCommand Command(SqliteConnection sqlite, string sql, params object[] values)
        {
            SqliteCommand command = sqlite.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }
    }
}
