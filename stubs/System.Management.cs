// Stand-in for the members of System.Management (WMI) that Worker.cs calls, built off Windows only:
// answers "SELECT CommandLine FROM Win32_Process WHERE ProcessId = N" from /proc/N/cmdline.
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public IEnumerable<ManagementObject> Get()
    {
        Match match = Regex.Match(_query, @"WHERE\s+ProcessId\s*=\s*(\d+)", RegexOptions.IgnoreCase);
        string cmdlinePath = $"/proc/{match.Groups[1].Value}/cmdline";
        if (!match.Success || !File.Exists(cmdlinePath))
        {
            yield break;
        }

        string commandLine = File.ReadAllText(cmdlinePath).TrimEnd('\0').Replace('\0', ' ');
        yield return new ManagementObject(new Dictionary<string, object?> { ["CommandLine"] = commandLine });
    }

    public void Dispose()
    {
    }
}

public class ManagementObject
{
    private readonly Dictionary<string, object?> _properties;

    public ManagementObject(Dictionary<string, object?> properties) => _properties = properties;

    public object? this[string propertyName] => _properties[propertyName];
}
