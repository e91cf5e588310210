// Stand-in for the back end's CYVITIX.Services.Files.BlobStorage package (no registry serves it).
namespace CYVITIX.Services.Files.BlobStorage.Services;

public interface ISasTokenManagementService
{
    /// <summary>Strips the SAS query string from the item's URL strings and hands the item back.</summary>
    T RemoveSasTokens<T>(T item);
}

public class SasTokenManagementService : ISasTokenManagementService
{
    public T RemoveSasTokens<T>(T item)
    {
        foreach (var property in item!.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
        {
            if (property.GetValue(item) is string value
                && Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && uri.Query.Contains("sig=", StringComparison.OrdinalIgnoreCase))
            {
                property.SetValue(item, uri.GetLeftPart(UriPartial.Path));
            }
        }

        return item;
    }
}
