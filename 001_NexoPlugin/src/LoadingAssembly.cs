/*
 * Resolves an assembly by its full name, first among those already loaded in the current AppDomain
 * and then by scanning files in an SDK folder or its "x86" subfolder. On the first call to Load,
 * getAssemblies snapshots the loaded assemblies and both file lists, and every later call reuses
 * that state. A file is loaded only when its assembly name matches exactly; otherwise Load returns
 * null.
 */
using System;
using System.IO;
using System.Reflection;


namespace NexoPlugin
{
    public class LoadingAssembly
    {
        private Assembly[] currentAssemblies;
        private string[] filesAss;
        private string[] filesAssX86;
        /// <summary>
        /// Set on the first Load and never reset, so only the first call's path is scanned and
        /// later path arguments are ignored.
        /// </summary>
        private bool isGetAssemblies = false;
        private Assembly[] getAssemblies(string path)
        {
            isGetAssemblies = true;
            // This is a snapshot: assemblies loaded afterwards are not in it, so a later request
            // for them goes back to the directory search.
            currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            filesAss = GetFilesFromDirectory(path);
            // Both "C:/sdk/" and "C:/sdk" give "C:/sdk/x86".
            var pD = path[path.Length- 1] == '/' ? path + "x86" : path+"/x86";//слеш в конце пути  то такой пут не нужноо добавлять
            filesAssX86 = GetFilesFromDirectory(pD);
            return currentAssemblies;
        }

        public Assembly Load(string assemblyName, string path)
        {
            var currentAssemblies = isGetAssemblies ? this.currentAssemblies : getAssemblies(path);
            for (var i = 0; i < currentAssemblies.Length; i++)
            {
                // This is an exact comparison of the full display name, so version, culture and
                // public key token must all match.
                if (currentAssemblies[i].FullName == assemblyName)
                    return currentAssemblies[i];
            }
            return FindAssembliesInDirectory(assemblyName);
        }

        
        private Assembly FindAssembliesInDirectory(string assemblyName)
        {
            var files = filesAss;
            // Only names containing this text are searched in the x86 list, and only there. All
            // other names use the main folder list.
            if (assemblyName.Contains("InsERT.Moria.Security.Core"))
            {
                files = filesAssX86;
            }
            foreach (var file in files)
            {
                if (TryLoadAssemblyFromFile(file, assemblyName, out Assembly assm))
                    return assm;
            }
            return null;
        }

        private bool TryLoadAssemblyFromFile(string file, string assemblyName, out Assembly assm)
        {
            try
            {
                // Assembly.LoadFile requires an absolute path.
                file = new FileInfo(file).FullName;
                // Reads the name from metadata without loading the file. Non-assembly files throw
                // here and are skipped by the empty catch.
                if (AssemblyName.GetAssemblyName(file).FullName == assemblyName)
                {
                    assm = Assembly.LoadFile(file);
                    return true;
                }
            }
            catch (Exception) { }
            assm = null;
            return false;
        }

        private string[] GetFilesFromDirectory(string directory)
        {
            var files = new string[0];
            try
            {
                // A missing or unreadable directory yields an empty list, so the search simply
                // finds nothing.
                files = Directory.GetFiles(directory);
            }
            catch
            {
                files = new string[0];
            }
            return files;
        }
    }
}
