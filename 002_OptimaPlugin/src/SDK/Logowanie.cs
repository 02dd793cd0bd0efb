/*
 * Drives a login session against the Optima COM application. Zaloguj checks the install directory,
 * creates the CDNBase.Application object, reads its configuration, calls LockApp, then logs the
 * operator in with either the subscription or the standard call, keeping the COM objects in
 * Application and Login. Every outcome comes back as a one-entry dictionary whose key is success
 * and whose value is the error text. Wyloguj releases the session through those two properties.
 * All COM calls are late-bound through dynamic, so a missing member or a COM failure only shows up
 * at run time as an exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace OptimaPlugin.SDK
{
    public class Logowanie
    {
        private readonly ILogger _log;

        /// <summary>
        /// Set by Zaloguj once the COM object is created, and cleared by Wyloguj after UnlockApp.
        /// </summary>
        public dynamic Application { get; set; }
        /// <summary>
        /// First holds the LockApp result, then the operator login result; Wyloguj reaches LoginOut
        /// through it.
        /// </summary>
        public dynamic Login { get; set; }

        public Logowanie(ILogger log)
        {
            _log = log;
        }

        /// <summary>
        /// The result always has exactly one entry: true with an empty string on success, or false
        /// with a message that is also logged.
        /// </summary>
        public Dictionary<bool, string> Zaloguj(
            string user, string haslo, string firma,
            string comPath, string sqlServer, string sqlLogin, string sqlPass)
        {
            // The outer catch handles anything the inner blocks do not, such as failures in
            // CreateInstance or LockApp, and returns the message with its HResult.
            try
            {
                // 1) Diagnostyka srodowiska: katalog Optimy i rejestracja obiektu COM
                if (string.IsNullOrWhiteSpace(comPath) || !System.IO.Directory.Exists(comPath))
                {
                    var msgDir = $"BŁĄD ComPath -> katalog Optimy nie istnieje: '{comPath}'. " +
                                 $"Sprawdź ComPath w appsettings.json (zwykle C:\\Program Files\\Comarch ERP Optima).";
                    _log.LogError(msgDir);
                    return new Dictionary<bool, string> { { false, msgDir } };
                }

                // This changes the current directory for the whole process and every thread in it,
                // and happens before the COM object is created.
                System.Environment.CurrentDirectory = comPath;

                var t = Type.GetTypeFromProgID("CDNBase.Application");
                // GetTypeFromProgID returns null rather than throwing when the ProgID is not
                // registered.
                if (t == null)
                {
                    var msgCom = "BŁĄD OptimaApiPath/COM -> obiekt COM 'CDNBase.Application' nie jest zarejestrowany. " +
                                 "Optima nie jest zainstalowana w tej lokalizacji albo niezgodna bitowość (usługa x64 vs Optima x86). " +
                                 $"ComPath='{comPath}'.";
                    _log.LogError(msgCom);
                    return new Dictionary<bool, string> { { false, msgCom } };
                }

                _log.LogInformation("Optima: tworzę Application...");
                // Once assigned, Application is not reset by any later failure path in this
                // method, so Wyloguj can still release it.
                Application = Activator.CreateInstance(t);

                // 2) Odczyt konfiguracji przez COM
                string confDb, confSer, ver;
                try
                {
                    confDb  = Application.Configuration.Database;
                    confSer = Application.Configuration.Server;
                    ver     = Application.Configuration.Version.ToString();
                }
                catch (System.Exception ex)
                {
                    var msgCfg = $"BŁĄD CDN_Konfiguracja -> nie można odczytać konfiguracji Optimy przez COM. " +
                                 $"Sprawdź, czy baza konfiguracyjna jest dostępna i czy Optima łączy się z właściwym serwerem SQL. " +
                                 $"({ex.Message})";
                    _log.LogError(ex, msgCfg);
                    return new Dictionary<bool, string> { { false, msgCfg } };
                }

                _log.LogInformation("Optima: konfiguracja OK. Serwer={Se}, BazaKonfig={Cb}, wersja={Vv}", confSer, confDb, ver);

                // 3) LockApp
                _log.LogInformation("Optima: wywołuję LockApp...");
                // If a later step fails, Login keeps this LockApp result.
                Login = Application.LockApp(256, 5000, null, null, null, null);
                _log.LogInformation("Optima: LockApp OK");

                // 4) Detekcja typu klucza: subskrypcyjny czy wieczysty
                bool isSubscriptionKey = false;
                try
                {
                    var subRaw = Application.IsSubscriptionKeyTypeForCompany(user, firma);
                    // Any value other than 1 means a standard key; if detection throws, the flag
                    // stays false and the standard Login call is used.
                    isSubscriptionKey = Convert.ToInt64(subRaw) == 1;
                    _log.LogInformation("Optima: typ klucza = {Typ}", isSubscriptionKey ? "SUBSKRYPCYJNY" : "wieczysty");
                }
                catch (System.Exception subEx)
                {
                    _log.LogWarning("Optima: nie udało się wykryć typu klucza ({E}) - próbuję logowania wieczystego", subEx.Message);
                }

                // 5) Login operatora do firmy
                _log.LogInformation("Optima: wywołuję Login(user={User}, firma={Firma})...", user, firma);
                try
                {
                    if (isSubscriptionKey)
                    {
                        Login = Application.LoginSubscription(user, haslo, firma);
                    }
                    else
                    {
                        Login = Application.Login(user, haslo, firma);
                    }
                }
                catch (System.Exception le)
                {
                    var msgLoginEx = $"BŁĄD logowania operatora. Operator='{user}', firma='{firma}'. " +
                                     $"(HResult=0x{le.HResult:X8}: {le.Message})";
                    _log.LogError(le, msgLoginEx);
                    return new Dictionary<bool, string> { { false, msgLoginEx } };
                }

                _log.LogInformation("Optima: Login OK");

                // 6) Odczyt stanu aplikacji
                object state = Login.Application.Configuration.State;
                _log.LogInformation("Optima: State={State}", state);

                return new Dictionary<bool, string> { { true, "" } };
            }
            catch (System.Exception ex)
            {
                _log.LogError(ex, "Optima Zaloguj: nieoczekiwany wyjątek {Type}. HResult=0x{HR:X8}. Inner: {Inner}",
                    ex.GetType().FullName, ex.HResult, ex.InnerException?.Message ?? "(brak)");
                return new Dictionary<bool, string> { { false, ex.Message + $" (HResult=0x{ex.HResult:X8})" } };
            }
        }

        public void Wyloguj()
        {
            try
            {
                if (Login != null)
                {
                    // Kolejnosc: LoginOut -> UnlockApp
                    Login.Application.LoginOut();
                }

                // Login is cleared even when it was already null, so the logout call is never made
                // twice.
                Login = null;

                if (Application != null)
                {
                    Application.UnlockApp();
                }

                Application = null;

                _log.LogInformation("Wylogowanie");
            }
            catch (System.Exception ex)
            {
                _log.LogError("error logout: {Msg}", ex.Message);
            }
        }
    }
}
