/*
 * Starts McpServerHost on a free port over a temp project store and speaks JSON-RPC 2.0 to it over
 * HTTP, as an MCP client would. The test walks initialize, tools/list and four tools: server
 * status, a crawl of a local TestSite, listing saved crawls and fetching one by id. It checks that
 * the file path and row count reported by the crawl match what the fetch returns. Failing tool
 * calls and a notification are checked last.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using renronix.Services;
using Xunit;

namespace renronix.Tests;

public class McpTests
{
    [Fact]
    public async Task Serves_crawl_list_and_get_over_http_and_reports_errors()
    {
        using var temp = new TempDir();
        using var site = new TestSite();
        site.Pages["/"] = new(TestSite.Html("Home", "<h1>Home</h1><a href=\"/about\">About</a>"));
        site.Pages["/about"] = new(TestSite.Html("About", "<h1>About</h1><p>All about us.</p>"));
        using var host = new McpServerHost(new ProjectStore(temp.Path));
        host.Start(TestSite.FreePort());
        // The long timeout covers the crawl tool, whose reply already holds the crawled rows.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        async Task<(HttpStatusCode Status, string Body)> Post(string body)
        {
            using var res = await http.PostAsync(host.Url, new StringContent(body, Encoding.UTF8, "application/json"));
            return (res.StatusCode, await res.Content.ReadAsStringAsync());
        }
        // Every request carries id 7, which the error checks below expect to be echoed back.
        async Task<JsonElement> Rpc(string method, string parameters = "{}") => JsonDocument.Parse((await Post(
            $$"""{"jsonrpc":"2.0","id":7,"method":"{{method}}","params":{{parameters}}}""")).Body).RootElement;
        async Task<JsonElement> Call(string tool, string args = "{}") =>
            await Rpc("tools/call", $$"""{"name":"{{tool}}","arguments":{{args}}}""");

        Assert.Equal("renronix", (await Rpc("initialize")).GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.Equal(4, (await Rpc("tools/list")).GetProperty("result").GetProperty("tools").GetArrayLength());
        Assert.Equal(host.Url, (await Call("renronix_server_status")).GetProperty("result").GetProperty("structuredContent").GetProperty("url").GetString());

        // The crawl result already lists the linked /about page, so the crawl has finished by the
        // time the call returns.
        var crawl = (await Call("renronix_crawl_url", $$"""{"url":"{{site.Root}}"}""")).GetProperty("result").GetProperty("structuredContent");
        Assert.Contains(crawl.GetProperty("rows").EnumerateArray(), r => r.GetProperty("url").GetString() == site.Root + "about");

        var list = (await Call("renronix_list_crawls")).GetProperty("result").GetProperty("structuredContent");
        Assert.Equal(site.Root, Assert.Single(list.EnumerateArray()).GetProperty("siteUrl").GetString());
        // The id of the only saved crawl is passed to the get tool; its file path must match the
        // one the crawl call reported.
        var id = list[0].GetProperty("id").GetString();
        var got = (await Call("renronix_get_crawl", $$"""{"id":"{{id}}"}""")).GetProperty("result").GetProperty("structuredContent");
        Assert.Equal(crawl.GetProperty("summary").GetProperty("filePath").GetString(), got.GetProperty("summary").GetProperty("filePath").GetString());
        // get's returnedRows equals the crawl's totalRows, so every row comes back here.
        Assert.Equal(crawl.GetProperty("totalRows").GetInt32(), got.GetProperty("returnedRows").GetInt32());

        // Tool errors come back as JSON-RPC errors with the caller's id; a notification gets 202 and no body.
        foreach (var (tool, args) in new[] { ("nope", "{}"), ("renronix_crawl_url", "{}"), ("renronix_get_crawl", """{"id":"missing"}""") })
        {
            // An unknown tool, a crawl with no url and an unknown id each return code -32000.
            var error = await Call(tool, args);
            Assert.Equal(7, error.GetProperty("id").GetInt32());
            Assert.Equal(-32000, error.GetProperty("error").GetProperty("code").GetInt32());
        }
        Assert.Equal((HttpStatusCode.Accepted, ""), await Post("""{"jsonrpc":"2.0","method":"notifications/initialized"}"""));
    }
}
