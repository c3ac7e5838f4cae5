// Stand-in for Gemstone's StringExtensions: the "key=value; key=value" form of device connection strings.
namespace Gemstone.StringExtensions;

public static class StringExtensions
{
    public static bool ParseBoolean(this string value)
    {
        return bool.TryParse(value, out bool result) && result;
    }

    public static Dictionary<string, string> ParseKeyValuePairs(this string value)
    {
        // Keys ignore case, as the SQL LIKE that selects device rows does.
        Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (string pair in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] keyValue = pair.Split('=', 2, StringSplitOptions.TrimEntries);
            settings[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : string.Empty;
        }

        return settings;
    }

    public static string JoinKeyValuePairs(this Dictionary<string, string> settings)
    {
        return string.Join("; ", settings.Select(setting => setting.Key + "=" + setting.Value));
    }
}
