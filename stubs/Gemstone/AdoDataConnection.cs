// Stand-in for Gemstone's AdoDataConnection: an open SQLite connection that runs SQL whose {0}, {1}, ...
// are command parameters.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Gemstone.Data;

public class AdoDataConnection : IDisposable
{
    private readonly SqliteConnection sqliteConnection;

    public AdoDataConnection(string connectionString)
    {
        sqliteConnection = new SqliteConnection(connectionString);
        sqliteConnection.Open();
    }

    public int ExecuteNonQuery(string sqlFormat, params object?[] parameters)
    {
        using SqliteCommand command = CreateCommand(sqlFormat, parameters);
        return command.ExecuteNonQuery();
    }

    internal SqliteCommand CreateCommand(string sqlFormat, object?[] parameters)
    {
        SqliteCommand command = sqliteConnection.CreateCommand();
        command.CommandText = Regex.Replace(sqlFormat, @"\{(\d+)\}", "@p$1");

        for (int i = 0; i < parameters.Length; i++)
            command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);

        return command;
    }

    public void Dispose()
    {
        sqliteConnection.Dispose();
    }
}
