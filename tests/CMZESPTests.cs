/*
 * Tests the CMZESP mod as ModLoader runs it and the EmbeddedResolver source it ships. The first
 * test copies the built CMZESP.dll into a fresh mods folder, then loads and stops it twice: once
 * with no config and once with a config file. After each run it reads the colours the mod reported
 * in the mod log. The second test compiles EmbeddedResolver.cs into an assembly that carries a
 * small dependency as a manifest resource, deletes that dependency from disk and calls into it.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;
using ModLoader;
using Xunit;

public class CMZESPTests
{
    /// <summary>
    /// The random parent folder makes each call's path new, so tests share no files; the leaf keeps
    /// a name a caller may need, such as "!Mods".
    /// </summary>
    static string TempDir(string name)
    {
        string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), name);
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void LoaderStartsModWhichLogsColoursFromConfig()
    {
        string mods = TempDir("!Mods");
        // The log goes inside this test's own folder, so the asserts read only this run's output.
        LogSystem.LogDirectory = Path.Combine(mods, "Logs");
        string log = Path.Combine(LogSystem.LogDirectory, LogSystem.ModLogFile);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CMZESP.dll"), Path.Combine(mods, "CMZESP.dll"));

        Loader.LoadAll(mods); // no config yet: defaults
        Loader.StopAll();
        Assert.Contains("[CMZESP] Humanoid = 255,64,64", File.ReadAllText(log));

        // 300 does not fit the 0–255 byte range, so Humanoid keeps 255,64,64 and the line is
        // logged; Quadruped's 1,2,3 is taken.
        File.WriteAllLines(Path.Combine(mods, "CMZESP.config"), new[] { "Humanoid=300,0,0", "Quadruped=1,2,3" });
        // Deleting the first run's log leaves only the second run's lines to check.
        File.Delete(log);
        Loader.LoadAll(mods);
        Loader.StopAll();
        string text = File.ReadAllText(log);
        Assert.Contains("Malformed config line kept default: Humanoid=300,0,0", text);
        Assert.Contains("[CMZESP] Humanoid = 255,64,64", text);
        Assert.Contains("[CMZESP] Quadruped = 1,2,3", text);
    }

    // CMZESP packs no dependency yet, so EmbeddedResolver's own source is compiled here into an
    // assembly that packs a tiny one as a manifest resource, which is absent from disk when used.
    [Fact]
    public void EmbeddedResolverLoadsPackedAssembly()
    {
        // dep sits in the random parent folder, not in "packed" beside Packed.dll, and is deleted
        // before the probe runs.
        string dir = TempDir("packed"), dep = Path.Combine(Path.GetDirectoryName(dir), "EspDep.dll");
        string src = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(src, "006_CMZESP"))) src = Path.GetDirectoryName(src);
        var cs = new CSharpCodeProvider();
        Assert.False(cs.CompileAssemblyFromSource(new CompilerParameters(new string[0], dep),
            "public static class EspDep { public static int Answer() { return 42; } }").Errors.HasErrors);
        // The dep reference lets Probe compile against EspDep, and adding dep to EmbeddedResources
        // packs the same file into Packed.dll.
        var p = new CompilerParameters(new[] { "System.dll", "System.Core.dll", typeof(Loader).Assembly.Location, dep }, Path.Combine(dir, "Packed.dll"));
        p.EmbeddedResources.Add(dep);
        // Use is marked NoInlining so that EspDep is needed only when Use is JIT-compiled, after
        // Run has called Init; if Use were inlined, compiling Run would already need EspDep.
        Assert.False(cs.CompileAssemblyFromSource(p, File.ReadAllText(Path.Combine(src, "006_CMZESP", "src", "EmbeddedResolver.cs")),
            "public static class Probe { public static int Run() { CMZESP.EmbeddedResolver.Init(); return Use(); }" +
            " [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]" +
            " static int Use() { return EspDep.Answer(); } }").Errors.HasErrors);
        // With the file gone, the embedded copy is the only source of EspDep, so the returned 42
        // shows the resolver loaded it.
        File.Delete(dep);
        Assert.Equal(42, Assembly.LoadFrom(p.OutputAssembly).GetType("Probe").GetMethod("Run").Invoke(null, null));
    }
}
