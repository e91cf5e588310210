// Stand-in for the Cosmos DB account's query engine (part of the in-memory account): parses and runs the
// SQL that the module sends, as Cosmos DB evaluates it: SELECT * or SELECT VALUE COUNT(...), FROM an
// alias, WHERE with AND, OR, NOT, comparisons, paths, parameters and literals, ORDER BY a path, OFFSET
// LIMIT. A missing property is undefined, and a row whose filter isn't true is left out. Other text
// gives a 400 CosmosException.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;

namespace CosmosDbStandIn;

internal partial class InMemoryQuery
{
    private static readonly Comparer<JToken?> SortOrder = Comparer<JToken?>.Create((a, b) =>
        Rank(a) != Rank(b) ? Rank(a).CompareTo(Rank(b)) : Rank(a) >= 5 ? 0 : CompareSameType(a!, b!));

    private readonly List<string> _tokens;
    private readonly Dictionary<string, JToken> _parameters;
    private readonly List<string> _roots = new();
    private int _next;

    private InMemoryQuery(string text, IEnumerable<(string Name, object Value)> parameters)
    {
        _tokens = Token().Matches(text).Select(match => match.Groups[1].Value).ToList();
        _parameters = parameters.ToDictionary(parameter => parameter.Name, parameter => InMemoryContainer.ToJson(parameter.Value));
    }

    [GeneratedRegex(@"\s*('(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|\d+(?:\.\d+)?|@?\w+|!=|<>|<=|>=|\S)")]
    private static partial Regex Token();

    public static List<JToken> Run(string text, IEnumerable<(string Name, object Value)> parameters, IEnumerable<JObject> documents) =>
        new InMemoryQuery(text, parameters).Execute(documents);

    private List<JToken> Execute(IEnumerable<JObject> documents)
    {
        Expect("SELECT");
        Func<JObject, JToken?>? counted = null;
        if (!Accept("*"))
        {
            Expect("VALUE");
            var parenthesised = Accept("(");
            Expect("COUNT");
            Expect("(");
            counted = Operand();
            Expect(")");
            if (parenthesised)
                Expect(")");
        }

        Expect("FROM");
        var alias = Next();
        var where = Accept("WHERE") ? Or() : null;
        Func<JObject, JToken?>? orderBy = null;
        var descending = false;
        if (Accept("ORDER"))
        {
            Expect("BY");
            orderBy = Operand();
            descending = Accept("DESC");
            if (!descending)
                Accept("ASC");
        }

        int offset = 0, limit = int.MaxValue;
        if (Accept("OFFSET"))
        {
            offset = WholeNumber();
            Expect("LIMIT");
            limit = WholeNumber();
        }

        if (_next < _tokens.Count || !Regex.IsMatch(alias, @"^[A-Za-z_]\w*$") || _roots.Any(root => root != alias))
            throw SyntaxError();

        var rows = documents.Where(document => where == null || AsBool(where(document)) == true);
        if (orderBy != null)
            rows = descending ? rows.OrderByDescending(orderBy, SortOrder) : rows.OrderBy(orderBy, SortOrder);
        if (counted != null)
            return [new JValue(rows.LongCount(document => counted(document) != null))];
        return rows.Skip(offset).Take(limit).Cast<JToken>().ToList();
    }

    private Func<JObject, JToken?> Or() => Chain("OR", And, true);

    private Func<JObject, JToken?> And() => Chain("AND", Not, false);

    private Func<JObject, JToken?> Chain(string word, Func<Func<JObject, JToken?>> operand, bool isOr)
    {
        var left = operand();
        while (Accept(word))
        {
            var (first, second) = (left, operand());
            left = document => Logical(first(document), second(document), isOr);
        }
        return left;
    }

    private Func<JObject, JToken?> Not()
    {
        if (!Accept("NOT"))
            return Comparison();
        var operand = Not();
        return document => AsBool(operand(document)) is bool value ? new JValue(!value) : null;
    }

    private Func<JObject, JToken?> Comparison()
    {
        var left = Operand();
        var op = _next < _tokens.Count ? _tokens[_next] : null;
        if (op is not ("=" or "!=" or "<>" or "<" or ">" or "<=" or ">="))
            return left;
        _next++;
        var right = Operand();
        return document => Compare(op, left(document), right(document));
    }

