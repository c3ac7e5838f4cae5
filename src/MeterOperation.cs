using Gemstone.Data.Model;
using Gemstone.StringExtensions;
using AlroLin.Model;

namespace AlroLin;

public class MeterOperation
{
    #region [ Members ]

    // Constants
    const string DownloadActiveKey = "downloadActive";
    const string DownloadStartTimeKey = "downloadStartTime";
    const string DownloadEndTimeKey = "downloadEndTime";
    const string DownloadAnalyzerKey = "downloadAnalyzerID";
    const string DownloadOperationKey = "downloadOperationID";

    #endregion

    #region [ Constructors ]

    public MeterOperation(string meterHost, int analyzerID, double maxTransactionLockTimeout)
    {
        // A new ID per instance identifies this operation's locks in device records.
        ID = Guid.NewGuid();
        MeterHost = meterHost;
        AnalyzerID = analyzerID;
        MaxTransactionLockTimeout = maxTransactionLockTimeout;
    }

    #endregion

    #region [ Properties ]

    public Guid ID { get; }
    public string MeterHost { get; }
    public int AnalyzerID { get; }
    public double MaxTransactionLockTimeout { get; }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Returns true only if every related device was locked by this operation; false when none
    /// exist, any holds a recent lock, or a write lost a race.
    /// </summary>
    public bool Start(TableOperations<Device> deviceTable)
    {
        RelatedDevice[] devices = QueryRelatedDevices(deviceTable, MeterHost);

        // Abort operation if there are no related devices that need polling
        if (devices.Length == 0)
            return false;

        // Abort operation if there is already a poll operation in progress
        if (devices.Any(IsLocked))
            return false;

        try
        {
            // Take for granted that setting the polling operations in the
            // available devices will succeed, and start the polling operation
            if (devices.All(device => TryLock(deviceTable, device)))
                return true;

            // If the lock operation somehow fails, remove any written polling
            // operation information and abort the polling operation
            foreach (RelatedDevice device in devices)
                RemoveLock(deviceTable, device);

            return false;
        }
        catch
        {
            // If the process started, but the database operation somehow
            // failed, attempt to clean up the polling operation and then
            // re-throw the exception
            foreach (RelatedDevice device in devices)
            {
                try
                {
                    RemoveLock(deviceTable, device);
                }
                catch
                {
                    // We tried our best to clean up, but it failed
                }
            }

            // Cleanup failures are swallowed so the original database exception is the one that
            // propagates.
            throw;
        }
    }

    public void End(TableOperations<Device> deviceTable)
    {
        // Records are re-read so unlocking compares against current connection strings rather than
        // those seen in Start.
        RelatedDevice[] devices = QueryRelatedDevices(deviceTable, MeterHost);

        // Unlock device records
        foreach (RelatedDevice device in devices)
            Unlock(deviceTable, device);
    }

    private bool IsLocked(RelatedDevice device)
    {
        // If operation is not marked as active or cannot parse active flag
        if (!device.Settings.TryGetValue(DownloadActiveKey, out string? setting) || !setting.ParseBoolean())
            return false;

        // If start time not defined
        if (!device.Settings.TryGetValue(DownloadStartTimeKey, out setting))
            return false;

        // If start time not valid
        if (!DateTime.TryParse(setting, default, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime startTime))
            return false;

        // Difference is in range if locking operation occurred within maximum transaction lock timeout (in minutes)
        return Math.Abs((DateTime.UtcNow - startTime).TotalMinutes) <= MaxTransactionLockTimeout;
    }

    private bool TryLock(TableOperations<Device> deviceTable, RelatedDevice device)
    {
        Dictionary<string, string> settings = device.Settings;

        // Create new settings for locking the device
        settings[DownloadActiveKey] = true.ToString();
        settings[DownloadAnalyzerKey] = AnalyzerID.ToString();
        settings[DownloadOperationKey] = ID.ToString();
        // Fixed format with milliseconds, which IsLocked parses back
        settings[DownloadStartTimeKey] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // A leftover end time from an earlier download would contradict the new active lock.
        settings.Remove(DownloadEndTimeKey);

        // Write locking settings to the database and check for success
        // If no row was updated, the operation has failed
        return UpdateConnectionString(deviceTable, device) > 0;
    }

