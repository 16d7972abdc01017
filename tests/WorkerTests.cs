/*
 * Integration tests that drive a live Worker over HTTP on localhost and check what it leaves on
 * disk and among running processes in the folder above the test binaries. xUnit builds a new
 * instance per test, so the constructor copies every file under stubs into that folder before each
 * test. InitializeAsync then starts the Worker and polls until the port answers, and DisposeAsync
 * stops it. All tests share that folder and the port, so parallel runs are off. Process checks
 * read /proc command lines, so they need a system that has /proc.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the real Worker as the host does, with the stand-ins of stubs/ in its base folder.
public class WorkerTests : IAsyncLifetime
{
    /// <summary>
    /// This is the parent of the test output folder, and Worker is expected to use it as its root.
    /// Files the API writes, such as renamed.txt, are asserted here.
    /// </summary>
    private static readonly string BaseDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    /// <summary>
    /// From an output folder such as tests/bin/Debug/&lt;target&gt;/, the four ".." steps climb to
    /// the repository root, which gives the repository's stubs folder.
    /// </summary>
    private static readonly string StubsDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));
    /// <summary>
    /// Relative paths such as "list" resolve to routes at the root of this port.
    /// </summary>
    private readonly HttpClient _client = new() { BaseAddress = new Uri("http://localhost:28016/"), Timeout = TimeSpan.FromSeconds(10) };
    private readonly Worker _worker;

    /// <summary>
    /// Files are overwritten with true, so edits a prior test made to a copied file, such as a
    /// deleted server.cfg, are undone. Files that are not in stubs stay.
    /// </summary>
    public WorkerTests()
    {
        foreach (string file in Directory.GetFiles(StubsDir, "*", SearchOption.AllDirectories))
        {
            // The layout under stubs is kept, so stubs/a/b.txt lands at BaseDir/a/b.txt.
            string target = Path.Combine(BaseDir, Path.GetRelativePath(StubsDir, file));
            // File.Copy creates no folders, so subfolders are made first.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        _worker = new Worker();
    }

    public async Task InitializeAsync()
    {
        // StartAsync returning does not prove the listener accepts requests, hence the polling
        // that follows.
        await _worker.StartAsync(CancellationToken.None);
        Assert.True(await WaitForAsync(() => Answers()), "the listener did not start");
    }

    /// <summary>
    /// The stop test has already called StopAsync, so Worker must tolerate a second stop.
    /// </summary>
    public async Task DisposeAsync() => await _worker.StopAsync(new CancellationTokenSource(5000).Token);

    [Fact]
    public async Task RoutesRequestsAndStopsListeningWhenStopped()
    {
        // The test expects an OPTIONS preflight to get 200 with permissive CORS headers, GET to be
        // refused with 405, and an unknown POST route to get 404.
        var preflight = await _client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "list"));
        Assert.Equal(HttpStatusCode.OK, preflight.StatusCode);
        Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("POST, PUT, OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _client.GetAsync("list")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync("nope", "")).Status);

        // Answers turns the refused connection into false, so the wait ends once the listener is
        // gone.
        await _worker.StopAsync(new CancellationTokenSource(5000).Token);
        Assert.True(await WaitForAsync(() => !Answers()), "the port still answers after StopAsync");
    }

    [Fact]
    public async Task WritesListsReadsRenamesAndDeletesFiles()
    {
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("write", """{"file":"notes.txt","content":"hello"}""")).Status);
        // An empty path lists the root, and a leading slash on the next read resolves to the same
        // file.
        Assert.Contains("notes.txt", (await PostAsync("list", """{"path":""}""")).Json.GetProperty("files").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal("hello", (await PostAsync("read", """{"file":"/notes.txt"}""")).Json.GetProperty("content").GetString());
        // Renaming to this name is refused. Deleting Server_Data and listing RustDedicated are
        // refused below as well.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("rename", """{"old_path":"notes.txt","new_name":"RustDedicated"}""")).Status);
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("rename", """{"old_path":"notes.txt","new_name":"renamed.txt"}""")).Status);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(BaseDir, "renamed.txt")));
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("delete", """{"file":"renamed.txt"}""")).Status);
        Assert.False(File.Exists(Path.Combine(BaseDir, "renamed.txt")));

        // A second delete of the same file yields 404. Paths that climb out of the root yield 403,
        // and a body that is not JSON yields 400.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync("delete", """{"file":"renamed.txt"}""")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("delete", """{"file":"Server_Data"}""")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("list", """{"path":"RustDedicated"}""")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync("read", """{"file":"../../outside.txt"}""")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync("write", """{"file":"../escape.txt","content":"x"}""")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("read", "not json")).Status);
    }

    [Fact]
    public async Task ReadsServerSettingsAndStartupArgs()
    {
        var (status, json) = await PostAsync("Server_Settings", "");
        Assert.Equal(HttpStatusCode.OK, status);
        // ToDictionary throws on a repeated name, so this also requires each setting name to
        // appear once. The next check expects lines beginning with // to be skipped.
        var settings = json.GetProperty("settings").EnumerateArray().ToDictionary(s => s.GetProperty("name").GetString()!, s => s.GetProperty("value").GetString());
        Assert.Equal("Rust Server One", settings["server.hostname"]);
        Assert.Equal("50", settings["server.maxplayers"]);
        Assert.DoesNotContain(settings.Keys, name => name.StartsWith("//"));

        // Each startup arg carries a name, value, enabled flag and description, so disabled args
        // are reported too.
        var args = json.GetProperty("startup_args").EnumerateArray().ToList();
        Assert.Contains(args, a => a.GetProperty("name").GetString() == "+server.identity" && a.GetProperty("value").GetString() == "RustServerOne" && a.GetProperty("enabled").GetBoolean());
        Assert.Contains(args, a => a.GetProperty("name").GetString() == "+server.levelurl" && !a.GetProperty("enabled").GetBoolean() && a.GetProperty("description").GetString() == "Custom map download URL");
        var metadata = json.GetProperty("startup_metadata");
        Assert.Equal("seed", metadata.GetProperty("map_mode").GetString());
        Assert.Equal("12345", metadata.GetProperty("seed").GetString());
        Assert.Equal("3000", metadata.GetProperty("worldsize").GetString());

        // The cfg path sits under the identity value RustServerOne that the startup args report.
        // Without that file, the settings route answers 404.
        File.Delete(Path.Combine(BaseDir, "Server_Data", "server", "RustServerOne", "cfg", "server.cfg"));
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync("Server_Settings", "")).Status);
    }

    [Fact]
    public async Task SavesServerSettingsAndStartupArgs()
    {
        // The body covers a newline inside a value, an empty value, a disabled arg, and quotes, a
        // hash and a backslash that must survive a trip through Python.
        const string body = """
            {"settings":[{"name":"server.hostname","value":"My\nServer"},{"name":"server.description","value":""},{"name":"server.maxplayers","value":"10"}],
             "startup_args":[{"name":"+server.identity","value":"RustServerOne","enabled":true,"description":""},
                             {"name":"+server.levelurl","value":"https://example.com/my.map","enabled":true,"description":"My map"},
                             {"name":"+server.seed","value":"1","enabled":false,"description":""},
                             {"name":"+server.hostname","value":"Server \"One\" #1 EU\\NA","enabled":true,"description":"Shown\nname"}]}
            """;
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("Save_Server_Settings", body)).Status);
        string cfg = File.ReadAllText(Path.Combine(BaseDir, "Server_Data", "server", "RustServerOne", "cfg", "server.cfg"));
        // Worked result: the newline in "My\nServer" becomes a space, text values are quoted
        // (including the empty one as ""), 10 stays bare, and each line ends with \n.
        Assert.Equal("server.hostname \"My Server\"\nserver.description \"\"\nserver.maxplayers 10\n", cfg);
        string startupArgs = File.ReadAllText(Path.Combine(BaseDir, "ServerStartupArgs.py"));
        // A disabled arg is kept as a commented-out Python line. The old seed 12345 must be gone,
        // so the file is rewritten rather than patched.
        Assert.Contains("#        \"+server.seed\", \"1\",\n", startupArgs);
        Assert.DoesNotContain("12345", startupArgs);
        Assert.Contains("    uses_levelurl =", startupArgs);
        // Importing the written module needs python on PATH and BaseDir as the working folder.
        // Printing the last arg proves the escaping round-trips.
        using var python = Process.Start(new ProcessStartInfo("python", ["-c", "import ServerStartupArgs; print(ServerStartupArgs.get_startup_args()[-1])"]) { WorkingDirectory = BaseDir, RedirectStandardOutput = true })!;
        Assert.Equal("Server \"One\" #1 EU\\NA", python.StandardOutput.ReadToEnd().TrimEnd());

        var json = (await PostAsync("Server_Settings", "")).Json;
        // Reading back checks the order is kept (four args), the newline in the description became
        // a space, and map_mode changed to url because +server.levelurl is now enabled.
        Assert.Equal("My Server", json.GetProperty("settings")[0].GetProperty("value").GetString());
        var args = json.GetProperty("startup_args").EnumerateArray().ToList();
        Assert.Equal(4, args.Count);
        Assert.Equal("My map", args[1].GetProperty("description").GetString());
        Assert.False(args[2].GetProperty("enabled").GetBoolean());
        Assert.Equal("Server \"One\" #1 EU\\NA", args[3].GetProperty("value").GetString());
        Assert.Equal("Shown name", args[3].GetProperty("description").GetString());
        Assert.Equal("url", json.GetProperty("startup_metadata").GetProperty("map_mode").GetString());

        // An empty or malformed body is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("Save_Server_Settings", "")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync("Save_Server_Settings", "{not json")).Status);
    }

    [Fact]
    public async Task StartsAndStopsTheGameServer()
    {
        string launcher = Path.Combine(BaseDir, "StartRustServerOne.py");
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("Start_Server", "")).Status);
        // The match needs the identity and the seed 12345 from the startup args, and /proc joins
        // them with spaces.
        Assert.True(await WaitForAsync(() => Pids("RustDedicated", "+server.identity RustServerOne +server.seed 12345").Any()), "RustDedicated did not start");
        Assert.Single(Pids("python", launcher));

        // This process's command line names the launcher script but not its full path, so Pids
        // never counts it as the launcher.
        using var updater = Process.Start(new ProcessStartInfo("python", ["-c", "import time; time.sleep(60)", "StartRustServerOne.py"]))!;
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "Stop_Server");
            // The header names a process that Stop_Server must leave running, which the HasExited
            // check confirms.
            request.Headers.Add("X-Updater-PID", updater.Id.ToString());
            Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(request)).StatusCode);
            Assert.True(await WaitForAsync(() => !Pids("RustDedicated", "RustServerOne").Any() && !Pids("python", launcher).Any()), "the game server or its launcher still runs");
            Assert.False(updater.HasExited);
        }
        finally
        {
            // Leftover processes are killed even after a failed assertion, so later tests do not
            // find strays.
            updater.Kill();
            foreach (int pid in Pids("RustDedicated", "RustServerOne").Concat(Pids("python", launcher)))
            {
                Process.GetProcessById(pid).Kill();
            }
        }
    }

    [Fact]
    public async Task RunsTheUpdater()
    {
        string trace = Path.Combine(BaseDir, "update.log");
        // Deleting first ensures the log proves this request ran the updater.
        File.Delete(trace);
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("Update_Server", "")).Status);
        Assert.True(await WaitForAsync(() => File.Exists(trace)), "the updater left no trace");
    }

    private async Task<(HttpStatusCode Status, JsonElement Json)> PostAsync(string path, string body)
    {
        // StringContent sends the body as text/plain in UTF-8.
        var response = await _client.PostAsync(path, new StringContent(body, Encoding.UTF8));
        string text = await response.Content.ReadAsStringAsync();
        // Only a JSON reply is parsed. Otherwise Json is default, and calling GetProperty on it
        // throws, so tests read Json only where a JSON reply is expected.
        return (response.StatusCode, response.Content.Headers.ContentType?.MediaType == "application/json" ? JsonDocument.Parse(text).RootElement : default);
    }

    private bool Answers()
    {
        try
        {
            // A connection that is refused throws HttpRequestException, which counts as not
            // answering.
            return _client.Send(new HttpRequestMessage(HttpMethod.Options, "")).IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static IEnumerable<int> Pids(string processName, string commandLinePart) =>
        Process.GetProcessesByName(processName).Select(p => p.Id).Where(pid =>
        {
            // /proc separates arguments with NUL, so those become spaces to match phrases that
            // span arguments. A process that exits after listing throws an IOException here and is
            // skipped.
            try { return File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ').Contains(commandLinePart); }
            catch (IOException) { return false; }
        }).ToList();

    private static async Task<bool> WaitForAsync(Func<bool> condition)
    {
        // The condition is checked up to 50 times, 200 ms apart, about ten seconds in all. The
        // final call decides the result, so a condition true at the start returns true after two
        // checks.
        for (int i = 0; i < 50 && !condition(); i++)
        {
            await Task.Delay(200);
        }
        return condition();
    }
}
