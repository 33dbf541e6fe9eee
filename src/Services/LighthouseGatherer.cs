using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using renronix.Models;

namespace renronix.Services;

/// <summary>
/// Renders one page per call with the Lighthouse CLI in Chrome: the JSON report gives the
/// category scores and the saved artifacts (-GA) give the anchors the browser saw, including
/// links added by scripts.
/// </summary>
public sealed class LighthouseGatherer : ILighthouseGatherer
{
    private readonly LighthouseRuntime _runtime;
    private readonly string? _chromePath;

    public LighthouseGatherer(LighthouseRuntime runtime, string? chromePath)
    {
        _runtime = runtime;
        _chromePath = chromePath;
    }

    public async Task<RenderedPage> RenderAsync(Uri url, CancellationToken ct)
    {
        var dir = Directory.CreateTempSubdirectory("renronix-lh-").FullName;
        try
        {
            var reportPath = Path.Combine(dir, "report.json");
            var psi = new ProcessStartInfo(_runtime.Executable)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var a in _runtime.PrefixArgs) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(url.AbsoluteUri);
            psi.ArgumentList.Add("--output=json");
            psi.ArgumentList.Add("--output-path=" + reportPath);
            psi.ArgumentList.Add("--quiet");
            // Chrome refuses to start as root without --no-sandbox.
            psi.ArgumentList.Add("--chrome-flags=--headless=new --disable-gpu" + (Environment.UserName == "root" ? " --no-sandbox" : ""));
            psi.ArgumentList.Add("-GA=" + dir);
            if (_chromePath != null) psi.Environment["CHROME_PATH"] = _chromePath;
            // Chrome's profile goes under the same folder, so a killed run leaves nothing behind.
            psi.Environment["TMPDIR"] = dir;

            Process proc;
            try { proc = Process.Start(psi)!; }
            catch (Win32Exception ex)
            {
                return new RenderedPage(LighthouseReport.Failed($"Lighthouse could not be started: {ex.Message}"), [], CliMissing: true);
            }
            using (proc)
            {
                // Both streams are drained; stdout must never reach ours (the MCP server speaks on it).
                _ = proc.StandardOutput.ReadToEndAsync(CancellationToken.None);
                var stderr = proc.StandardError.ReadToEndAsync(CancellationToken.None);
                try { await proc.WaitForExitAsync(ct); }
                catch (OperationCanceledException)
                {
                    proc.Kill(entireProcessTree: true);
                    throw;
                }

                if (!File.Exists(reportPath))
                {
                    var err = (await stderr).Trim();
                    return new RenderedPage(LighthouseReport.Failed(err.Length > 0 ? err : $"Lighthouse exited with code {proc.ExitCode}."), []);
                }
                using var report = JsonDocument.Parse(await File.ReadAllBytesAsync(reportPath, ct));
                var scores = MapReport(report.RootElement);
                var artifactsPath = Path.Combine(dir, "artifacts.json");
                if (scores.Error != null || !File.Exists(artifactsPath)) return new RenderedPage(scores, []);
                using var artifacts = JsonDocument.Parse(await File.ReadAllBytesAsync(artifactsPath, ct));
                return new RenderedPage(scores, MapLinks(artifacts.RootElement, url));
            }
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// One category per report category, scored 0–100, with its audits that scored below 1. A
    /// report with a runtimeError (the page failed to load) is a failed report.
    /// </summary>
    private static LighthouseReport MapReport(JsonElement lhr)
    {
        if (lhr.TryGetProperty("runtimeError", out var runtimeError))
            return LighthouseReport.Failed(runtimeError.GetProperty("message").GetString() ?? "Lighthouse failed.");
        var audits = lhr.GetProperty("audits");
        var categories = new List<LighthouseCategory>();
        foreach (var cat in lhr.GetProperty("categories").EnumerateObject())
        {
            var c = cat.Value;
            var failing = new List<LighthouseAudit>();
            foreach (var auditRef in c.GetProperty("auditRefs").EnumerateArray())
            {
                if (!audits.TryGetProperty(auditRef.GetProperty("id").GetString()!, out var a)) continue;
                if (a.GetProperty("score").ValueKind != JsonValueKind.Number || a.GetProperty("score").GetDouble() >= 1) continue;
                failing.Add(new LighthouseAudit(
                    a.GetProperty("title").GetString() ?? "",
                    a.TryGetProperty("displayValue", out var dv) ? dv.GetString() ?? "" : "",
                    a.GetProperty("description").GetString() ?? ""));
            }
            var score = c.GetProperty("score").ValueKind == JsonValueKind.Number ? c.GetProperty("score").GetDouble() : 0;
            categories.Add(new LighthouseCategory(c.GetProperty("id").GetString() ?? cat.Name,
                c.GetProperty("title").GetString() ?? cat.Name, (int)Math.Round(score * 100), failing));
        }
        return new LighthouseReport(categories, null);
    }

    /// <summary>
    /// The rendered anchors, resolved and deduplicated like the static links: http(s) only, no
    /// fragment, first anchor per target wins.
    /// </summary>
    private static IReadOnlyList<PageLink> MapLinks(JsonElement artifacts, Uri pageUrl)
    {
        var list = new List<PageLink>();
        if (!artifacts.TryGetProperty("AnchorElements", out var anchors) || anchors.ValueKind != JsonValueKind.Array) return list;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in anchors.EnumerateArray())
        {
            var target = UrlNormalizer.Resolve(pageUrl, el.GetProperty("href").GetString() ?? "");
            if (target == null || !seen.Add(target.ToString())) continue;
            var nofollow = (el.GetProperty("rel").GetString() ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Any(t => t.Equals("nofollow", StringComparison.OrdinalIgnoreCase));
            list.Add(new PageLink(target.ToString(), (el.GetProperty("text").GetString() ?? "").Trim(), nofollow,
                UrlNormalizer.SameHost(target, pageUrl)));
        }
        return list;
    }
}
