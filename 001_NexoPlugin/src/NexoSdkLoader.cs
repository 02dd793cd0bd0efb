using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace NexoPlugin
{
    /// <summary>
    /// Static, so there is one loader per process; the flag and lock below make repeated calls do
    /// nothing after the first success.
    /// </summary>
    public static class NexoSdkLoader
    {
        private static readonly object _lock = new object();
        private static bool _loaded;

        /// <summary>
        /// Raz na proces: ładuje wszystkie biblioteki .dll z katalogu SDK do <see cref="AssemblyLoadContext.Default"/>,
        /// żeby host plugin-system i host Sfera widziały ten sam Moria / SDK.
        /// </summary>
        public static void Load(string sdkPath)
        {
            if (_loaded)
                return;

            lock (_lock)
            {
                // Checked again inside the lock because another thread may have finished loading
                // between the first check and taking the lock.
                if (_loaded)
                    return;

                if (!Directory.Exists(sdkPath))
                    throw new DirectoryNotFoundException("Nie znaleziono katalogu SDK: " + sdkPath);

                foreach (var dll in Directory.GetFiles(sdkPath, "*.dll"))
                {
                    try
                    {
                        // Reading the assembly name first makes non-.NET files throw
                        // BadImageFormatException before any load is attempted.
                        AssemblyName.GetAssemblyName(dll);
                        AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(dll));
                    }
                    catch (BadImageFormatException)
                    {
                        // plik nie jest zestawem .NET
                    }
                    catch (FileLoadException)
                    {
                        // już załadowane jako inna wersja / inny kontekst
                    }
                }

                // Set only after the loop completes, so if the directory is missing a later call
                // tries again.
                _loaded = true;
            }
        }
    }
}
