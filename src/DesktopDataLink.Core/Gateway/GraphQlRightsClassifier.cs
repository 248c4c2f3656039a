/*
 * Turns a GraphQL request text and its variables into a RightsDemand listing, per company number
 * and per customer number, the access kinds the document needs. Classify parses the document,
 * indexes its named fragments, and walks every operation's root fields through Fields and Collect,
 * which flatten inline fragments and named spreads. Query roots add Read, while mutation roots
 * derive Read, Write or Delete from the fields selected under useCompany. An asyncQuery mutation's
 * query text and args are classified recursively as a fresh document, bounded by MaxAsyncDepth,
 * and VariableScope supplies argument values from literals, request variables or declared
 * defaults. Parse failures, unknown root fields and unresolvable arguments raise a
 * ConnectorException coded invalid_request or forbidden instead of returning a partial demand.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using DesktopDataLink.Abstractions;
using GraphQLParser;
using GraphQLParser.AST;

namespace DesktopDataLink.Core.Gateway;

/// <summary>
/// What a query or mutation reaches, derived from the document itself: a top-level
/// <c>useCompany(no: …)</c> or <c>useCustomer(no: …)</c> field carries the data or mutation
/// to that company or tenant. The caller never declares the target; the classifier reads the
/// document, descends into named fragments and follows <c>asyncQuery</c>'s
/// <c>query</c>/<c>args</c> text.
/// </summary>
/// <remarks>
/// Root fields outside the known sets are rejected rather than attributed to whatever the
/// company is currently connected to: failing closed beats guessing a target.
/// </remarks>
public static class GraphQlRightsClassifier
{
    public static RightsDemand Classify(string query, JsonObject? variables)
    {
        // Empty or whitespace-only text is rejected here, so the parser never sees it.
        if (string.IsNullOrWhiteSpace(query))
        {
            throw Invalid("The request has no GraphQL 'query'.");
        }

        // One demand collects every operation and every nested asyncQuery document, so access for
        // the same company number accumulates by OR rather than being overwritten.
        var demand = new RightsDemand();

        // Depth 0 is the outermost document; each asyncQuery that is followed adds one.
        ClassifyInto(demand, query, variables, depth: 0);
        return demand;
    }

    /// <summary>
    /// The check runs before following an asyncQuery, so asyncQuery is allowed in documents at
    /// depths 0, 1 and 2; one found inside the depth-3 document throws.
    /// </summary>
    private const int MaxAsyncDepth = 3;

    private static void ClassifyInto(RightsDemand demand, string query, JsonObject? variables, int depth)
    {
        GraphQLDocument document;

        try
        {
            // Syntax errors become invalid_request and carry the parser's own description.
            document = Parser.Parse(query);
        }
        catch (GraphQLParser.Exceptions.GraphQLSyntaxErrorException exception)
        {
            throw Invalid("The GraphQL document could not be parsed: " + exception.Description);
        }

        // Fragment names are document-wide, so an asyncQuery's nested document must not
        // overwrite the enclosing document's fragments — hence a dictionary per level.
        var fragments = new Dictionary<string, GraphQLFragmentDefinition>(StringComparer.Ordinal);

        foreach (var fragment in document.Definitions.OfType<GraphQLFragmentDefinition>())
        {
            // A duplicate name fails TryAdd and is rejected, so a spread can never resolve to one
            // of two differing bodies.
            if (!fragments.TryAdd(fragment.FragmentName.Name.StringValue, fragment))
            {
                throw Invalid($"Fragment '{fragment.FragmentName.Name.StringValue}' is defined more than once.");
            }
        }

        // Materialised because the list is both counted and iterated.
        var operations = document.Definitions.OfType<GraphQLOperationDefinition>().ToList();

        if (operations.Count == 0)
        {
            throw Invalid("The GraphQL document contains no operation.");
        }

        // When several operations are defined, the request's own 'operationName' decides
        // which one runs; the document-order scan here attributes across all of them, which
        // is at worst stricter (the check demands rights for every operation it may run).
        foreach (var operation in operations)
        {
            // A single subscription rejects the whole document, even when its other operations
            // would pass.
            if (operation.Operation == OperationType.Subscription)
            {
                throw Forbidden("Subscriptions are not supported by Business NXT or the Data Link.");
            }

            // Defaults are declared per operation, so each operation gets its own scope over the
            // shared request variables.
            var variableScope = new VariableScope(operation, variables);

            foreach (var rootField in Fields(operation.SelectionSet, fragments))
            {
                if (operation.Operation == OperationType.Mutation)
                {
                    // Set inside the loop, so a mutation only counts once it yields at least one
                    // root field.
                    demand.IsMutation = true;
                    ClassifyMutationRoot(demand, rootField, variableScope, fragments, depth);
                }
                else
                {
                    ClassifyQueryRoot(demand, rootField, variableScope);
                }
            }
        }
    }

    /// <summary>
    /// Query root fields that name no company. Every other root field is an ERP read and must
    /// carry <c>useCompany(no:)</c> or <c>useCustomer(no:)</c>.
    /// </summary>
    private static readonly HashSet<string> OpenQueryRoots = new(StringComparer.Ordinal)
    {
        "__schema", "__type", "__typename", "api", "useModel",
        "availableCustomers", "availableCompanies", "asyncResult", "asyncRequests"
    };

    /// <remarks>
    /// <c>asyncQuery_delete</c> is not attributed to a company (it cancels a job by name).
    /// </remarks>
    private static readonly HashSet<string> OpenMutationRoots = new(StringComparer.Ordinal)
    {
        "__typename", "asyncQuery_delete"
    };

    /// <summary>Inspection-only <c>viewerCompany_processings</c> subfields.</summary>
    private static readonly HashSet<string> ReadOnlyProcessings = new(StringComparer.Ordinal)
    {
        "viewDocuments"
    };

    private static void ClassifyQueryRoot(RightsDemand demand, GraphQLField field, VariableScope scope)
    {
        switch (field.Name.StringValue)
        {
            case "useCompany":
                // A company read is always Read, whatever is selected beneath it.
                demand.AddCompany(RequireIntArgument(field, "no", scope), AccessKind.Read);
                break;
            case "useCustomer":
                demand.AddTenant(RequireIntArgument(field, "no", scope), AccessKind.Read);
                break;
            default:
                // For example, availableCompanies passes without adding any target, while an
                // unlisted root such as asyncQuery inside a query operation throws forbidden.
                if (!OpenQueryRoots.Contains(field.Name.StringValue))
                {
                    throw Forbidden(
                        $"The query field '{field.Name.StringValue}' is not permitted through the Data Link.");
                }
                break;
        }
    }

    private static void ClassifyMutationRoot(
        RightsDemand demand,
        GraphQLField field,
        VariableScope scope,
        IReadOnlyDictionary<string, GraphQLFragmentDefinition> fragments,
        int depth)
    {
        switch (field.Name.StringValue)
        {
            case "useCompany":
                // The access kind comes from the fields selected inside useCompany, not from the
                // operation type alone.
                demand.AddCompany(
                    RequireIntArgument(field, "no", scope),
                    CompanyMutationAccess(field, fragments));
                break;
            case "useCustomer":
                // Customer-level access is reach the gateway never grants.
                throw Forbidden("Customer-level mutations (useCustomer) are not permitted through the Data Link.");
            case "asyncQuery":
                // Reached only in mutation operations; the nested document gets its own fragment
                // table, so the enclosing fragments are not passed on.
                ClassifyAsyncQuery(demand, field, scope, depth);
                break;
            default:
                if (!OpenMutationRoots.Contains(field.Name.StringValue))
                {
                    throw Forbidden(
                        $"The mutation field '{field.Name.StringValue}' is not permitted through the Data Link.");
                }
                break;
        }
    }

    /// <summary>
    /// Derives the actions needed on a company-attributed mutation body. <see cref="AccessKind.Write"/> is the
    /// default because the inner field vocabulary is open-ended per tenant; the <c>*_delete</c> suffix and the
    /// inspection <c>viewerCompany_processings</c> collection are the two recognisable delete/read signals.
    /// </summary>
    private static AccessKind CompanyMutationAccess(
        GraphQLField useCompany,
        IReadOnlyDictionary<string, GraphQLFragmentDefinition> fragments)
    {
        // Starting at None lets the final line tell an empty or __typename-only body apart from
        // one with real fields.
        AccessKind access = AccessKind.None;

        if (useCompany.SelectionSet is not null)
        {
            foreach (var innerField in Fields(useCompany.SelectionSet, fragments))
            {
                var name = innerField.Name.StringValue;
                if (name == "__typename")
                {
                    continue;
                }

                if (name.EndsWith("_delete", StringComparison.Ordinal))
                {
                    // A field such as order_delete adds Delete alone, not Write as well.
                    access |= AccessKind.Delete;
                }
                else if (name.EndsWith("_processings", StringComparison.Ordinal) &&
                         SelectsOnlyReadOnlyProcessings(innerField, fragments))
                {
                    // Counts as Read only when every subfield of the processings field is listed
                    // in ReadOnlyProcessings; any other subfield, or none at all, falls through to
                    // Write.
                    access |= AccessKind.Read;
                }
                else
                {
                    access |= AccessKind.Write;
                }
            }
        }

        // Worked cases: a body holding only __typename stays None and becomes Write; a_delete plus
        // b gives Delete|Write; a processings field selecting only viewDocuments gives Read.
        return access == AccessKind.None ? AccessKind.Write : access;
    }

    private static bool SelectsOnlyReadOnlyProcessings(
        GraphQLField processings,
        IReadOnlyDictionary<string, GraphQLFragmentDefinition> fragments)
    {
        if (processings.SelectionSet is null)
        {
            return false;
        }

        // Without this flag, a selection holding only __typename would pass as read-only.
        bool sawField = false;

        foreach (var subField in Fields(processings.SelectionSet, fragments))
        {
            if (subField.Name.StringValue == "__typename")
            {
                continue;
            }

            if (!ReadOnlyProcessings.Contains(subField.Name.StringValue))
            {
                return false;
            }

            sawField = true;
        }

        return sawField;
    }

    private static void ClassifyAsyncQuery(RightsDemand demand, GraphQLField field, VariableScope scope, int depth)
    {
        if (depth >= MaxAsyncDepth)
        {
            throw Forbidden("asyncQuery is nested too deeply.");
        }

        // A missing argument resolves to null, and a number or object fails the string test, so
        // both end in invalid_request.
        if (scope.Resolve(Argument(field, "query"), out _) is not JsonValue textValue ||
            !textValue.TryGetValue<string>(out var innerQuery))
        {
            throw Invalid("asyncQuery needs its 'query' argument as a string.");
        }

        JsonObject? innerVariables = null;

        // args is optional: an unset variable without a default, or a literal null, leaves
        // innerVariables null; anything present that is not an object, such as a list, throws.
        if (Argument(field, "args") is { } argsValue &&
            scope.Resolve(argsValue, out var argsFound) is { } argsNode &&
            argsFound)
        {
            innerVariables = argsNode as JsonObject
                ?? throw Invalid("asyncQuery's 'args' argument must be an object.");
        }

        // The nested document sees only args as its variables; the outer request variables do not
        // reach it.
        ClassifyInto(demand, innerQuery, innerVariables, depth + 1);
    }

    private static int RequireIntArgument(GraphQLField field, string argument, VariableScope scope)
    {
        // The number is never inferred, so an absent argument is rejected rather than defaulted.
        var value = Argument(field, argument)
            ?? throw Invalid($"{field.Name.StringValue} needs an explicit '{argument}' argument.");

        // The three attempts cover the int, long and double backings a resolved value may have: 42
        // passes, 42.0 becomes 42, 42.5 fails the Floor test, 3000000000 fails the range test, and
        // a string or null reaches the throw.
        if (scope.Resolve(value, out var resolved) is JsonValue jsonValue)
        {
            if (jsonValue.TryGetValue<int>(out var asInt))
            {
                return asInt;
            }

            if (jsonValue.TryGetValue<long>(out var asLong) && asLong is >= int.MinValue and <= int.MaxValue)
            {
                return (int)asLong;
            }

            if (jsonValue.TryGetValue<double>(out var asDouble) &&
                asDouble == Math.Floor(asDouble) &&
                asDouble is >= int.MinValue and <= int.MaxValue)
            {
                return (int)asDouble;
            }
        }

        throw Invalid($"{field.Name.StringValue}'s '{argument}' argument must resolve to an integer.");
    }

    private static GraphQLValue? Argument(GraphQLField field, string name)
    {
        // Takes the first argument with that name, or null when the field has no arguments.
        return field.Arguments?.Items?.FirstOrDefault(argument => argument.Name.StringValue == name)?.Value;
    }

    /// <summary>
    /// The root fields of a selection set, with named fragments expanded into their own
    /// selections recursively so a spread cannot hide its operation inside a fragment.
    /// </summary>
    private static IEnumerable<GraphQLField> Fields(
        GraphQLSelectionSet selectionSet,
        IReadOnlyDictionary<string, GraphQLFragmentDefinition> fragments)
    {
        // Returned as a materialised list, so callers may enumerate it more than once without
        // re-expanding fragments.
        var results = new List<GraphQLField>();

        // Each call starts with an empty expansion chain, so cycle detection is per selection set.
        Collect(selectionSet, fragments, results, []);

        return results;
    }

    private static void Collect(
        GraphQLSelectionSet selectionSet,
        IReadOnlyDictionary<string, GraphQLFragmentDefinition> fragments,
        List<GraphQLField> results,
        HashSet<string> expanding)
    {
        foreach (var selection in selectionSet.Selections)
        {
            switch (selection)
            {
                case GraphQLField rootField:
                    // Only this level is collected; the field's own sub-selection is left for
                    // callers to inspect.
                    results.Add(rootField);
                    break;
                case GraphQLInlineFragment inline:
                    // The type condition is ignored, so an inline fragment's fields count as if
                    // written directly at this level.
                    Collect(inline.SelectionSet, fragments, results, expanding);
                    break;
                case GraphQLFragmentSpread spread:
                {
                    var name = spread.FragmentName.Name.StringValue;

                    if (!fragments.TryGetValue(name, out var fragment))
                    {
                        throw Invalid($"Fragment '{name}' is not defined.");
                    }

                    // The set holds only the current chain of spreads, so A spreading B spreading
                    // A throws, avoiding endless recursion.
                    if (!expanding.Add(name))
                    {
                        throw Invalid($"Fragment '{name}' spreads itself.");
                    }

                    Collect(fragment.SelectionSet, fragments, results, expanding);
                    // Removing the name afterwards lets the same fragment be spread twice side by
                    // side without being reported as a cycle.
                    expanding.Remove(name);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Both factories mark the error non-retryable because resending the same document gives the
    /// same result.
    /// </summary>
    private static ConnectorException Invalid(string message)
        => new("invalid_request", message, retryable: false);

    private static ConnectorException Forbidden(string message)
        => new("forbidden", message, retryable: false);

    /// <summary>
    /// Resolves argument values against the request's variables and the operation's
    /// declared variable defaults.
    /// </summary>
    private sealed class VariableScope(GraphQLOperationDefinition operation, JsonObject? variables)
    {
        public JsonNode? Resolve(GraphQLValue? value, out bool found)
        {
            // Stays true for every literal kind, including null; only an unrecognised value or an
            // unresolved variable clears it.
            found = true;

            switch (value)
            {
                case GraphQLVariable variable:
                    return ResolveVariable(variable.Name.StringValue, out found);
                case GraphQLIntValue intValue:
                    // Digits beyond the long range fall back to double, so they still resolve and
                    // are rejected later by the integer range check.
                    return long.TryParse(intValue.Value.Span, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asLong)
                        ? JsonValue.Create(asLong)
                        : JsonValue.Create(double.Parse(intValue.Value.Span, CultureInfo.InvariantCulture));
                case GraphQLFloatValue floatValue:
                    return JsonValue.Create(double.Parse(floatValue.Value.Span, CultureInfo.InvariantCulture));
                case GraphQLStringValue stringValue:
                    return JsonValue.Create(stringValue.Value.ToString());
                case GraphQLBooleanValue boolValue:
                    return JsonValue.Create(boolValue.BoolValue);
                case GraphQLNullValue:
                    // An explicit null returns null with found still true, which lets callers tell
                    // it apart from an absent value.
                    return null;
                case GraphQLEnumValue enumValue:
                    return JsonValue.Create(enumValue.Name.StringValue);
                case GraphQLListValue listValue:
                {
                    var array = new JsonArray();

                    foreach (var item in listValue.Values ?? [])
                    {
                        // Nested found flags are ignored, so an unresolved variable inside a list
                        // becomes a null element.
                        array.Add(Resolve(item, out _));
                    }

                    return array;
                }
                case GraphQLObjectValue objectValue:
                {
                    var obj = new JsonObject();

                    foreach (var field in objectValue.Fields ?? [])
                    {
                        obj[field.Name.StringValue] = Resolve(field.Value, out _);
                    }

                    return obj;
                }
                default:
                    found = false;
                    return null;
            }
        }

        private JsonNode? ResolveVariable(string name, out bool found)
        {
            // A request variable wins over the declared default, even when it is an explicit JSON
            // null.
            if (variables is not null && variables.TryGetPropertyValue(name, out var node))
            {
                found = true;
                // The clone is detached from the request object, so the list and object branches
                // can add it to a new parent.
                return node?.DeepClone();
            }

            // A variable that is neither supplied nor declared with a default ends as not found.
            var declared = operation.Variables?.Items
                ?.FirstOrDefault(definition => definition.Variable.Name.StringValue == name);

            if (declared?.DefaultValue is { } defaultValue)
            {
                // The default is a GraphQL literal, so it goes through Resolve, which also sets
                // found.
                return Resolve(defaultValue, out found);
            }

            found = false;
            return null;
        }
    }
}
