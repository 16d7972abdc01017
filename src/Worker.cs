/*
 * Runs as a hosted background service that listens for HTTP requests on a fixed port. Each request
 * either launches or stops Python scripts and game server processes, reads and rewrites a
 * server.cfg and a Python startup-args script, or lists, reads, writes, deletes and renames files
 * under the folder one level above the app's base directory. ExecuteAsync owns the accept loop and
 * hands each request to HandleRequestAsync on a thread-pool task, so handlers run concurrently;
 * _lock serializes only the start and stop of the Python process. ExecuteAsync sets
 * _pythonScriptPath before listening, and a request header sets _protectedPid, which
 * KillMatchingProcesses reads later. Every file path taken from a request body goes through
 * SecurePath before the file system is touched.
 */
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The host calls ExecuteAsync once at startup and cancels its stoppingToken at shutdown.
/// </summary>
public class Worker : BackgroundService
{
    // ----- Configuration -----
    private const string StartScriptFileName = "StartRustServerOne.py";
    /// <summary>
    /// The Rcon and log-stream names are never launched here; they only mark python processes that
    /// KillMatchingProcesses kills, matched as case-insensitive substrings of the command line.
    /// </summary>
    private const string RconScriptFileName = "RconServerOne.py";
    private const string LogsScriptFileName = "LogStreamServerOne.py";
    /// <summary>
    /// StartUpdateScript launches this script, and KillMatchingProcesses skips any process whose
    /// command line contains it, so a stop request leaves a running update alone.
    /// </summary>
    private const string UpdateScriptFileName = "UpdateRustServerOne.py";

    /// <summary>
    /// Serves two purposes: it is the identity folder in the server.cfg path, and it is the
    /// substring that picks which RustDedicated process to kill.
    /// </summary>
    private const string RustDedicatedIdentifier = "RustServerOne";
    /// <summary>
    /// Bound on all host names through the + wildcard prefix in the constructor.
    /// </summary>
    private const string Port = "28016";

    // ----- Services -----
    private readonly HttpListener _httpListener;
    /// <summary>
    /// Last launcher process started by StartPythonServer. When it is null or has exited, a new
    /// start is allowed. StopPythonServer clears it, and the process itself is stopped only through
    /// the command-line scan.
    /// </summary>
    private Process? _pythonProcess;

    // ----- Helper Classes & Methods -----
    private class StartupArgItem
    {
        /// <summary>
        /// Lower-case property names go out unchanged through JsonSerializer's default options, so
        /// clients see name, value, enabled and description as JSON keys.
        /// </summary>
        public string name { get; set; } = "";
        public string value { get; set; } = "";
        /// <summary>
        /// False when the source line in the args script was commented out with a leading #.
        /// </summary>
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Trailing Python comment text from the source line; ParseStartupArgs attaches it only to
        /// the first pair on that line.
        /// </summary>
        public string description { get; set; } = "";
    }

    // ----- Fields -----
    private string _pythonScriptPath;
    /// <summary>
    /// Fixed log location beside the executable; Log swallows any write failure.
    /// </summary>
    private readonly string _logFile;
    /// <summary>
    /// Guards the check-then-start on _pythonProcess, because Start and Stop requests arrive on
    /// separate pool tasks.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set from the X-Updater-PID header and never reset in this class; KillMatchingProcesses skips
    /// the python process with this id.
    /// </summary>
    private int? _protectedPid = null;

    // ----- Server config file paths -----
    private readonly string _baseDir;
    /// <summary>
    /// All four paths hang off _baseDir, so they move together if the app folder moves.
    /// </summary>
    private readonly string _pluginDir;
    private readonly string _serverCfgPath;
    private readonly string _startupArgsPath;

    // ----- Constructor -----
    public Worker()
    {
        // Prefixes must be added before Start; ExecuteAsync starts the listener, not the
        // constructor.
        _httpListener = new HttpListener();
        _httpListener.Prefixes.Add($"http://+:{Port}/");
        _logFile = Path.Combine(AppContext.BaseDirectory, "RustServiceDebug.log");

        // Parent of the app folder, with ".." collapsed; for an app in C:\svc\bin\ this gives
        // C:\svc. SecurePath confines request paths to this folder.
        _baseDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        _pluginDir = Path.Combine(_baseDir, "Server_Data", "oxide", "plugins");
        _serverCfgPath = Path.Combine(_baseDir, "Server_Data", "server", RustDedicatedIdentifier, "cfg", "server.cfg");
        // A Python source file, not data: ParseStartupArgs scans it line by line and
        // SaveStartupArgsFileAsync splices a new block into it.
        _startupArgsPath = Path.Combine(_baseDir, "ServerStartupArgs.py");

        // CreateDirectory also creates any missing intermediate folders under _baseDir.
        if (!Directory.Exists(_pluginDir))
        {
            Directory.CreateDirectory(_pluginDir);
        }

        Log("Worker constructor called");
    }

