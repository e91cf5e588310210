// Stand-in for the Cosmos DB account's responses (part of the in-memory account): an item response,
// and a query iterator that runs its query on the first read and hands the rows out a page at a time.
using System.Net;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;

namespace CosmosDbStandIn;

internal class InMemoryItemResponse<T>(HttpStatusCode statusCode, T resource) : ItemResponse<T>
{
    public override HttpStatusCode StatusCode => statusCode;
    public override T Resource => resource;
}

/// <summary>A page size of null, 0 or less gives every row in one page.</summary>
internal class InMemoryFeedIterator<T>(Func<List<JToken>> run, int? maxItemCount) : FeedIterator<T>
{
    private List<JToken>? _rows;
    private int _read;

    public override bool HasMoreResults => _rows == null || _read < _rows.Count;

    public override Task<FeedResponse<T>> ReadNextAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _rows ??= run();
        }
        catch (CosmosException exception)
        {
            return Task.FromException<FeedResponse<T>>(exception);
        }

        var page = _rows.Skip(_read).Take(maxItemCount > 0 ? maxItemCount.Value : _rows.Count).Select(InMemoryContainer.FromJson<T>).ToList();
        _read += page.Count;
        return Task.FromResult<FeedResponse<T>>(new InMemoryFeedResponse<T>(page));
    }
}

internal class InMemoryFeedResponse<T>(List<T> rows) : FeedResponse<T>
{
    public override IEnumerable<T> Resource => rows;
    public override int Count => rows.Count;
    public override HttpStatusCode StatusCode => HttpStatusCode.OK;
    public override IEnumerator<T> GetEnumerator() => rows.GetEnumerator();
    public override Headers Headers => throw new NotSupportedException();
    public override CosmosDiagnostics Diagnostics => throw new NotSupportedException();
    public override string ContinuationToken => throw new NotSupportedException();
    public override string IndexMetrics => throw new NotSupportedException();
}