    private void Unlock(TableOperations<Device> deviceTable, RelatedDevice device)
    {
        // If the device is not locked by the current operation, skip it
        Guid operationID = GetOperationID(device);
        if (operationID != ID)
            return;

        // Create new settings for unlocking the device
        Dictionary<string, string> settings = device.Settings;
        settings[DownloadActiveKey] = false.ToString();
        // The start time, analyzer and operation ID are kept, so the record shows who polled last
        // and when.
        settings[DownloadEndTimeKey] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");

        // Write unlocking settings to the database
        UpdateConnectionString(deviceTable, device);
    }

    private void RemoveLock(TableOperations<Device> deviceTable, RelatedDevice device)
    {
        // If the device is not locked by the current operation, skip it
        Guid operationID = GetOperationID(device);
        if (operationID != Guid.Empty && operationID != ID)
            return;

        // Remove settings for locking the device
        Dictionary<string, string> settings = device.Settings;
        settings.Remove(DownloadActiveKey);
        settings.Remove(DownloadAnalyzerKey);
        settings.Remove(DownloadOperationKey);
        settings.Remove(DownloadStartTimeKey);
        settings.Remove(DownloadEndTimeKey);

        // Write remaining settings to the database
        UpdateConnectionString(deviceTable, device);
    }

    public static MeterOperation FromPollingOptions(PollingOptions pollingOptions)
    {
        return new MeterOperation(pollingOptions.MeterHost, pollingOptions.AnalyzerID, pollingOptions.MaxTransactionLockTimeout);
    }

    private static RelatedDevice[] QueryRelatedDevices(TableOperations<Device> deviceTable, string meterHost)
    {
        string filterExpression = "%connectionHostName=" + meterHost + "%";
        RecordRestriction restriction = new RecordRestriction("ConnectionString LIKE {0}", filterExpression);

        // Whole rows, ordered by ID, with no limit
        return deviceTable
            .QueryRecords(nameof(Device.ID), restriction, -1)
            .Where(device => device?.ConnectionString is not null)
            .Select(device => new RelatedDevice(device!))
            .Where(device => device.Settings["connectionHostName"].Split('/')[0] == meterHost)
            .ToArray();
    }

    private static Guid GetOperationID(RelatedDevice device)
    {
        if (!device.Settings.TryGetValue(DownloadOperationKey, out string? operationID))
            return Guid.Empty;

        if (!Guid.TryParse(operationID, out Guid parsedID))
            return Guid.Empty;

        return parsedID;
    }

    private static int UpdateConnectionString(TableOperations<Device> deviceTable, RelatedDevice device)
    {
        string oldConnectionString = device.ConnectionString;
        string newConnectionString = device.Settings.JoinKeyValuePairs();
        // The in-memory string is replaced before the update runs, so later writes for this device
        // compare against the new value even if this write matched no row.
        device.ConnectionString = newConnectionString;

        // Optimistic concurrency: the row changes only if its connection string still equals the
        // one read earlier, so a competing poller that wrote first makes this return 0 instead of
        // being overwritten.
        return deviceTable.Connection.ExecuteNonQuery(
            @"UPDATE Device
            SET ConnectionString = {2}
            WHERE
                ID = {0} AND
                ConnectionString = {1}",
            device.ID,
            oldConnectionString,
            newConnectionString);
    }

    #endregion

    #region [ Types ]

    private class RelatedDevice
    {
        /// <summary>
        /// Settings is parsed once from ConnectionString; later writes rebuild the string from
        /// Settings.
        /// </summary>
        public RelatedDevice(Device device)
        {
            ArgumentNullException.ThrowIfNull(device.ConnectionString, nameof(device.ConnectionString));
            ID = device.ID;
            ConnectionString = device.ConnectionString;
            Settings = device.ConnectionString.ParseKeyValuePairs();
        }

        public int ID { get; }
        public string ConnectionString { get; set; }
        public Dictionary<string, string> Settings { get; set; }
    }

    #endregion
}
