/*
 * Gathers version and login diagnostics: the product version stored in the database, the SDK
 * version from a DLL file on disk or from the loaded copy, and whether an operator can open a
 * session handle. Each method catches its exceptions and returns text instead: a result, a marker
 * in parentheses, or "BŁĄD:" plus the message. Callers can display the output directly without
 * their own error handling. The loaded-version read depends on the SDK having been loaded
 * beforehand.
 */
using System;
using InsERT.Moria.Sfera;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Reflection;
using Uchwyt = InsERT.Moria.Sfera.Uchwyt;

namespace NexoPlugin;

public static class NexoWersjaChecker
{
    /// <summary>
    /// Odczytuje wersję Nexo (Major.Minor.Build.Revision) z InsLauncher.InstalledProducts.
    /// </summary>
    public static string OdczytajWersjeBazy(
        string serwer, string login, string pass, string bazaSql)
    {
        try
        {
            // Null arguments become empty strings. The 5-second timeout bounds how long an
            // unreachable server blocks the call.
            var cs = new SqlConnectionStringBuilder
            {
                DataSource = serwer ?? "", UserID = login ?? "", Password = pass ?? "",
                InitialCatalog = bazaSql ?? "", ConnectTimeout = 5
            }.ConnectionString;

            using var conn = new SqlConnection(cs);
            conn.Open();
            using var cmd = new SqlCommand(
                "SELECT TOP 1 VersionMajor, VersionMinor, VersionBuild, VersionRevision " +
                "FROM InsLauncher.InstalledProducts", conn);
            using var rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                return $"{rdr["VersionMajor"]}.{rdr["VersionMinor"]}.{rdr["VersionBuild"]}.{rdr["VersionRevision"]}";
            }
            // An empty table yields this marker rather than null or an exception.
            return "(brak wierszy w InstalledProducts)";
        }
        catch (Microsoft.Data.SqlClient.SqlException sqlEx)
        {
            // The connection string is rebuilt without the timeout for the diagnostic helper. Its
            // second return value is discarded, and only the message is shown, wrapped in
            // parentheses.
            var conStr = new SqlConnectionStringBuilder { DataSource = serwer ?? "", UserID = login ?? "", Password = pass ?? "", InitialCatalog = bazaSql ?? "" }.ConnectionString;
            var (msg, _) = WelneVanShared.Helper.SqlHelper.ZdiagnozujSqlBlad(sqlEx, conStr);
            return $"({msg})";
        }
        catch (Exception ex)
        {
            return $"(błąd odczytu bazy: {ex.Message})";
        }
    }

    public static string OdczytajWersjeSdkZPliku(string sdkFolder)
    {
        try
        {
            // Checked before Path.Combine so a blank folder gets its own marker instead of a
            // missing-file message.
            if (string.IsNullOrWhiteSpace(sdkFolder))
                return "(pusta ścieżka)";
            string asmPath = Path.Combine(sdkFolder, "InsERT.Moria.Sfera.dll");
            if (!File.Exists(asmPath))
                return "(brak pliku: " + asmPath + ")";
            // ProductVersion is preferred, with FileVersion as the fallback. If both are null the
            // result is an empty string.
            var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asmPath);
            // Zwracamy samą wersję bez sufiksu +metadata
            var s = fvi.ProductVersion ?? fvi.FileVersion ?? "";
            return s.Split('+')[0];
        }
        catch (Exception ex)
        {
            return "(błąd odczytu SDK: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// Czyta FileVersionInfo zestawu InsERT.Moria.Sfera załadowanego w tym procesie.
    /// Użyj PO <see cref="NexoSdkLoader.Load"/>.
    /// </summary>
    public static string OdczytajWersjeSdkZaladowanego()
    {
        try
        {
            // Loads by simple name, so the version comes from whichever copy the runtime resolves.
            // A failure to resolve ends in the catch.
            var asmSfera = Assembly.Load("InsERT.Moria.Sfera");
            var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asmSfera.Location);
            // pomijamy sufiks +metadata — zwracamy samą wersję
            var s = fvi.ProductVersion ?? fvi.FileVersion ?? "";
            return s.Split('+')[0];
        }
        catch (Exception ex)
        {
            return "(błąd: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// Próbuje otworzyć Uchwyt z danymi do logowania.
    /// Zwraca "OK" gdy się uda, w przeciwnym razie komunikat błędu.
    /// </summary>
    public static string TestLogowaniaOperatora(
        string serwer, string bazaSql, string sqlLogin, string sqlPass,
        string operatorLogin, string operatorPass)
    {
        try
        {
            // Carries both the SQL credentials and the operator's own login for the handle.
            var daneDoLogowania = new SDKModel.DaneDoUruchomieniaSfery
            {
                Serwer    = serwer,
                Baza      = bazaSql,
                LoginSql  = sqlLogin,
                HasloSql  = sqlPass,
                LoginNexo = operatorLogin,
                HasloNexo = operatorPass,
                Produkt   = InsERT.Mox.Product.ProductId.Nexo,
            };

            using Uchwyt uchwyt = NexoPlugin.Helper.Uchwyty.UtworzNowy(daneDoLogowania);

            // Reached only when UtworzNowy returns without throwing. The using declaration
            // disposes the handle at once, so this only tests that it can be opened.
            return "OK";
        }
        catch (Exception ex)
        {
            return "BŁĄD: " + ex.Message;
        }
    }


}
