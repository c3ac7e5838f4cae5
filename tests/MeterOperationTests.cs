/*
 * Checks MeterOperation's locking of Device rows, with a fresh in-memory SQLite database for each
 * test: which rows Start locks for a host, that End releases only the rows holding its own
 * operation ID, when Start refuses, and that a lost race or a database error leaves the table as
 * Start found it. Locks are read back as key=value settings inside each row's ConnectionString.
 */
using AlroLin.Model;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.StringExtensions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AlroLin.Tests;

public class MeterOperationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own :memory: database,
    /// which is gone once Dispose closes the connection.
    /// </summary>
    public MeterOperationTests()
    {
        Connection = new AdoDataConnection("Data Source=:memory:");
        Connection.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Device.sql")));
        DeviceTable = new TableOperations<Device>(Connection);
    }

    private AdoDataConnection Connection { get; }
    private TableOperations<Device> DeviceTable { get; }

    public void Dispose()
    {
        Connection.Dispose();
    }

    [Fact]
    public void StartLocksEveryDeviceOfTheHostAndNoOther()
    {
        // meter1/2 must count as host meter1, while meter10, which shares the prefix, and meter2
        // must stay unchanged.
        Insert("connectionHostName=meter1; port=502", "connectionHostName=meter1/2", "connectionHostName=meter10", "connectionHostName=meter2");
        MeterOperation operation = Operation("meter1", 10);

        Assert.True(operation.Start(DeviceTable));

        foreach (int id in new[] { 1, 2 })
        {
            Dictionary<string, string> settings = Settings(id);
            Assert.Equal("True", settings["downloadActive"]);
            Assert.Equal(operation.ID.ToString(), settings["downloadOperationID"]);
            // The 7 comes from the AnalyzerID that the Operation helper sets.
            Assert.Equal("7", settings["downloadAnalyzerID"]);
            Assert.True(settings.ContainsKey("downloadStartTime"));
        }

        Assert.Equal("connectionHostName=meter10", ConnectionString(3));
        Assert.Equal("connectionHostName=meter2", ConnectionString(4));
    }

    [Fact]
    public void EndUnlocksOnlyTheRowsThisOperationLocked()
    {
        Insert("connectionHostName=meter1", "connectionHostName=meter1/2");
        MeterOperation operation = Operation("meter1", 10);
        Assert.True(operation.Start(DeviceTable));
        Dictionary<string, string> locked = Settings(1);
        // After Start, row 2 is overwritten with a lock held by a different operation ID.
        string otherLock = "connectionHostName=meter1/2; downloadActive=True; downloadOperationID=" + Guid.NewGuid();
        Connection.ExecuteNonQuery("UPDATE Device SET ConnectionString = {0} WHERE ID = 2", otherLock);
        // Row 3 is added after Start, so this operation never locked it.
        Insert("connectionHostName=meter1/3");

        operation.End(DeviceTable);

        Dictionary<string, string> settings = Settings(1);
        Assert.Equal("False", settings["downloadActive"]);
        Assert.True(settings.ContainsKey("downloadEndTime"));

        // End must keep the lock keys as Start wrote them, changing only downloadActive and adding
        // downloadEndTime.
        foreach (string key in new[] { "downloadStartTime", "downloadAnalyzerID", "downloadOperationID" })
            Assert.Equal(locked[key], settings[key]);

        Assert.Equal(otherLock, ConnectionString(2));
        Assert.Equal("connectionHostName=meter1/3", ConnectionString(3));
    }

    [Fact]
    public void StartRefusesWithoutDevicesAndWhileAnotherLockIsRecent()
    {
        Insert("connectionHostName=meter1");
        // No row names host meter2, so there is nothing to lock and Start refuses.
        Assert.False(Operation("meter2", 10).Start(DeviceTable));

        // This is another operation's lock, started five minutes ago and written in UTC with this
        // timestamp format.
        string otherLock = "connectionHostName=meter1; downloadActive=True; downloadOperationID=" + Guid.NewGuid() +
            "; downloadStartTime=" + DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss.fff");
        Connection.ExecuteNonQuery("UPDATE Device SET ConnectionString = {0} WHERE ID = 1", otherLock);

        // A five-minute-old lock is within a 10-minute timeout, so Start refuses and leaves the
        // row exactly as it was.
        Assert.False(Operation("meter1", 10).Start(DeviceTable));
        Assert.Equal(otherLock, ConnectionString(1));
        // With a 1-minute timeout the same five-minute-old lock counts as expired, so Start
        // succeeds.
        Assert.True(Operation("meter1", 1).Start(DeviceTable));
    }

    [Fact]
    public void StartThatLosesARaceRemovesItsLocksAndKeepsTheOtherWrite()
    {
        Insert("connectionHostName=meter1", "connectionHostName=meter1/2");
        // The trigger acts as a second writer: each update of row 1 rewrites row 2 behind Start's
        // back.
        Connection.ExecuteNonQuery(@"CREATE TRIGGER OtherWriter AFTER UPDATE ON Device WHEN NEW.ID = 1
            BEGIN UPDATE Device SET ConnectionString = 'connectionHostName=meter1/2; other=1' WHERE ID = 2; END");

        // Start must report failure, restore row 1 to its original string, and keep the other
        // writer's value in row 2.
        Assert.False(Operation("meter1", 10).Start(DeviceTable));
        Assert.Equal("connectionHostName=meter1", ConnectionString(1));
        Assert.Equal("connectionHostName=meter1/2; other=1", ConnectionString(2));
    }

    [Fact]
    public void StartRemovesItsLocksAndRethrowsADatabaseError()
    {
        Insert("connectionHostName=meter1", "connectionHostName=meter1/2");
        // The trigger aborts any update of row 2, so Start hits a database error part way through.
        Connection.ExecuteNonQuery("CREATE TRIGGER Failure BEFORE UPDATE ON Device WHEN NEW.ID = 2 BEGIN SELECT RAISE(ABORT, 'failure'); END");

        // The SqliteException must escape Start, and row 1 must be back to its original string.
        Assert.Throws<SqliteException>(() => Operation("meter1", 10).Start(DeviceTable));
        Assert.Equal("connectionHostName=meter1", ConnectionString(1));
    }

    private static MeterOperation Operation(string meterHost, double maxTransactionLockTimeout)
    {
        return MeterOperation.FromPollingOptions(new PollingOptions { MeterHost = meterHost, AnalyzerID = 7, MaxTransactionLockTimeout = maxTransactionLockTimeout });
    }

    /// <summary>
    /// Tests refer to rows by IDs 1, 2, 3 in insertion order, which relies on Device.sql numbering
    /// a new table's rows from 1.
    /// </summary>
    private void Insert(params string[] connectionStrings)
    {
        foreach (string connectionString in connectionStrings)
            Connection.ExecuteNonQuery("INSERT INTO Device (ConnectionString) VALUES ({0})", connectionString);
    }

    private string ConnectionString(int id)
    {
        // Single throws if no row has this ID.
        return DeviceTable.QueryRecords("ID", new RecordRestriction("ID = {0}", id), -1).Single()!.ConnectionString!;
    }

    private Dictionary<string, string> Settings(int id)
    {
        // Keys are matched ignoring case, as ParseKeyValuePairs builds them.
        return ConnectionString(id).ParseKeyValuePairs();
    }
}
