using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NexoPlugin
{
    /// <summary>
    /// Automatycznie znajduje folder Binaries dla wersji Nexo odpowiadającej bazie.
    ///
    /// Deployments są w:
    ///   C:\Users\{User}\AppData\Local\InsERT\Deployments\Nexo\{folder wdrożenia}\Binaries\
    ///
    /// Najpierw sprawdzany jest profil bieżącego użytkownika, potem wszystkie
    /// pozostałe foldery użytkowników w C:\Users\.
    /// </summary>
    public static class NexoDeploymentFinder
    {
        /// <summary>
        /// Zwraca ścieżkę do folderu Binaries dla wersji odpowiadającej podanej bazie.
        ///
        /// Nazwa <paramref name="nazwaBazy"/> jest normalizowana do postaci z jednym
        /// prefiksem "Nexo_" (na potrzeby komunikatu diagnostycznego), a prefiks
        /// porównań to pierwsze max 16 znaków podanej nazwy.
        /// </summary>
        public static string Znajdz(string nazwaBazy, out string diag)
        {
            var log = new StringBuilder();
            diag = "";
            try
            {
                // 1) Normalizacja — sprowadż do czystego sensor_wersja, potem ZAWSZE dodaj Nexo_
                string normalized = nazwaBazy ?? "";
                while (normalized.StartsWith("Nexo_", StringComparison.OrdinalIgnoreCase))
                    normalized = normalized.Substring("Nexo_".Length);
                normalized = "Nexo_" + normalized;

                // 2) Prefiks porównań: max 16 znaków
                string cleanName = nazwaBazy ?? "";
                // The prefix is taken from the raw name, not the normalized one. For example
                // "Nexo_FirmaTestowa2024" gives "Nexo_FirmaTestowa"; a null or empty name gives
                // "", which matches every folder.
                int prefLen = Math.Min(cleanName.Length, 16);
                string prefiks = cleanName.Substring(0, prefLen);

                // 3) Najpierw domyślna lokalizacja bieżącego użytkownika
                string myDeploy = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "InsERT", "Deployments", "Nexo");
                var myRoots = new List<string> { myDeploy };
                // When the current profile has a match, other users' profiles are never scanned.
                string found = DopasujWLokalizacjach(myRoots, prefiks, log);
                if (found != null) { diag = log.ToString(); return found; }

                // 4) Skanuj pozostałe foldery użytkowników w C:\Users\
                var allRoots = new List<string>();
                // Uses the root of the system drive, so a Windows install on D: scans D:\Users;
                // "C:\" is used only when no root is found.
                string usersRoot = Path.Combine(
                    Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\",
                    "Users");
                if (Directory.Exists(usersRoot))
                {
                    foreach (string userDir in Directory.GetDirectories(usersRoot))
                    {
                        string userDeploy = Path.Combine(userDir, "AppData", "Local",
                            "InsERT", "Deployments", "Nexo");
                        // The current user's folder is skipped because it has already been
                        // searched.
                        if (!string.Equals(userDeploy, myDeploy, StringComparison.OrdinalIgnoreCase))
                            allRoots.Add(userDeploy);
                    }
                }

                // Every profile is searched as one pool, so the newest match across all users
                // wins.
                found = DopasujWLokalizacjach(allRoots, prefiks, log);
                if (found == null)
                    log.AppendLine($"  Nie można automatycznie wyszukac Binaries dla {normalized}.");

                diag = log.ToString();
                return found;
            }
            catch (Exception ex)
            {
                // Errors such as access denied while listing C:\Users end the search and are
                // reported only through diag.
                log.AppendLine($"  WYJĄTEK: {ex.Message}");
                diag = log.ToString();
                return null;
            }
        }

        // ---- Zbiera podfoldery wszystkich podanych rootów i zwraca folder Binaries
        //      najnowszego (wg daty modyfikacji) podfolderu pasującego do prefiksu.

        private static string DopasujWLokalizacjach(List<string> rooty, string prefiks, StringBuilder log)
        {
            var wszystkie = new List<string>();
            foreach (string root in rooty.Distinct())
            {
                if (Directory.Exists(root))
                    wszystkie.AddRange(Directory.GetDirectories(root));
            }

            if (wszystkie.Count == 0)
                return null;

            string target = wszystkie
                .Where(d => Path.GetFileName(d).StartsWith(prefiks, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => Directory.GetLastWriteTime(d))
                .FirstOrDefault();

            if (target == null)
                return null;

            string binaries = Path.Combine(target, "Binaries");
            // When the newest match has no Binaries folder, older matches are not tried.
            if (!Directory.Exists(binaries))
            {
                log.AppendLine($"    brak podfolderu Binaries w: {target}");
                return null;
            }

            return binaries;
        }
    }
}
