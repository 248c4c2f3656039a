// Stands in for Business NXT's GraphQL API (POST /api/graphql) for the user whose access token the request
// carries: the query fields availableCompanies and useCompany(no:) { <table>(filter:) { totalCount items } },
// and the mutations useCompany(no:) { <table>_create(values:) <table>_delete(filter:) }, answered from and
// applied to the data file's rows in memory.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GraphQLParser;
using GraphQLParser.AST;

/// <summary>
/// Parses the query, resolves each selected field against the in-memory data under the shared lock,
/// and shapes every list as a count plus items. Any error discards the whole result, so the answer
/// holds one message and null data, whereas a GraphQL server following the specification can return
/// partial data alongside errors that carry a path.
/// </summary>
static class BusinessNxt
{
    private static readonly string[] CompanyColumns = ["name", "vismaNetCompanyId", "vismaNetCustomerId"];
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void MapBusinessNxt(this WebApplication app, StandIns s) =>
        app.MapPost("/api/graphql", async (HttpRequest request) =>
        {
            var user = s.BearerUser(request);
            if (user is null) return Results.Unauthorized();

            JsonObject answer;
            try
            {
                var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? throw new GraphQlError("The request body is not a JSON object.");
                answer = new JsonObject { ["data"] = Execute(s, user, body) };
            }
            catch (Exception e)
            {
                answer = new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = e.Message }), ["data"] = null };
            }

            return Results.Text(answer.ToJsonString(Relaxed), "application/json; charset=utf-8");
        });

    private static JsonObject Execute(StandIns s, string user, JsonObject body)
    {
        if (body["query"] is not JsonValue queryValue || !queryValue.TryGetValue<string>(out var query))
            throw new GraphQlError("The request has no 'query' string.");

        var operations = Parser.Parse(query).Definitions.OfType<GraphQLOperationDefinition>().ToList();
        var name = body["operationName"]?.ToString();
        var operation = string.IsNullOrEmpty(name)
            ? operations.Count == 1 ? operations[0] : throw new GraphQlError("The document must hold exactly one operation, or the request must name one.")
            : operations.FirstOrDefault(o => o.Name?.StringValue == name) ?? throw new GraphQlError($"The document has no operation '{name}'.");
        if (operation.Operation == OperationType.Subscription) throw new GraphQlError("Subscriptions are not supported.");

        var mutation = operation.Operation == OperationType.Mutation;
        var scope = new Scope(operation, body["variables"] as JsonObject);
        lock (s.Gate)
        {
            // A failing mutation leaves the data as it was.
            var before = mutation ? s.Data.DeepClone().AsObject() : null;
            try
            {
                var data = new JsonObject();
                foreach (var field in Fields(operation.SelectionSet))
                {
                    data[Key(field)] = field.Name.StringValue switch
                    {
                        "availableCompanies" when !mutation => Page(field, Companies(s, user).Select(c => new JsonObject
                        {
                            ["name"] = c.Company["name"]?.DeepClone(),
                            ["vismaNetCompanyId"] = int.Parse(c.No, CultureInfo.InvariantCulture),
                            ["vismaNetCustomerId"] = int.Parse(c.Customer, CultureInfo.InvariantCulture),
                        }).ToList(), CompanyColumns),
                        "useCompany" => UseCompany(s, user, field, scope, mutation),
                        var other => throw new GraphQlError($"The {(mutation ? "mutation" : "query")} type has no field '{other}'."),
                    };
                }

                return data;
            }
            catch when (before is not null)
            {
                s.Data = before;
                throw;
            }
        }
    }

    /// <summary>The companies of the data file that the user has, with their customer (tenant) numbers.</summary>
    private static IEnumerable<(string Customer, string No, JsonObject Company)> Companies(StandIns s, string user)
    {
        var mine = s.User(user)?["companies"]?.AsArray().Select(no => no!.ToString()).ToHashSet() ?? [];
        foreach (var (customerNo, customer) in s.Data["customers"]!.AsObject())
            foreach (var (no, company) in customer!["companies"]!.AsObject())
                if (mine.Contains(no)) yield return (customerNo, no, company!.AsObject());
    }

    private static JsonObject UseCompany(StandIns s, string user, GraphQLField field, Scope scope, bool mutation)
    {
        var no = scope.Value(Argument(field, "no")) is JsonValue value && value.TryGetValue<long>(out var number)
            ? number.ToString(CultureInfo.InvariantCulture)
            : throw new GraphQlError("useCompany needs an integer argument 'no'.");
        var company = Companies(s, user).FirstOrDefault(c => c.No == no).Company
            ?? throw new GraphQlError($"Company {no} is not available to the user.");
        var tables = company["tables"] as JsonObject ?? (JsonObject)(company["tables"] = new JsonObject());

        var result = new JsonObject();
        foreach (var f in Fields(field.SelectionSet))
        {
            var name = f.Name.StringValue;
            // Only _create and _delete mutations are accepted here, so a table mutation such as
            // _update, which Business NXT also offers, is rejected as unknown.
            var action = mutation && name.LastIndexOf('_') is > 0 and var cut ? name[cut..] : null;
            var table = action is null ? name : name[..name.LastIndexOf('_')];
            if ((mutation && action is not ("_create" or "_delete")) || s.Data["columns"]?[table] is not JsonArray declared)
                throw new GraphQlError($"Company {no} has no {(mutation ? "mutation" : "table")} '{name}'.");

            var columns = declared.Select(c => c!.ToString()).ToArray();
            if (tables[table] is not JsonArray rows) tables[table] = rows = new JsonArray();
            var filter = scope.Value(Argument(f, "filter"));
            var matching = rows.Select(r => r!.AsObject()).Where(r => Matches(r, filter, columns, table)).ToList();

            if (action is null)
            {
                result[Key(f)] = Page(f, matching, columns);
            }
            else if (action == "_create")
            {
                var created = (scope.Value(Argument(f, "values")) as JsonArray ?? throw new GraphQlError($"{name} needs a list argument 'values'."))
                    .Select(v => NewRow(v as JsonObject ?? throw new GraphQlError($"{name}: each value must be an object."), columns, table)).ToList();
                created.ForEach(rows.Add);
                result[Key(f)] = Page(f, created, columns, "affectedRows");
            }
            else
            {
                if (filter is null) throw new GraphQlError($"{name} needs an argument 'filter'.");
                matching.ForEach(r => rows.Remove(r));
                result[Key(f)] = Page(f, matching, columns, "affectedRows");
            }
        }

        return result;
    }

    private static JsonObject NewRow(JsonObject values, string[] columns, string table)
    {
        foreach (var (column, _) in values)
            if (!columns.Contains(column)) throw new GraphQlError($"Table '{table}' has no column '{column}'.");
        return new JsonObject(columns.Select(c => KeyValuePair.Create(c, values[c]?.DeepClone())));
    }

    /// <summary>Whether a row passes a filter of the form { column: { _eq: value }, ... } (all must hold).</summary>
    private static bool Matches(JsonObject row, JsonNode? filter, string[] columns, string table)
    {
        if (filter is null) return true;
        foreach (var (column, condition) in filter as JsonObject ?? throw new GraphQlError("A filter must be an object."))
        {
            // A filter key is treated only as a column name, so logical groups such as _and and
            // _or, which Business NXT filters accept, fail here as unknown columns.
            if (!columns.Contains(column)) throw new GraphQlError($"Table '{table}' has no column '{column}' to filter on.");
            foreach (var (op, operand) in condition as JsonObject ?? throw new GraphQlError($"The filter on '{column}' must be an object."))
            {
                // Only _eq is accepted, whereas Business NXT filters also take comparison
                // operators such as _gt, _lt and _in.
                if (op != "_eq") throw new GraphQlError($"Filter operator '{op}' is not supported; use _eq.");
                if (!JsonNode.DeepEquals(row[column], operand)) return false;
            }
        }

        return true;
    }

    /// <summary>A list's selected fields: its count (under <paramref name="countName"/>) and its rows' selected columns.</summary>
    private static JsonObject Page(GraphQLField field, List<JsonObject> rows, IReadOnlyCollection<string> columns, string countName = "totalCount")
    {
        var page = new JsonObject();
        // Only the count and items can be selected, and paging arguments such as first and after
        // are never read, so every matching row is returned. Business NXT also offers pageInfo for
        // paging, which gives an error here.
        foreach (var f in Fields(field.SelectionSet))
        {
            var name = f.Name.StringValue;
            page[Key(f)] = name == countName ? rows.Count
                : name == "items" ? new JsonArray(rows.Select(row => (JsonNode)Project(f, row, columns)).ToArray())
                : throw new GraphQlError($"'{field.Name.StringValue}' has no field '{name}'.");
        }

        return page;
    }

    private static JsonObject Project(GraphQLField items, JsonObject row, IReadOnlyCollection<string> columns)
    {
        var item = new JsonObject();
        foreach (var f in Fields(items.SelectionSet))
        {
            var name = f.Name.StringValue;
            item[Key(f)] = columns.Contains(name) ? row[name]?.DeepClone() : throw new GraphQlError($"There is no column '{name}'.");
        }

        return item;
    }

    private static IEnumerable<GraphQLField> Fields(GraphQLSelectionSet? set) =>
        (set ?? throw new GraphQlError("A field that needs a selection has none.")).Selections
            .Select(selection => selection as GraphQLField ?? throw new GraphQlError("Fragments are not supported by this stand-in."));

    private static string Key(GraphQLField field) => field.Alias?.Name.StringValue ?? field.Name.StringValue;

    private static GraphQLValue? Argument(GraphQLField field, string name) =>
        field.Arguments?.Items?.FirstOrDefault(argument => argument.Name.StringValue == name)?.Value;

    /// <summary>Argument values as JSON, $variables taken from the request or else from their declared defaults.</summary>
    private sealed class Scope(GraphQLOperationDefinition operation, JsonObject? variables)
    {
        public JsonNode? Value(GraphQLValue? value) => value switch
        {
            GraphQLVariable v => Variable(v.Name.StringValue),
            GraphQLIntValue i => JsonValue.Create(long.Parse(i.Value.Span, CultureInfo.InvariantCulture)),
            GraphQLFloatValue d => JsonValue.Create(double.Parse(d.Value.Span, CultureInfo.InvariantCulture)),
            GraphQLStringValue t => JsonValue.Create(t.Value.ToString()),
            GraphQLBooleanValue b => JsonValue.Create(b.BoolValue),
            GraphQLEnumValue e => JsonValue.Create(e.Name.StringValue),
            GraphQLListValue l => new JsonArray((l.Values ?? []).Select(Value).ToArray()),
            GraphQLObjectValue o => new JsonObject((o.Fields ?? []).Select(f => KeyValuePair.Create(f.Name.StringValue, Value(f.Value)))),
            _ => null,
        };

        private JsonNode? Variable(string name)
        {
            var declared = operation.Variables?.Items?.FirstOrDefault(d => d.Variable.Name.StringValue == name)
                ?? throw new GraphQlError($"Variable '${name}' is not declared.");
            return variables is not null && variables.TryGetPropertyValue(name, out var node) ? node?.DeepClone() : Value(declared.DefaultValue);
        }
    }
}

sealed class GraphQlError(string message) : Exception(message);
