/*
 * Dispatches JSON-RPC 2.0 requests for an MCP tool server and builds reply objects, which the
 * caller serializes. HandleAsync takes one request or a batch array and passes each item to
 * HandleSingleAsync. That method reads the id and method, routes to the initialize, ping, tool
 * listing or tool call builders, and wraps the result or error in a JSON-RPC envelope. Tool calls
 * are forwarded to McpToolService, and any exception on the way becomes an error reply. Requests
 * without an id are notifications and produce null, so the caller has nothing to send back.
 */
using System.Text.Json;

namespace renronix.Services;

public sealed class McpJsonRpcHandler
{
    /// <summary>
    /// Sent to clients in the initialize reply; the version the client asks for is never read.
    /// </summary>
    private const string ProtocolVersion = "2025-06-18";
    private readonly McpToolService _tools;

    public McpJsonRpcHandler(McpToolService tools)
    {
        _tools = tools;
    }

    /// <summary>
    /// A batch returns a list of only the non-null replies, so an empty array or a batch of
    /// notifications yields an empty list; items run one after another, in order.
    /// </summary>
    public async Task<object?> HandleAsync(JsonElement request, CancellationToken ct = default)
    {
        if (request.ValueKind == JsonValueKind.Array)
        {
            var responses = new List<object>();
            foreach (var item in request.EnumerateArray())
            {
                var response = await HandleSingleAsync(item, ct);
                if (response is not null)
                    responses.Add(response);
            }

            return responses;
        }

        return await HandleSingleAsync(request, ct);
    }

