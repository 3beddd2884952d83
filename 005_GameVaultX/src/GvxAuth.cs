/*
 * Checks a license key against an HTTP license API and caches the result on disk. LicenseAsync
 * sends the key with a hardware id from Hwid, keeps the returned session id and menu list, and
 * writes them through Save. MenuCheckAsync then reuses that session id to ask the server about one
 * menu at a time. Load restores a saved instance at startup, and Clear wipes both the fields and
 * the stored file when a license attempt is refused. Every network call goes through GetAsync and
 * one shared HttpClient.
 */
using System.Net.Http;
using System.Text.Json;

namespace GameVaultX;

/// <summary>Client for the GameVault X license API
/// (license = name+key+hwid -&gt; sessionid; menucheck = sessionid+menu).</summary>
internal sealed class GvxAuth
{
    /// <summary>License API address: the GVX_API_URL environment variable, else the product's server.</summary>
    public static string ApiUrl = Environment.GetEnvironmentVariable("GVX_API_URL") ?? "http://203.0.113.10:24444/api/1.2/";
    private const string AppName = "GameVault X";

    /// <summary>
    /// One client shared by all instances. The 10-second timeout turns a stalled server into an
    /// exception, which the callers report as an "unreachable" message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public string Key = "";
    public string SessionId = "";
    public readonly List<string> Menus = new();
    /// <summary>
    /// Being signed in only means a session id is held. The server still decides about each menu.
    /// </summary>
    public bool Authed => SessionId.Length > 0;

    /// <summary>
    /// Stored under the current user's roaming application data, so each Windows user keeps a
    /// separate cached license.
    /// </summary>
    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GameVaultX", "auth.json");

    /// <summary>MachineGuid-based HWID.</summary>
    public static string Hwid()
    {
        // Uses the registry MachineGuid with its dashes removed, cut to 32 characters and
        // uppercased. A registry failure or a shorter value falls through to the hash below.
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var g = (k?.GetValue("MachineGuid") as string ?? "").Replace("-", "");
            if (g.Length >= 32) return g.Substring(0, 32).ToUpperInvariant();
        }
        catch { }
        // The fallback is an MD5 of the machine name written as 32 uppercase hex digits, so both
        // paths give a 32-character id.
        return BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(
            System.Text.Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", "");
    }

    private static async Task<JsonElement> GetAsync(string query)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(ApiUrl + "?" + query));
        // Clone detaches the root from the document that the using statement disposes, so callers
        // can still read it after return.
        return doc.RootElement.Clone();
    }

    /// <summary>Validate the key. On success store the sessionid and the granted menus.</summary>
    public async Task<string> LicenseAsync(string key)
    {
        Key = (key ?? "").Trim();
        // A blank key also wipes any stored session and leaves the instance signed out.
        if (Key.Length == 0) { Clear(); return "empty key"; }
        try
        {
            var r = await GetAsync("type=license&name=" + Uri.EscapeDataString(AppName)
                + "&key=" + Uri.EscapeDataString(Key) + "&hwid=" + Hwid());
            // GetProperty throws when a field is missing. That lands in the catch below, which
            // reports "unreachable" and leaves the earlier state as it was.
            if (!r.GetProperty("success").GetBoolean())
            {
                var msg = r.GetProperty("message").GetString() ?? "license failed";
                Clear();
                return msg;
            }
            SessionId = r.GetProperty("sessionid").GetString() ?? "";
            Menus.Clear();
            if (r.TryGetProperty("menus", out var mm) && mm.ValueKind == JsonValueKind.Array)
                foreach (var n in mm.EnumerateArray())
                {
                    var s = n.GetString();
                    if (!string.IsNullOrEmpty(s)) Menus.Add(s);
                }
            // A missing or empty menu list is stored as the single entry "*".
            if (Menus.Count == 0) Menus.Add("*");
            Save();
            return "";
        }
        catch (Exception ex) { return "license server unreachable: " + ex.Message; }
    }

    /// <summary>Ask the server whether this session may use 'menu'.
    /// (ok, message) — ok means allowed; on a transport error it denies.</summary>
    public async Task<(bool ok, string msg)> MenuCheckAsync(string menu)
    {
        // An empty menu name is allowed at once, without contacting the server.
        if (string.IsNullOrEmpty(menu)) return (true, "");
        if (!Authed) return (false, "not signed in");
        try
        {
            var r = await GetAsync("type=menucheck&sessionid=" + SessionId + "&menu=" + Uri.EscapeDataString(menu));
            // Access is allowed only when the field is the JSON string "true". A JSON boolean
            // makes GetString throw, and the catch then reports "unreachable".
            bool allowed = r.TryGetProperty("allowed", out var a) && a.GetString() == "true";
            var msg = r.GetProperty("message").GetString() ?? "";
            return (allowed, allowed ? "" : msg);
        }
        catch (Exception ex) { return (false, "license server unreachable: " + ex.Message); }
    }

    public void Clear()
    {
        Key = "";
        SessionId = "";
        Menus.Clear();
        // Errors while deleting the file are swallowed, so Clear does not throw.
        try { if (File.Exists(StorePath)) File.Delete(StorePath); } catch { }
    }
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // The anonymous object's property names become the JSON keys Key, SessionId and Menus,
            // which Load reads back.
            File.WriteAllText(StorePath, JsonSerializer.Serialize(new { Key, SessionId, Menus }));
        }
        catch { }
    }

    /// <summary>
    /// A missing file or malformed JSON gives a fresh signed-out instance, and each missing key
    /// defaults to an empty value. Menus are read back as stored, so no "*" is added here.
    /// </summary>
    public static GvxAuth Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(StorePath));
                var r = doc.RootElement;
                var a = new GvxAuth
                {
                    Key = r.TryGetProperty("Key", out var k) ? k.GetString() ?? "" : "",
                    SessionId = r.TryGetProperty("SessionId", out var s) ? s.GetString() ?? "" : "",
                };
                if (r.TryGetProperty("Menus", out var mm) && mm.ValueKind == JsonValueKind.Array)
                    foreach (var n in mm.EnumerateArray())
                    {
                        var nm = n.GetString();
                        if (!string.IsNullOrEmpty(nm)) a.Menus.Add(nm);
                    }
                return a;
            }
        }
        catch { }
        return new GvxAuth();
    }
}
