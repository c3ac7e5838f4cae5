// Stand-in for Gemstone's TableOperations<T>: whole rows of the table named after T, each column set on the
// property of T with its name.
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace Gemstone.Data.Model;

public class TableOperations<T> where T : class, new()
{
    public TableOperations(AdoDataConnection connection)
    {
        Connection = connection;
    }

    public AdoDataConnection Connection { get; }

    public IEnumerable<T?> QueryRecords(string orderByExpression, RecordRestriction restriction, int limit)
    {
        // The limit is the last parameter; SQLite reads a negative limit as none.
        string sql = $"SELECT * FROM {typeof(T).Name} WHERE {restriction.FilterExpression} ORDER BY {orderByExpression} LIMIT {{{restriction.Parameters.Length}}}";
        using SqliteCommand command = Connection.CreateCommand(sql, [.. restriction.Parameters, limit]);
        using SqliteDataReader reader = command.ExecuteReader();
        List<T?> records = new List<T?>();

        // Each column's property is found once for the whole query, not again for every row.
        PropertyInfo?[] properties = Enumerable.Range(0, reader.FieldCount)
            .Select(i => typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase))
            .ToArray();

        while (reader.Read())
        {
            T record = new T();

            for (int i = 0; i < properties.Length; i++)
            {
                PropertyInfo? property = properties[i];

                if (property is not null && !reader.IsDBNull(i))
                    property.SetValue(record, Convert.ChangeType(reader.GetValue(i), Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
            }

            records.Add(record);
        }

        return records;
    }
}