    private async Task<object?> HandleSingleAsync(JsonElement request, CancellationToken ct)
    {
        // A non-object item, such as a number inside a batch, gets Invalid Request with a null id,
        // since no id can be read.
        if (request.ValueKind != JsonValueKind.Object)
            return Error(null, -32600, "Invalid Request");

        // An id given as JSON null also converts to null, so that request is treated as a
        // notification, just like one with no id.
        var id = request.TryGetProperty("id", out var idElement) ? CloneOrNull(idElement) : null;
        var isNotification = id is null;
        var method = request.TryGetProperty("method", out var methodElement) && methodElement.ValueKind == JsonValueKind.String
            ? methodElement.GetString()
            : null;

        // A missing, empty or non-string method gets -32600 for requests and no reply for
        // notifications.
        if (string.IsNullOrWhiteSpace(method))
            return isNotification ? null : Error(id, -32600, "Invalid Request");

        try
        {
            // A notification still runs its method, tools/call included, and only its result is
            // dropped. The default arm throws so that unknown methods reach the
            // McpJsonRpcException handler with code -32601.
            object? result = method switch
            {
                "initialize" => InitializeResult(),
                "ping" => new { },
                "tools/list" => new { tools = ToolDefinitions() },
                "tools/call" => await CallToolAsync(request, ct),
                "notifications/initialized" => new { },
                _ => throw new McpJsonRpcException(-32601, $"Method not found: {method}")
            };

            return isNotification ? null : new { jsonrpc = "2.0", id, result };
        }
        catch (McpJsonRpcException ex)
        {
            return isNotification ? null : Error(id, ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            // Tool service failures, such as an unknown tool name or a missing url, arrive here as
            // -32000 with the exception message.
            return isNotification ? null : Error(id, -32000, ex.Message);
        }
    }

    /// <summary>
    /// Params must be an object with a string name, otherwise the reply is -32602. A missing
    /// arguments property passes a default JsonElement, whose Undefined kind McpToolService reads
    /// as no arguments. Tool failures throw instead of returning, so isError is always false here;
    /// the same object appears as text and as structuredContent.
    /// </summary>
    private async Task<object> CallToolAsync(JsonElement request, CancellationToken ct)
    {
        if (!request.TryGetProperty("params", out var paramsElement) || paramsElement.ValueKind != JsonValueKind.Object)
            throw new McpJsonRpcException(-32602, "tools/call requires params.");
        if (!paramsElement.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
            throw new McpJsonRpcException(-32602, "tools/call requires params.name.");

        var args = paramsElement.TryGetProperty("arguments", out var argsElement)
            ? argsElement
            : default;
        var result = await _tools.CallAsync(nameElement.GetString()!, args, ct);
        return new
        {
            content = new[]
            {
                new
                {
                    type = "text",
                    text = result.Text
                }
            },
            structuredContent = result.StructuredContent,
            isError = false
        };
    }

    private static object InitializeResult()
    {
        return new
        {
            protocolVersion = ProtocolVersion,
            capabilities = new
            {
                tools = new { listChanged = false }
            },
            serverInfo = new
            {
                name = "renronix",
                version = typeof(McpJsonRpcHandler).Assembly.GetName().Version?.ToString() ?? "1.0.0"
            }
        };
    }

    /// <summary>
    /// These defaults match the fallbacks McpToolService applies when an argument is absent (50
    /// pages, concurrency 5, 15 seconds, limit 20 for listing and 50 for get), so changing one
    /// means changing the other.
    /// </summary>
    private static IReadOnlyList<object> ToolDefinitions()
    {
        return
        [
            new
            {
                name = "renronix_server_status",
                description = "Return the local renronix MCP endpoint status.",
                inputSchema = new { type = "object", properties = new Dictionary<string, object>() }
            },
            new
            {
                name = "renronix_crawl_url",
                description = "Crawl an http(s) URL, including localhost URLs, and save the result to renronix History.",
                inputSchema = new
                {
                    type = "object",
                    required = new[] { "url" },
                    properties = new Dictionary<string, object>
                    {
                        ["url"] = new { type = "string", description = "Absolute http(s) URL to crawl." },
                        ["maxPages"] = new { type = "integer", minimum = 1, maximum = 5000, @default = 50 },
                        ["mode"] = new { type = "string", @enum = new[] { "quick", "deep" }, @default = "quick" },
                        ["concurrency"] = new { type = "integer", minimum = 1, maximum = 20, @default = 5 },
                        ["timeoutSeconds"] = new { type = "integer", minimum = 1, maximum = 120, @default = 15 },
                        ["includePatterns"] = new { type = "array", items = new { type = "string" } },
                        ["excludePatterns"] = new { type = "array", items = new { type = "string" } }
                    }
                }
            },
            new
            {
                name = "renronix_list_crawls",
                description = "List saved renronix crawl history.",
                inputSchema = new
                {
                    type = "object",
                    properties = new Dictionary<string, object>
                    {
                        ["domain"] = new { type = "string", description = "Optional project domain, for example example.com." },
                        ["limit"] = new { type = "integer", minimum = 1, maximum = 100, @default = 20 }
                    }
                }
            },
            new
            {
                name = "renronix_get_crawl",
                description = "Return a saved crawl summary and rows. Without id/domain, returns the latest crawl.",
                inputSchema = new
                {
                    type = "object",
                    properties = new Dictionary<string, object>
                    {
                        ["id"] = new { type = "string", description = "A crawl id returned by renronix_list_crawls." },
                        ["domain"] = new { type = "string", description = "Optional project domain; returns its latest crawl." },
                        ["limit"] = new { type = "integer", minimum = 1, maximum = 500, @default = 50 }
                    }
                }
            }
        ];
    }

    private static object Error(object? id, int code, string message) => new
    {
        jsonrpc = "2.0",
        id,
        error = new { code, message }
    };

    /// <summary>
    /// Turns the id into a plain value that can be echoed back after the request element is gone.
    /// For example, 7 becomes long 7, 1.5 fails TryGetInt64 and becomes double 1.5, and objects or
    /// arrays are cloned so they no longer depend on the parsed document.
    /// </summary>
    private static object? CloneOrNull(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number when element.TryGetInt64(out var i) => i,
            JsonValueKind.Number when element.TryGetDouble(out var d) => d,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => element.Clone()
        };
    }

    /// <summary>
    /// Carries a JSON-RPC code with its message, so HandleSingleAsync replies with that code
    /// instead of -32000.
    /// </summary>
    private sealed class McpJsonRpcException : Exception
    {
        public int Code { get; }

        public McpJsonRpcException(int code, string message) : base(message)
        {
            Code = code;
        }
    }
}
