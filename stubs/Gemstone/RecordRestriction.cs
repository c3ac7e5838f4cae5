// Stand-in for Gemstone's RecordRestriction: a filter expression whose {0}, {1}, ... are command parameters.
namespace Gemstone.Data.Model;

public class RecordRestriction
{
    public RecordRestriction(string filterExpression, params object?[] parameters)
    {
        FilterExpression = filterExpression;
        Parameters = parameters;
    }

    public string FilterExpression { get; }
    public object?[] Parameters { get; }
}
