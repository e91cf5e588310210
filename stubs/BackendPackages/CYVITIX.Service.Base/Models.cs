// Stand-in for the back end's CYVITIX.Service.Base.Models package (no registry serves it).
namespace CYVITIX.Service.Base.Models;

/// <summary>A named value for a parameterised query.</summary>
public class QueryParameter(string name, object value)
{
    public string Name { get; } = name;
    public object Value { get; } = value;
}
