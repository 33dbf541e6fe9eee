namespace renronix.Services;

public static class LighthouseRuntimeResolver
{
    /// <summary>
    /// Resolves the Lighthouse setting against the app folder: an existing file (absolute or
    /// relative to the app folder); for a bare name, next the copy bundled in node_modules/.bin
    /// under the app folder, then PATH. A blank setting is the default name, lighthouse. A .js
    /// file runs through node. When nothing is found the result's Exists() is false.
    /// </summary>
    public static LighthouseRuntime Resolve(string cliPath, string appBaseDirectory)
    {
        var name = string.IsNullOrWhiteSpace(cliPath) ? "lighthouse" : cliPath.Trim();
        var bare = name.IndexOfAny(['/', '\\']) < 0;
        var candidates = new List<string> { Path.Combine(appBaseDirectory, name) };
        if (bare) candidates.AddRange(Names(name).Select(n => Path.Combine(appBaseDirectory, "node_modules", ".bin", n)));
        var path = Environment.GetEnvironmentVariable("PATH");
        var found = ChromeLocator.FindIn(candidates, bare ? Names(name) : [], path, File.Exists) ?? name;
        if (!found.EndsWith(".js", StringComparison.OrdinalIgnoreCase)) return new LighthouseRuntime(found, []);
        return new LighthouseRuntime(ChromeLocator.FindIn([], Names("node"), path, File.Exists) ?? "node", [found]);
    }

    // On Windows npm installs a .cmd shim beside the script, and node itself is node.exe.
    private static string[] Names(string name) =>
        OperatingSystem.IsWindows() ? [name + ".cmd", name + ".exe", name] : [name];
}
