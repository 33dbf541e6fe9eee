using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace renronix.Services;

/// <summary>
/// Serves MCP as JSON-RPC over HTTP: POST /mcp on 127.0.0.1 only. A TcpListener on the loopback
/// address is used rather than HttpListener, which on Windows answers on every interface and needs a
/// URL reservation for 127.0.0.1. Each connection carries one request and is closed after the reply.
/// </summary>
public sealed class McpServerHost : IDisposable
{
    private readonly McpJsonRpcHandler _handler;
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;

    public McpServerHost(ProjectStore? store = null)
    {
        _handler = new McpJsonRpcHandler(new McpToolService(this, store));
    }

    public bool IsRunning { get; private set; }
    public int Port { get; private set; }
    public string? Url => IsRunning ? $"http://127.0.0.1:{Port}/mcp" : null;

    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = port;
        IsRunning = true;
        _ = AcceptLoopAsync(_listener);
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var ct = _cts.Token;
        try
        {
            var stream = new BufferedStream(client.GetStream());
            var requestLine = (await ReadLineAsync(stream, ct)).Split(' ');
            var length = 0;
            for (var line = await ReadLineAsync(stream, ct); line.Length > 0; line = await ReadLineAsync(stream, ct))
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line["Content-Length:".Length..]);
            var body = new byte[length];
            await stream.ReadExactlyAsync(body, ct);

            // Anything but POST /mcp is 404; a notification (no reply) is 202 with no body.
            var isMcp = requestLine is ["POST", "/mcp", _];
            var reply = isMcp ? await ReplyAsync(body, ct) : null;
            var status = !isMcp ? "404 Not Found" : reply is null ? "202 Accepted" : "200 OK";
            var bytes = reply is null ? [] : JsonSerializer.SerializeToUtf8Bytes(reply, McpToolService.Json);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\n" +
                $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"), ct);
            await stream.WriteAsync(bytes, ct);
            await stream.FlushAsync(ct);
        }
        catch
        {
            // A client that goes away or sends no valid HTTP, or the host being disposed, just ends
            // this connection.
        }
    }

    private async Task<object?> ReplyAsync(byte[] body, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return await _handler.HandleAsync(doc.RootElement, ct);
        }
        catch (JsonException)
        {
            return new { jsonrpc = "2.0", id = (object?)null, error = new { code = -32700, message = "Parse error" } };
        }
    }

    private static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var line = new StringBuilder();
        var b = new byte[1];
        while (true)
        {
            await stream.ReadExactlyAsync(b, ct);
            if (b[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)b[0]);
        }
    }

    public void Dispose()
    {
        IsRunning = false;
        _cts.Cancel();
        _listener?.Stop();
    }
}
