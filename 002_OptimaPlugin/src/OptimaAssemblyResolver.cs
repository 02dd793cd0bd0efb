/*
 * Resolves assemblies that the default load context cannot find by looking for a DLL with the
 * requested simple name in one configured folder. Initialize must run first: it stores the folder
 * and hooks Resolve into the Resolving event.
 */
using System.IO;
using System.Runtime.Loader;
using System.Reflection;

namespace OptimaPlugin
{
    /// <summary>
    /// Statyczny resolver ustawiony na AssemblyLoadContext.Default.Resolving.
    /// Nie robi żadnych probe-loadów przy każdej próbie załadowania — 
    /// odpowiada na konkretne zapytania CLR.
    /// </summary>
    public static class OptimaAssemblyResolver
    {
        private static bool _initialized;
        private static string _apiPath;

        public static void Initialize(string apiPath)
        {
            // Repeat calls do nothing, so the handler is attached once and the first folder passed
            // is the one kept.
            if (_initialized) return;
            _apiPath = apiPath;
            AssemblyLoadContext.Default.Resolving += Resolve;
            _initialized = true;
        }

        private static Assembly Resolve(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            if (string.IsNullOrWhiteSpace(_apiPath))
                return null;

            // Only the simple name is used, so a request for Foo with any version or culture looks
            // for Foo.dll in the folder.
            var dllPath = Path.Combine(_apiPath, assemblyName.Name + ".dll");
            if (!File.Exists(dllPath))
                return null;

            try
            {
                return context.LoadFromAssemblyPath(Path.GetFullPath(dllPath));
            }
            catch
            {
                return null;
            }
        }
    }
}
