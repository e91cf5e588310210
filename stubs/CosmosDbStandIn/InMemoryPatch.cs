// Stand-in for the Cosmos DB account's partial update (part of the in-memory account): applies add, set,
// replace, remove and increment at a JSON path such as "/a/b" or "/list/0" ("/list/-" adds at the end).
using System.Net;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;

namespace CosmosDbStandIn;

internal static class InMemoryPatch
{
    public static JObject Apply(JObject document, IEnumerable<PatchOperation> operations)
    {
        foreach (var operation in operations)
        {
            var segments = operation.Path.Split('/').Skip(1).ToArray();
            var parent = segments.SkipLast(1).Aggregate((JToken?)document, Child) ?? throw Invalid(operation);
            var name = segments[^1];
            var current = Child(parent, name);
            var value = InMemoryContainer.ToJson(operation.GetType().GetProperty("Value")?.GetValue(operation));

            switch (operation.OperationType)
            {
                case PatchOperationType.Add when parent is JArray array:
                    array.Insert(name == "-" ? array.Count : Index(array, name, operation, array.Count), value);
                    break;
                case PatchOperationType.Add or PatchOperationType.Set:
                case PatchOperationType.Replace when current != null:
                    Put(parent, name, value, operation);
                    break;
                case PatchOperationType.Remove when current != null:
                    if (parent is JObject objectValue)
                        objectValue.Remove(name);
                    else
                        current.Remove();
                    break;
                case PatchOperationType.Increment when current == null || current.Type is JTokenType.Integer or JTokenType.Float:
                    Put(parent, name, current == null ? value
                        : current.Type == JTokenType.Integer && value.Type == JTokenType.Integer ? new JValue((long)current + (long)value)
                        : new JValue((double)current + (double)value), operation);
                    break;
                default:
                    // A Move operation falls to this case and fails with 400 here, while the
                    // service moves the value from the operation's From path to its Path.
                    throw Invalid(operation);
            }
        }

        return document;
    }

    private static JToken? Child(JToken? parent, string name) => parent switch
    {
        JObject value => value[name],
        JArray array when int.TryParse(name, out var index) && index >= 0 && index < array.Count => array[index],
        _ => null
    };

    private static void Put(JToken parent, string name, JToken value, PatchOperation operation)
    {
        if (parent is JArray array)
            array[Index(array, name, operation, array.Count - 1)] = value;
        else if (parent is JObject objectValue)
            objectValue[name] = value;
        else
            throw Invalid(operation);
    }

    private static int Index(JArray array, string name, PatchOperation operation, int highest) =>
        int.TryParse(name, out var index) && index >= 0 && index <= highest ? index : throw Invalid(operation);

    private static Exception Invalid(PatchOperation operation) =>
        InMemoryContainer.Failure(HttpStatusCode.BadRequest, $"Patch {operation.OperationType} can't be applied at {operation.Path}");
}
