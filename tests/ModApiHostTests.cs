/*
 * Runs stubs/UnityHost/run.sh under bash with a fresh temp game folder and checks the host's
 * stdout log and the dump file the mod writes. The default run checks that a complete sweep
 * appears in each of three stretches of the log: at boot, at GameStartDone and after F6. It also
 * checks that the written dump holds only the classes that were found. A run with an empty
 * class-list argument must report the list missing and write nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// 003's offsets-dump mod run by stubs/UnityHost/run.sh: the game stand-in embeds Mono, loads the mod, calls InitMod,
// Start, fires GameStartDone and runs three Update frames with F6 down in the second.
public class ModApiHostTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
    /// removes with its contents.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "modapi-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { Directory.Delete(dir, true); }

    string Run(string listArg = "")
    {
        // The loop below climbs from the test output folder to the one holding GameVault.slnx,
        // where the stubs folder lives.
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "GameVault.slnx"))) root = Path.GetDirectoryName(root);
        var psi = new ProcessStartInfo("bash", $"\"{root}/stubs/UnityHost/run.sh\" \"{dir}\" {listArg}") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            // Reading all of stdout before WaitForExit keeps a full pipe from blocking the child
            // process.
            var log = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return log;
        }
    }

    static string Between(string log, string from, string to)
    {
        // The text runs from the first `from` up to the first `to` after it; the assert names both
        // markers if either one is missing.
        int a = log.IndexOf(from, StringComparison.Ordinal), b = log.IndexOf(to, a + 1, StringComparison.Ordinal);
        Assert.True(a >= 0 && b > a, from + " .. " + to);
        return log.Substring(a, b - a);
    }

    [Fact]
    public void BootGameStartAndF6_DumpListedClassesThroughTheRunningMono()
    {
        var log = Run(); // the shipped list: a bare name, a namespace<TAB>name, a nested '+' name, a missing name
        Assert.Contains("EmbedRuntime/libmonobdwgc-2.0.dylib' -> loaded", log);
        Assert.Contains("resolve mono_class_get_fields: ok", log);
        // Each stretch, after InitMod, after GameStartDone and after F6, must hold a complete
        // sweep: 2 classes dumped and 1 not found.
        foreach (var part in new[] { Between(log, "ModApi.InitMod", "[host] Start"), Between(log, "GameStartDone", "[host] frame 1"), Between(log, "(F6 down)", "[host] frame 3") })
        {
            Assert.Contains("---- dumping offsets ----", part);
            Assert.Contains("ModEvent`1:: handlers offset=0x10", part);
            Assert.Matches(@"System\.Collections\.Generic\.List`1:: _size offset=0x[1-9A-F]", part);
            Assert.Contains("sweep done: 2 dumped, 1 not-found", part);
        }
        // F6 is not down in frame 1, so that frame produces no dump output.
        Assert.DoesNotContain("TorleVia", Between(log, "[host] frame 1", "[host] frame 2"));
        var dump = File.ReadAllText(Path.Combine(dir, "persistent", "offsets_dump.txt"));
        Assert.Contains("List`1:: _items offset=0x", dump);
        Assert.DoesNotContain("Entry", dump);
    }

    [Fact]
    public void MissingClassList_IsReportedAndNothingIsWritten()
    {
        // An empty quoted argument is passed to run.sh, and the mod then reports the class-list
        // path it looked for.
        var log = Run("\"\"");
        Assert.Contains("! class list missing: " + Path.Combine(dir, "Mods", "TorleVia", "evlatia_classnames.txt"), log);
        Assert.False(File.Exists(Path.Combine(dir, "persistent", "offsets_dump.txt")));
    }
}
