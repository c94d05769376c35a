/*
 * Loads dependencies that are packed as manifest resources of the running assembly when normal
 * probing fails. Install hooks AppDomain.AssemblyResolve, and Resolve maps the requested name to a
 * "<name>.dll" resource, loads its bytes and caches the result by simple name. A dependency
 * requested before Install is called is not served from the resources.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ZentaNo.Helpers
{
    public static class EmbeddedAssemblies
    {
        // Зависимости вкомпилированы в exe как ресурсы с именем "<сборка>.dll"
        // и загружаются из них, когда среда не находит сборку сама.
        private static int _installed;

        public static void Install()
        {
            // Interlocked.Exchange lets only the first call subscribe, so repeated calls never
            // attach the handler twice.
            if (Interlocked.Exchange(ref _installed, 1) != 0) return;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name;
            // A name that can't be parsed returns null, which tells the runtime this handler can't
            // supply the assembly.
            try { name = new AssemblyName(args.Name).Name; }
            catch { return null; }

            if (string.IsNullOrEmpty(name)) return null;

            Assembly cached;
            if (Loaded.TryGetValue(name, out cached)) return cached;

            string resource = name + ".dll";
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;

                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than requested, so the loop continues
                    // until the buffer is full or the stream ends.
                    while (read < bytes.Length)
                    {
                        int chunk = stream.Read(bytes, read, bytes.Length - read);
                        if (chunk == 0) break;
                        read += chunk;
                    }

                    // Two threads may both load it; the first one cached is the one every caller gets.
                    return Loaded.GetOrAdd(name, Assembly.Load(bytes));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keys ignore case, so "Newtonsoft.Json" and "newtonsoft.json" share one cached assembly.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Assembly> Loaded =
            new ConcurrentDictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
    }
}