    // ----- ExecuteAsync -----
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Log("ExecuteAsync started");
        // GetContextAsync takes no cancellation token, so stopping the listener on cancel is what
        // ends a pending accept at shutdown.
        using var stopListenerOnCancel = stoppingToken.Register(() => _httpListener.Stop());

        // The outer loop rebuilds the listener after any fault that escapes the inner loop,
        // waiting 5 seconds between attempts.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Throws FileNotFoundException when the start script is missing. The fault handler
                // then retries every 5 seconds, and no requests are served until the script
                // appears.
                _pythonScriptPath = GetPythonScriptPath();
                Log("Python script path set to: " + _pythonScriptPath);

                // On a restart after a fault the listener may still be running, so it is stopped
                // before Start is called again.
                if (_httpListener.IsListening)
                {
                    _httpListener.Stop();
                }

                _httpListener.Start();
                Log($"HttpListener started on http://+:{Port}/");

                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        var context = await _httpListener.GetContextAsync();
                        // The handler is not awaited, so the loop returns straight to accepting
                        // and requests are served concurrently. The token only keeps the task from
                        // being scheduled once shutdown has begun, and HandleRequestAsync catches
                        // its own errors.
                        _ = Task.Run(() => HandleRequestAsync(context), stoppingToken);
                    }
                    catch (HttpListenerException ex) when (ex.ErrorCode == 995)
                    {
                        // Listener stopped/cancelled on app close
                        break;
                    }
                    catch (Exception ex)
                    {
                        // The one-second pause keeps a repeating accept error from spinning. If
                        // shutdown cancels the delay, the TaskCanceledException reaches the outer
                        // catch, whose own delay then cancels at once and breaks out.
                        Log($"GetContextAsync exception: {ex}");
                        await Task.Delay(1000, stoppingToken);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Critical service fault: {ex.Message}. Restarting internal loop in 5 seconds...");
                // The 5-second wait is cancellable, so shutdown during a restart pause exits the
                // loop instead of restarting.
                try { await Task.Delay(5000, stoppingToken); } catch (TaskCanceledException) { break; }
            }
        }

        // The listener may already be stopped by the cancel registration; the IsListening check
        // avoids a second Stop.
        if (_httpListener.IsListening)
        {
            _httpListener.Stop();
        }
        Log("HttpListener stopped gracefully");
    }

    // ==========================================
    // HTTP NETWORK HANDLERS
    // ==========================================

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        try
        {
            // Handle CORS preflight requests
            if (request.HttpMethod == "OPTIONS")
            {
                // A preflight gets only headers and a 200 with an empty body; the finally block's
                // Close sends it.
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                response.Headers.Add("Access-Control-Allow-Methods", "POST, PUT, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "*");
                response.StatusCode = 200;
                return;
            }

            // Every route, including the two settings routes, must be reached with POST or PUT.
            if (request.HttpMethod != "POST" && request.HttpMethod != "PUT")
            {
                await SendPlainTextResponseAsync(response, "Method not allowed.", 405);
                return;
            }

            // AbsolutePath drops the query string, and every route below is matched
            // case-insensitively against it.
            var rawUrl = request.Url?.AbsolutePath ?? "";
            Log($"Received {request.HttpMethod} request: {rawUrl}");

            // --- Server Config & Args Endpoints ---
            if (rawUrl.Equals("/Server_Settings", StringComparison.OrdinalIgnoreCase))
            {
                // Both settings routes return before the header check below, so X-Updater-PID has
                // no effect on them.
                await HandleGetServerConfigAsync(response);
                return;
            }
            else if (rawUrl.Equals("/Save_Server_Settings", StringComparison.OrdinalIgnoreCase))
            {
                await HandleSaveServerConfigAsync(request, response);
                return;
            }

            // --- Python Lifecycle Subroutes ---
            else if (request.Headers["X-Updater-PID"] != null && int.TryParse(request.Headers["X-Updater-PID"], out int updaterPid))
            {
                // The header is read on every other request, including file routes and unknown
                // paths, and the last value received wins.
                _protectedPid = updaterPid;
                Log($"Protected updater PID received: {updaterPid}");
            }

            if (rawUrl.Equals("/Start_Server", StringComparison.OrdinalIgnoreCase))
            {
                // The reply says "started" even when StartPythonServer skipped the launch or it
                // failed; those outcomes show only in the log.
                StartPythonServer();
                await SendPlainTextResponseAsync(response, "Python server started");
                return;
            }
            else if (rawUrl.Equals("/Stop_Server", StringComparison.OrdinalIgnoreCase))
            {
                StopPythonServer();
                await SendPlainTextResponseAsync(response, "Python server stopped");
                return;
            }
            else if (rawUrl.Equals("/Update_Server", StringComparison.OrdinalIgnoreCase))
            {
                // As with start, the reply does not reflect whether the update process actually
                // launched.
                StartUpdateScript();
                await SendPlainTextResponseAsync(response, "Update script started");
                return;
            }

            // --- JSON File System Routing ---
            JsonDocument? jsonPayload = null;
            // The body is read only after the lifecycle routes have returned, so those routes
            // ignore any body.
            string body = "";

            if (request.HasEntityBody)
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                body = await reader.ReadToEndAsync();
            }

            // With an empty body jsonPayload stays null and every property lookup below becomes
            // "". SecurePath("") resolves to _baseDir itself, so /list with no body lists the base
            // folder.
            if (!string.IsNullOrWhiteSpace(body))
            {
                // Any parse failure, not only JsonException, produces the 400 here.
                try { jsonPayload = JsonDocument.Parse(body); }
                catch
                {
                    await SendJsonResponseAsync(response, new { error = "Invalid JSON" }, 400);
                    return;
                }
            }

            if (rawUrl.Equals("/list", StringComparison.OrdinalIgnoreCase))
            {
                // GetProperty throws KeyNotFoundException when the key is missing, and the general
                // catch turns that into a 500 carrying the exception message.
                string path = jsonPayload?.RootElement.GetProperty("path").GetString() ?? "";
                string safePath = SecurePath(path);

                if (!Directory.Exists(safePath))
                {
                    await SendJsonResponseAsync(response, new { error = "Not a directory" }, 400);
                    return;
                }

                // Only the name of each entry is returned, files and folders mixed with nothing to
                // tell them apart.
                var items = Directory.GetFileSystemEntries(safePath)
                                      .Select(Path.GetFileName)
                                      .ToArray();

                await SendJsonResponseAsync(response, new { files = items }, 200);
            }
            else if (rawUrl.Equals("/read", StringComparison.OrdinalIgnoreCase))
            {
                string file = jsonPayload?.RootElement.GetProperty("file").GetString() ?? "";
                string safeFilePath = SecurePath(file);

                if (!File.Exists(safeFilePath))
                {
                    await SendJsonResponseAsync(response, new { error = "Not a file" }, 400);
                    return;
                }

                // The whole file is read as text and returned inside the JSON string.
                string fileContents = await File.ReadAllTextAsync(safeFilePath);
                await SendJsonResponseAsync(response, new { content = fileContents }, 200);
            }
            else if (rawUrl.Equals("/write", StringComparison.OrdinalIgnoreCase))
            {
                string file = jsonPayload?.RootElement.GetProperty("file").GetString() ?? "";
                string content = jsonPayload?.RootElement.GetProperty("content").GetString() ?? "";
                string safeFilePath = SecurePath(file);

                // Creates or overwrites the file; a missing parent folder throws and ends in a 500
                // carrying the exception message.
                await File.WriteAllTextAsync(safeFilePath, content);
                await SendJsonResponseAsync(response, new { success = true }, 200);
            }
            else if (rawUrl.Equals("/delete", StringComparison.OrdinalIgnoreCase))
            {
                string file = jsonPayload?.RootElement.GetProperty("file").GetString() ?? "";
                string safeFilePath = SecurePath(file);

                // The folder check comes first, so a folder path gets a 400 rather than a 404.
                if (Directory.Exists(safeFilePath))
                {
                    await SendJsonResponseAsync(response, new { error = "Cannot delete directories" }, 400);
                    return;
                }

                if (!File.Exists(safeFilePath))
                {
                    await SendJsonResponseAsync(response, new { error = "File not found" }, 404);
                    return;
                }

                File.Delete(safeFilePath);
                await SendJsonResponseAsync(response, new { success = true }, 200);
            }
            else if (rawUrl.Equals("/rename", StringComparison.OrdinalIgnoreCase))
            {
                string oldRel = jsonPayload?.RootElement.GetProperty("old_path").GetString() ?? "";
                string newName = jsonPayload?.RootElement.GetProperty("new_name").GetString() ?? "";

                string oldPathAbs = SecurePath(oldRel);
                // Falls back to _baseDir only when GetDirectoryName returns null, which happens
                // for a root path.
                string parentDir = Path.GetDirectoryName(oldPathAbs) ?? _baseDir;
                // The new name is joined to the old file's folder, made relative again and run
                // through SecurePath, so any ".." segments in new_name are checked against the
                // base as well. For example, old_path "a/b.txt" with new_name "c.txt" gives
                // _baseDir\a\c.txt.
                string newPathAbs = SecurePath(Path.GetRelativePath(_baseDir, Path.Combine(parentDir, newName)));

                // A clash with an existing file or folder returns 400 before File.Move could
                // throw.
                if (File.Exists(newPathAbs) || Directory.Exists(newPathAbs))
                {
                    await SendJsonResponseAsync(response, new { error = "Target name already exists" }, 400);
                    return;
                }

                File.Move(oldPathAbs, newPathAbs);
                await SendJsonResponseAsync(response, new { success = true }, 200);
            }
            else
            {
                await SendPlainTextResponseAsync(response, "Unknown endpoint", 404);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Both SecurePath rejections and file-system access denials arrive here and get the
            // same 403 message.
            await SendJsonResponseAsync(response, new { error = "Unauthorized path access attempt." }, 403);
        }
        catch (Exception ex)
        {
            Log($"Exception handling request: {ex}");
            // Any other failure returns its exception message as a 500 JSON body.
            await SendJsonResponseAsync(response, new { error = ex.Message }, 500);
        }
        finally
        {
            // Close sends or ends the response on every path, including the preflight that wrote
            // nothing.
            response.Close();
        }
    }

    // ==========================================
    // HELPER FUNCTIONS
    // ==========================================

    private string SecurePath(string relPath)
    {
        // Leading slashes are stripped because Path.Combine discards the base when the second part
        // is rooted. For example, "/cfg/x" becomes "cfg/x".
        relPath = relPath.TrimStart('/', '\\');
        // GetFullPath resolves ".." segments before the check, so "../x" ends up in the parent of
        // _baseDir and fails.
        string combined = Path.GetFullPath(Path.Combine(_baseDir, relPath));

        // The prefix carries a trailing separator, so a sibling such as C:\svc2\f does not pass
        // for base C:\svc. The equality test lets the base folder itself through.
        if (!combined.StartsWith(Path.GetFullPath(_baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            combined != Path.GetFullPath(_baseDir))
        {
            throw new UnauthorizedAccessException("Unauthorized path access attempt.");
        }

        return combined;
    }

    /// <summary>
    /// Turns each "name value" line into an anonymous object with name, value and rawValue fields,
    /// in file order.
    /// </summary>
    private List<object> ParseServerConfig(string content)
    {
        var settings = new List<object>();
        using (var reader = new StringReader(content))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string trimmed = line.Trim();
                // Blank lines and lines starting with # or // are skipped; comments after a
                // setting are not stripped.
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith("//"))
                {
                    continue;
                }

                // The first space or tab splits the name from the value, so everything after it,
                // inner spaces included, belongs to the value.
                int spaceIndex = trimmed.IndexOfAny(new[] { ' ', '\t' });
                if (spaceIndex == -1)
                {
                    // A bare key with no value yields empty value and rawValue.
                    settings.Add(new { name = trimmed, value = "", rawValue = "" });
                    continue;
                }

                string name = trimmed.Substring(0, spaceIndex).Trim();
                // For the line server.hostname "My Server", name is server.hostname, rawValue
                // keeps the quotes and value becomes My Server.
                string rawValue = trimmed.Substring(spaceIndex).Trim();
                string value = rawValue;

                // Removes one pair of surrounding quotes only; the length check keeps a lone quote
                // character from being cut to a negative length.
                if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                {
                    value = value.Substring(1, value.Length - 2);
                }

                settings.Add(new { name, value, rawValue });
            }
            return settings;
        }
    }

    private async Task HandleGetServerConfigAsync(HttpListenerResponse response)
    {
        try
        {
            // The 404 body includes the resolved path, so a client can see where the file was
            // expected.
            if (!File.Exists(_serverCfgPath))
            {
                await SendJsonResponseAsync(response, new { success = false, error = "server.cfg not found.", path = _serverCfgPath }, 404);
                return;
            }

            string content = await File.ReadAllTextAsync(_serverCfgPath);
            var settings = ParseServerConfig(content);

            // When the args script is missing, the reply carries an empty list and empty metadata
            // rather than an error.
            var startupArgs = new List<StartupArgItem>();
            var startupMode = new Dictionary<string, object>();

            if (File.Exists(_startupArgsPath))
            {
                string argContent = await File.ReadAllTextAsync(_startupArgsPath);
                (startupArgs, startupMode) = ParseStartupArgs(argContent);
            }

            await SendJsonResponseAsync(response, new
            {
                success = true,
                settings = settings,
                startup_args = startupArgs,
                startup_metadata = startupMode
            }, 200);
        }
        catch (Exception ex)
        {
            Log($"Failed to read configuration files: {ex}");
            await SendJsonResponseAsync(response, new { success = false, error = ex.Message }, 500);
        }
    }

    private async Task HandleSaveServerConfigAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            // A request without a body is rejected before anything is written.
            if (!request.HasEntityBody)
            {
                await SendJsonResponseAsync(response, new { success = false, error = "No body provided in the request." }, 400);
                return;
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                string body = await reader.ReadToEndAsync();
                JsonDocument json;
                try
                {
                    // Only JsonException gives this 400; any other error falls to the outer catch
                    // as a 500.
                    json = JsonDocument.Parse(body);
                }
                catch (JsonException)
                {
                    await SendJsonResponseAsync(response, new { success = false, error = "Invalid JSON format." }, 400);
                    return;
                }

                JsonElement root = json.RootElement;

                // Accepts either a bare array of settings or an object holding a settings array.
                // An object without that key leaves server.cfg untouched.
                if (root.ValueKind == JsonValueKind.Array || (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("settings", out _)))
                {
                    var settingsArray = root.ValueKind == JsonValueKind.Array ? root : root.GetProperty("settings");

                    var sb = new StringBuilder();
                    // EnumerateArray throws if settings is not an array, and GetString throws for
                    // non-string values; both end in a 500 before the file is written.
                    foreach (JsonElement item in settingsArray.EnumerateArray())
                    {
                        // Entries missing name or value are skipped without error.
                        if (item.TryGetProperty("name", out JsonElement nameElem) &&
                            item.TryGetProperty("value", out JsonElement valueElem))
                        {
                            // Line endings become spaces, so one setting cannot spread over two
                            // lines of the file.
                            string name = (nameElem.GetString() ?? "").ReplaceLineEndings(" ");
                            string val = (valueElem.GetString() ?? "").ReplaceLineEndings(" ");

                            // A value that contains a space or is empty is quoted: "My Server"
                            // gives server.hostname "My Server", while 100 gives server.maxplayers
                            // 100.
                            if (val.Contains(' ') || string.IsNullOrEmpty(val))
                            {
                                sb.AppendLine($"{name} \"{val}\"");
                            }
                            else
                            {
                                sb.AppendLine($"{name} {val}");
                            }
                        }
                    }

                    string directory = Path.GetDirectoryName(_serverCfgPath);
                    if (directory != null && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // The whole file is replaced with the rebuilt lines, so comments and any
                    // setting missing from the request are dropped.
                    await File.WriteAllTextAsync(_serverCfgPath, sb.ToString());
                    Log("server.cfg successfully updated and saved.");
                }

                // Startup args are saved only when the script already exists; otherwise they are
                // skipped and the reply still reports success.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("startup_args", out JsonElement argsElement))
                {
                    if (File.Exists(_startupArgsPath))
                    {
                        await SaveStartupArgsFileAsync(_startupArgsPath, argsElement);
                        Log("Startup arguments script successfully updated and saved.");
                    }
                }

                // Success is returned even when the object held neither settings nor startup_args.
                await SendJsonResponseAsync(response, new { success = true }, 200);
            }
        }
        catch (Exception ex)
        {
            Log($"Failed to save configuration files: {ex}");
            await SendJsonResponseAsync(response, new { success = false, error = ex.Message }, 500);
        }
    }

    /// <summary>
    /// Scans the Python source line by line for the args list and yields name/value pairs plus
    /// start-mode metadata derived from them.
    /// </summary>
    private (List<StartupArgItem> Items, Dictionary<string, object> StartupMode) ParseStartupArgs(string content)
    {
        var items = new List<StartupArgItem>();

        using (var reader = new StringReader(content))
        {
            string? line;
            bool insideArgsBlock = false;

            while ((line = reader.ReadLine()) != null)
            {
                string trimmed = line.Trim();

                // Detect start of args block
                if (trimmed.Contains("args") && trimmed.Contains("["))
                {
                    insideArgsBlock = true;
                    continue;
                }

                // Detect end of args block
                if (insideArgsBlock && trimmed.StartsWith("]"))
                {
                    insideArgsBlock = false;
                    break;
                }

                if (insideArgsBlock && !string.IsNullOrWhiteSpace(trimmed))
                {
                    // A leading # marks the whole line as disabled; TrimStart removes every
                    // leading #, not just one.
                    bool isEnabled = !trimmed.StartsWith("#");
                    string activeText = isEnabled ? trimmed : trimmed.TrimStart('#').Trim();

                    string description = "";
                    // The pattern walks from the line start over quoted strings and other non-#
                    // characters up to the first # outside quotes, so Length - 1 is that #'s
                    // index. With no match Length is 0 and the index is -1. For "+a", "1",  # note
                    // the description becomes "note".
                    int commentIdx = Regex.Match(activeText, $"^(?:{PythonStringPattern}|[^#\"'])*#").Length - 1;
                    if (commentIdx != -1)
                    {
                        description = activeText.Substring(commentIdx + 1).Trim();
                        activeText = activeText.Substring(0, commentIdx).Trim();
                    }

                    // Collects every quoted literal left on the line, in order; group 1 holds
                    // double-quoted text and group 2 single-quoted text.
                    var matches = Regex.Matches(activeText, PythonStringPattern);
                    var strings = new List<string>();
                    foreach (Match m in matches)
                    {
                        string extracted = UnescapePythonString(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                        strings.Add(extracted);
                    }

                    // Consecutive literals pair up as name then value, so four literals give two
                    // items and an odd last one is dropped.
                    for (int i = 0; i < strings.Count; i += 2)
                    {
                        if (i + 1 < strings.Count)
                        {
                            string cleanedName = strings[i];

                            // A name whose first character is f and second is a quote loses the
                            // leading f.
                            if (cleanedName.StartsWith("f") && cleanedName.Length > 1)
                            {
                                if (cleanedName[1] == '"' || cleanedName[1] == '\'')
                                {
                                    cleanedName = cleanedName.Substring(1);
                                }
                            }

                            string val = strings[i + 1];

                            items.Add(new StartupArgItem
                            {
                                name = cleanedName,
                                value = val,
                                enabled = isEnabled,
                                description = (i == 0) ? description : ""
                            });
                        }
                    }
                }
            }

            // --- START MODE DETECTION ---
            bool hasUrlTag = items.Any(a => a.enabled && a.name.Equals("+server.levelurl", StringComparison.OrdinalIgnoreCase));
            // Only enabled entries count toward mode detection.
            bool hasSeedTag = items.Any(a => a.enabled && a.name.Equals("+server.seed", StringComparison.OrdinalIgnoreCase));
            bool hasWorldSizeTag = items.Any(a => a.enabled && a.name.Equals("+server.worldsize", StringComparison.OrdinalIgnoreCase));

            // A URL entry wins; seed mode needs both seed and worldsize. An enabled levelurl with
            // a seed gives "url", and a seed without worldsize gives "unknown".
            string detectedMode = hasUrlTag ? "url" : (hasSeedTag && hasWorldSizeTag ? "seed" : "unknown");

            // These values come from the first matching item whether or not it is enabled, so a
            // commented-out seed still reports its value.
            string? seedValue = items.FirstOrDefault(a => a.name.Equals("+server.seed", StringComparison.OrdinalIgnoreCase))?.value;
            string? worldSizeValue = items.FirstOrDefault(a => a.name.Equals("+server.worldsize", StringComparison.OrdinalIgnoreCase))?.value;

            var modeMeta = new Dictionary<string, object>
            {
                { "map_mode", detectedMode },
                { "seed", seedValue ?? "" },
                { "worldsize", worldSizeValue ?? "" }
            };

            return (items, modeMeta);
        }
    }

    /// <summary>
    /// Rebuilds the args list from the request and splices it into the script between two fixed
    /// text markers.
    /// </summary>
    private async Task SaveStartupArgsFileAsync(string filePath, JsonElement startupArgsArray)
    {
        // The caller also checks this; if the file is missing the method returns without writing.
        if (!File.Exists(filePath))
        {
            return;
        }

        string originalText = await File.ReadAllTextAsync(filePath);
        var sb = new StringBuilder();
        // The four-space indent must match the marker searched for below, or the next save cannot
        // find this block again.
        sb.AppendLine("    args = [");

        foreach (JsonElement item in startupArgsArray.EnumerateArray())
        {
            // Entries missing any of the four keys are skipped. GetBoolean throws unless enabled
            // is true or false, which ends in a 500.
            if (item.TryGetProperty("name", out JsonElement nameElem) &&
                item.TryGetProperty("value", out JsonElement valElem) &&
                item.TryGetProperty("enabled", out JsonElement enabledElem) &&
                item.TryGetProperty("description", out JsonElement descElem))
            {
                // Escaping happens before the value is wrapped in double quotes, so a"b is written
                // as a\"b.
                string name = EscapePythonString(nameElem.GetString() ?? "");
                string val = EscapePythonString(valElem.GetString() ?? "");
                bool isEnabled = enabledElem.GetBoolean();
                // The description is not escaped; only line endings are replaced, so the comment
                // stays on its own line.
                string comment = (descElem.GetString() ?? "").ReplaceLineEndings(" ");

                // Disabled entries get a leading #, which ParseStartupArgs reads back as enabled =
                // false.
                string prefix = isEnabled ? "        " : "#        ";
                string suffix = string.IsNullOrEmpty(comment) ? "" : $"             # {comment}";

                // Writes lines such as "+server.seed", "123",  # note, which ParseStartupArgs
                // parses back into the same name, value and description.
                sb.AppendLine($"{prefix}\"{name}\", \"{val}\",{suffix}");
            }
        }
        sb.AppendLine("    ]");

        // Everything from the args marker up to the uses_levelurl line is replaced, so any text
        // between the closing bracket and that line is lost. The extra "\n" leaves a blank line
        // before it.
        int startIndex = originalText.IndexOf("    args = [");
        int endIndex = originalText.IndexOf("    uses_levelurl =");

        // Both markers must be found, with exactly four spaces of indent, and in the right order;
        // otherwise nothing is written.
        if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
        {
            string newScript = originalText.Substring(0, startIndex) + sb.ToString() + "\n" + originalText.Substring(endIndex);
            await File.WriteAllTextAsync(filePath, newScript);
        }
        else
        {
            // The caller writes server.cfg first, so this failure gives a 500 after server.cfg has
            // already been saved.
            throw new InvalidDataException($"Args block markers not found in {filePath}");
        }
    }

    // A quoted Python string literal; groups 1 and 2 hold the text of a double- or single-quoted one.
    private const string PythonStringPattern = @"""((?:\\.|[^""\\])*)""|'((?:\\.|[^'\\])*)'";

    /// <summary>
    /// Backslash is escaped first so the backslashes added for quotes and newlines are not doubled;
    /// a Windows path such as C:\x becomes C:\\x.
    /// </summary>
    private static string EscapePythonString(string text)
    {
        return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
    }

    private static string UnescapePythonString(string text)
    {
        // Reverses the escapes for backslash, both quote kinds, \n and \r; other sequences such as
        // \t are kept as written.
        return Regex.Replace(text, @"\\([\\""'nr])", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", var c => c });
    }

    private async Task SendJsonResponseAsync(HttpListenerResponse response, object data, int statusCode = 200)
    {
        // Status and headers are set before the first write, because that write sends the headers.
        response.StatusCode = statusCode;
        response.ContentType = "application/json";
        response.Headers.Add("Access-Control-Allow-Origin", "*");
        string jsonStr = JsonSerializer.Serialize(data);
        byte[] buffer = Encoding.UTF8.GetBytes(jsonStr);
        // The length is the UTF-8 byte count, not the character count; é counts as two bytes.
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
    }

    private async Task SendPlainTextResponseAsync(HttpListenerResponse response, string message, int statusCode = 200)
    {
        response.StatusCode = statusCode;
        response.ContentType = "text/plain";
        response.Headers.Add("Access-Control-Allow-Origin", "*");
        byte[] buffer = Encoding.UTF8.GetBytes(message);
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
    }

    // ==========================================
    // PROCESS & COMMAND HELPERS
    // ==========================================

    private string? GetCommandLine(int pid)
    {
        try
        {
            // Queries WMI for a single process id and returns the first row's CommandLine. It
            // returns null when there is no row, the value is null, or the query throws.
            using var mos = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
            foreach (ManagementObject mo in mos.Get())
            {
                return mo["CommandLine"]?.ToString();
            }
        }
        catch
        {
            // ignore inaccessible process command lines
        }

        return null;
    }

    private string GetPythonScriptPath()
    {
        // Resolves to the same folder as _baseDir plus the start script name, and throws when the
        // file is missing.
        string scriptPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", StartScriptFileName));
        if (File.Exists(scriptPath))
        {
            Log($"Using Python script at: {scriptPath}");
            return scriptPath;
        }
        throw new FileNotFoundException($"Python script not found at expected path: {scriptPath}");
    }

    private void StartPythonServer()
    {
        lock (_lock)
        {
            Log("StartPythonServer() called");

            // Only the process this instance started is checked, so a launcher started some other
            // way does not block a new one.
            if (_pythonProcess == null || _pythonProcess?.HasExited == true)
            {
                // Fallback for when ExecuteAsync has not set the path yet. GetPythonScriptPath can
                // throw here, and the error surfaces in HandleRequestAsync as a 500.
                if (string.IsNullOrEmpty(_pythonScriptPath))
                {
                    Log("Python script path not set! Using hardcoded relative path...");
                    _pythonScriptPath = GetPythonScriptPath();
                }

                // The interpreter probe can spawn a process and wait up to two seconds while _lock
                // is held, so a concurrent start or stop waits for it.
                string? pythonExe = GetPythonExecutable();
                if (pythonExe == null)
                {
                    Log("Cannot start Python script because Python interpreter was not found.");
                    return;
                }

                // UseShellExecute with CreateNoWindow false opens the script in its own console
                // window, and its output is not captured.
                _pythonProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = pythonExe,
                        Arguments = "\"" + _pythonScriptPath + "\"",
                        WorkingDirectory = Path.GetDirectoryName(_pythonScriptPath),
                        CreateNoWindow = false,
                        UseShellExecute = true
                    }
                };

                try
                {
                    _pythonProcess.Start();
                    Log($"Python process started: PID {_pythonProcess.Id}");
                }
                catch (Exception ex)
                {
                    // A failed launch is only logged; the caller still replies that the server
                    // started.
                    Log($"Failed to start Python process: {ex}");
                }
            }
            else
            {
                Log("Python process already running, skipping start");
            }
        }
    }

    private void StopPythonServer()
    {
        lock (_lock)
        {
            Log("StopPythonServer() called");
            // Processes are found by command line, not through _pythonProcess, so launchers and
            // game servers started elsewhere are stopped too.
            KillMatchingProcesses();
            // Clearing the handle lets the next start request launch a fresh process.
            _pythonProcess = null;
        }
    }

    /// <summary>
    /// Not locked or tracked: each call starts another update process, and every failure is only
    /// logged.
    /// </summary>
    private void StartUpdateScript()
    {
        try
        {
            Log("StartUpdateScript() called");
            string scriptPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", UpdateScriptFileName));
            if (!File.Exists(scriptPath))
            {
                Log($"Update script not found: {scriptPath}");
                return;
            }

            string? pythonExe = GetPythonExecutable();
            if (pythonExe == null)
            {
                Log("Cannot start update script because Python interpreter was not found.");
                return;
            }

            var updateProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = "\"" + scriptPath + "\"",
                    WorkingDirectory = Path.GetDirectoryName(scriptPath),
                    CreateNoWindow = false,
                    UseShellExecute = true
                }
            };
            updateProcess.Start();
            Log($"Update script started: PID {updateProcess.Id}");
        }
        catch (Exception ex)
        {
            Log($"Failed to start update script: {ex}");
        }
    }

    private void KillMatchingProcesses()
    {
        try
        {
            // Only processes named exactly python are scanned.
            foreach (var proc in Process.GetProcessesByName("python"))
            {
                try
                {
                    string? cmdLine = GetCommandLine(proc.Id);
                    // A process whose command line cannot be read is skipped and left running.
                    if (string.IsNullOrWhiteSpace(cmdLine))
                    {
                        continue;
                    }

                    if (_protectedPid.HasValue && proc.Id == _protectedPid.Value)
                    {
                        continue;
                    }

                    // The update check runs before the name match, so an update process is spared
                    // even if its command line also names a managed script.
                    if (cmdLine.Contains(UpdateScriptFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Killed when the command line contains any of the three managed script names;
                    // for example, python "...\StartRustServerOne.py" matches.
                    if (cmdLine.Contains(StartScriptFileName, StringComparison.OrdinalIgnoreCase) ||
                        cmdLine.Contains(RconScriptFileName, StringComparison.OrdinalIgnoreCase) ||
                        cmdLine.Contains(LogsScriptFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"Killing Python launcher PID {proc.Id}");
                        // Kill with no arguments ends only this process, not its children, which
                        // is why the second pass below targets the game server directly.
                        proc.Kill();
                    }
                }
                catch
                {
                    // ignore kill failures for other python instances
                }
            }

            foreach (var proc in Process.GetProcessesByName("RustDedicated"))
            {
                try
                {
                    string? cmdLine = GetCommandLine(proc.Id);
                    if (string.IsNullOrWhiteSpace(cmdLine))
                    {
                        continue;
                    }

                    // Both substrings must appear somewhere in the command line; their relative
                    // position is not checked.
                    if (cmdLine.Contains("+server.identity", StringComparison.OrdinalIgnoreCase) &&
                        cmdLine.Contains(RustDedicatedIdentifier, StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"Killing RustDedicated PID {proc.Id}");
                        proc.Kill();
                    }
                }
                catch
                {
                    // ignore kill failures for other RustDedicated instances
                }
            }
        }
        catch (Exception ex)
        {
            Log($"KillMatchingProcesses error: {ex}");
        }
    }

    private string? GetPythonExecutable()
    {
        try
        {
            // The PATH probe runs python --version hidden, with both output streams redirected.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "python",
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            // If the probe is still running after two seconds, reading ExitCode throws, and the
            // catch falls back to the registry search.
            proc.WaitForExit(2000);
            if (proc.ExitCode == 0)
            {
                // The first line of standard output is used, or of standard error if standard
                // output is empty, and it is only logged.
                string version = proc.StandardOutput.ReadLine() ?? proc.StandardError.ReadLine() ?? "unknown";
                Log("Python found in PATH: " + version);
                // The bare name is returned, so later launches resolve the interpreter through
                // PATH.
                return "python";
            }
        }
        catch
        {
            // fall through to registry detection
        }

        // Both the native and the 32-bit registry views of the install keys are searched.
        string[] roots = new[] { @"SOFTWARE\Python\PythonCore", @"SOFTWARE\WOW6432Node\Python\PythonCore" };
        foreach (var root in roots)
        {
            using var key = Registry.LocalMachine.OpenSubKey(root);
            if (key == null)
            {
                continue;
            }

            // Version subkeys are tried in the order the registry returns them, and the first with
            // an existing python.exe wins, not necessarily the newest.
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using var installKey = key.OpenSubKey($"{subKeyName}\\InstallPath");
                // GetValue("") reads the key's default value, which holds the install folder.
                string? installPath = installKey?.GetValue("") as string;
                if (!string.IsNullOrEmpty(installPath))
                {
                    string pythonExe = Path.Combine(installPath, "python.exe");
                    if (File.Exists(pythonExe))
                    {
                        Log($"Python found in registry: {pythonExe}");
                        return pythonExe;
                    }
                }
            }
        }

        Log("Python not found on system.");
        return null;
    }


    /// <summary>
    /// Each call opens, appends and closes the file, so concurrent handlers can collide on it, and
    /// such failures are silently dropped.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            // Timestamps use local time.
            File.AppendAllText(_logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // ignore logging failures
        }
    }
}
