/*
 * Runs one lock-and-release cycle on a SQLite file from command-line arguments: prepares the
 * Device table with Device.sql, builds a MeterOperation, calls Start, prints all device rows, and
 * calls End and prints them again only if Start returned true.
 */
using AlroLin;
using AlroLin.Model;
using Gemstone.Data;
using Gemstone.Data.Model;

if (args.Length != 4)
{
    Console.WriteLine("Usage: dotnet run --project example -- <database file> <meter host> <analyzer ID> <lock timeout in minutes>");
    return 1;
}

using AdoDataConnection connection = new AdoDataConnection("Data Source=" + args[0]);
connection.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Device.sql")));
TableOperations<Device> deviceTable = new TableOperations<Device>(connection);

MeterOperation operation = MeterOperation.FromPollingOptions(new PollingOptions
{
    MeterHost = args[1],
    AnalyzerID = int.Parse(args[2]),
    MaxTransactionLockTimeout = double.Parse(args[3])
});

bool started = operation.Start(deviceTable);
Console.WriteLine("Start: " + started);
PrintDevices();

if (started)
{
    operation.End(deviceTable);
    Console.WriteLine("End:");
    PrintDevices();
}

return 0;

void PrintDevices()
{
    // The filter 1 = 1 keeps every row, and -1 sets no row limit.
    foreach (Device? device in deviceTable.QueryRecords(nameof(Device.ID), new RecordRestriction("1 = 1"), -1))
        Console.WriteLine($"  {device!.ID}: {device.ConnectionString}");
}
