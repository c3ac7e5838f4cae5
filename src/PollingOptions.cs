/*
 * Settings that MeterOperation.FromPollingOptions turns into one polling operation.
 */
namespace AlroLin;

public class PollingOptions
{
    public string MeterHost { get; set; } = string.Empty;
    public int AnalyzerID { get; set; }

    // In minutes
    public double MaxTransactionLockTimeout { get; set; }
}
