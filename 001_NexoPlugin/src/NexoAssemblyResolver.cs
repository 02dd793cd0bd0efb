using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace NexoPlugin
{
    /// <summary>
    /// Rejestruje handler AssemblyLoadContext.Default.Resolving, który ładuje
    /// brakujące assemblies z katalogu SDK, gdy .NET nie znajdzie ich sam.
    ///
    /// Musisz wywołać Initialize() PRZED jakimkolwiek odwołaniem do InsERT types.
    /// </summary>
    public static class NexoAssemblyResolver
    {
        private static bool   _initialized;
        private static string _sdkPath = null;  // katalog z którego ładujemy (.../Binaries)

        /// <summary>
        /// Rejestruje handler Resolving w DEFAULT AssemblyLoadContext (jednorazowo).
        /// </summary>
        public static void Initialize(string sdkPath)
        {
            // Later calls are ignored, including the sdkPath they pass, so the first path stays in
            // use; the check is not thread-safe.
            if (_initialized) return;

            _sdkPath     = sdkPath;

            AssemblyLoadContext.Default.Resolving += Resolve;

            _initialized = true;
        }

        /// <summary>
        /// Runs only after .NET's own probing fails. The file is looked up by simple name, so any
        /// version found in the folder is loaded.
        /// </summary>
        private static Assembly Resolve(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            if (string.IsNullOrWhiteSpace(_sdkPath)) return null;

            // Szukamy pliku .dll o nazwie assembly w katalogu SDK i ładujemy go
            // do kontekstu, który zgłosił brak.
            string candidate = Path.Combine(_sdkPath, assemblyName.Name + ".dll");
            if (!File.Exists(candidate)) return null;

            // Loads into the context that reported the miss; returning null on failure lets other
            // handlers or the normal failure take over.
            try { return context.LoadFromAssemblyPath(Path.GetFullPath(candidate)); }
            catch { return null; }
        }
    }
}
