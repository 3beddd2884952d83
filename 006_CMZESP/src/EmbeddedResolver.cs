using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LogSys = ModLoader.LogSystem;

namespace CMZESP
{
    // Supplies dependencies packed as manifest resources inside this assembly whenever the
    // normal assembly resolution cannot find them on disk.
    internal static class EmbeddedResolver
    {
        private static bool _inited;
        private static string[] _embeddedNames;

        public static void Init()
        {
            // Guard so the resolve handler is subscribed only once, even if Init runs more than
            // once.
            if (_inited) return;
            _inited = true;
            _embeddedNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            AppDomain.CurrentDomain.AssemblyResolve += ResolveManagedFromResources;
        }

        // Only answers for dependencies packed into this assembly; returns null for everything else
        // so other assemblies continue through the normal resolution path.
        private static Assembly ResolveManagedFromResources(object sender, ResolveEventArgs args)
        {
            try
            {
                // Reusing an assembly already loaded under the same full name avoids loading a
                // second copy from bytes, which would have separate types.
                Assembly already = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
                if (already != null) return already;

                Assembly self = Assembly.GetExecutingAssembly();
                string simpleName = new AssemblyName(args.Name).Name + ".dll";
                string res = _embeddedNames?.FirstOrDefault(r => r.EndsWith(simpleName, StringComparison.OrdinalIgnoreCase));
                if (res == null) return null;
                using (Stream s = self.GetManifestResourceStream(res))
                {
                    if (s == null) return null;
                    using (MemoryStream mem = new MemoryStream())
                    {
                        s.CopyTo(mem);
                        return Assembly.Load(mem.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                // Resolve handlers must never throw — log and yield.
                try { LogSys.Log("[CMZESP] resolve failed " + args.Name + ": " + e.Message, null, null, LogSys.LogType.Mod); } catch { }
                return null;
            }
        }
    }
}