    private Func<JObject, JToken?> Operand()
    {
        var token = Next();
        if (token == "(")
        {
            var inner = Or();
            Expect(")");
            return inner;
        }

        JToken? constant = token switch
        {
            _ when token.StartsWith('@') => _parameters.TryGetValue(token, out var value) ? value : throw SyntaxError(),
            _ when token[0] is '\'' or '"' => new JValue(Regex.Unescape(token[1..^1])),
            _ when char.IsDigit(token[0]) => JToken.Parse(token),
            _ when token.Equals("true", StringComparison.OrdinalIgnoreCase) => new JValue(true),
            _ when token.Equals("false", StringComparison.OrdinalIgnoreCase) => new JValue(false),
            _ when token.Equals("null", StringComparison.OrdinalIgnoreCase) => JValue.CreateNull(),
            _ => null
        };
        if (constant != null)
            return _ => constant;
        // A minus sign arrives here as a token of its own and gives a 400, so a negative literal
        // such as -1 fails in this stub, unlike Cosmos DB, which takes unary minus.
        if (!char.IsLetter(token[0]) && token[0] != '_')
            throw SyntaxError();

        _roots.Add(token);
        var properties = new List<string>();
        // Only dot paths are read: a bracket, as in c["Name"] or c.Tags[0], is left as an unparsed
        // token and the query ends in a 400, unlike Cosmos DB, which accepts both forms.
        while (Accept("."))
            properties.Add(Next());
        return document => properties.Aggregate((JToken?)document, (value, property) => (value as JObject)?[property]);
    }

    private int WholeNumber()
    {
        var value = Operand()(new JObject());
        return value?.Type == JTokenType.Integer && (long)value >= 0 ? (int)Math.Min((long)value, int.MaxValue) : throw SyntaxError();
    }

    private static JToken? Compare(string op, JToken? left, JToken? right)
    {
        if (left == null || right == null || Rank(left) != Rank(right))
            return null;
        if (Rank(left) >= 5)
            return op == "=" ? new JValue(JToken.DeepEquals(left, right)) : null;

        var order = CompareSameType(left, right);
        return new JValue(op switch
        {
            "=" => order == 0,
            "!=" or "<>" => order != 0,
            "<" => order < 0,
            ">" => order > 0,
            "<=" => order <= 0,
            _ => order >= 0
        });
    }

    /// <summary>AND and OR as Cosmos DB has them: a known result wins over an undefined operand.</summary>
    private static JToken? Logical(JToken? left, JToken? right, bool isOr)
    {
        bool? first = AsBool(left), second = AsBool(right);
        if (first == isOr || second == isOr)
            return new JValue(isOr);
        return first.HasValue && second.HasValue ? new JValue(!isOr) : null;
    }

    private static bool? AsBool(JToken? value) => value?.Type == JTokenType.Boolean ? (bool)value : null;

    /// <summary>Undefined, null, booleans, numbers, strings, arrays, objects: the order Cosmos DB sorts types in.</summary>
    private static int Rank(JToken? value) => value?.Type switch
    {
        null => 0,
        JTokenType.Null => 1,
        JTokenType.Boolean => 2,
        JTokenType.Integer or JTokenType.Float => 3,
        JTokenType.String => 4,
        JTokenType.Array => 5,
        _ => 6
    };

    private static int CompareSameType(JToken left, JToken right) => left.Type switch
    {
        JTokenType.Null => 0,
        JTokenType.Boolean => ((bool)left).CompareTo((bool)right),
        JTokenType.String => string.CompareOrdinal((string)left!, (string)right!),
        _ => ((double)left).CompareTo((double)right)
    };

    private string Next() => _next < _tokens.Count ? _tokens[_next++] : throw SyntaxError();

    private bool Accept(string word)
    {
        if (_next >= _tokens.Count || !_tokens[_next].Equals(word, StringComparison.OrdinalIgnoreCase))
            return false;
        _next++;
        return true;
    }

    private void Expect(string word)
    {
        if (!Accept(word))
            throw SyntaxError();
    }

    private CosmosException SyntaxError() => InMemoryContainer.Failure(HttpStatusCode.BadRequest,
        $"Syntax error near '{(_next < _tokens.Count ? _tokens[_next] : "end of query")}'");
}
