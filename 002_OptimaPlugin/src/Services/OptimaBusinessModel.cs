/*
 * Wraps one Optima session. The constructor logs in with the supplied credentials and records the
 * outcome in IsLogin and LoginErrorMessage rather than throwing. Each document operation builds a
 * fresh DocumentAction from the session's login. Its bool-keyed result is folded into
 * IsDocumentAdded and DocumentAddedMessage, so those reflect only the latest call. Dispose logs
 * out.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using WelneVanShared.Models;
using OptimaPlugin.SDK;
using OptimaPlugin.SDKModel;

namespace OptimaPlugin.Services
{
    public class OptimaBusinessModel : System.IDisposable
    {
        public bool IsLogin { get; private set; }
        public string LoginErrorMessage { get; private set; } = "";
        public bool IsDocumentAdded { get; private set; }
        public string DocumentAddedMessage { get; set; } = "";

        private readonly ILogger _log;
        private readonly Logowanie _logowanie;

        public OptimaBusinessModel(DaneDoUruchomieniaOptimy dane, ILogger log)
        {
            _log = log;
            _logowanie = new Logowanie(log);
            var logRes = _logowanie.Zaloguj(dane.UserLogin, dane.UserPassword, dane.Company,
                                             dane.ComPath, dane.SqlServer, dane.SqlLogin, dane.SqlPassword);
            // A false key marks a failed login, and its value holds the error text.
            if (logRes.ContainsKey(false))
            {
                IsLogin = false;
                LoginErrorMessage = logRes[false];
                return;
            }
            IsLogin = true;
        }

        public string DodajNowyTowar(Product pr)
            => new DocumentAction(_logowanie.Login, _log).DodajNowyTowar(pr);

        public void DodajDokument(PrivovioDocument d, bool isAIP, int trNId, int inwMethod)
        {
            // Only DodajAIP receives trNId and inwMethod. When isAIP is false, they are ignored.
            Dictionary<bool, string> res = isAIP
                ? new DocumentAction(_logowanie.Login, _log).DodajAIP(d, trNId, inwMethod)
                : new DocumentAction(_logowanie.Login, _log).DodajDokument(d);
            Zastosuj(res);
        }

        public void Kompletuj(PrivovioDocument d)
            => Zastosuj(new DocumentAction(_logowanie.Login, _log).Kompletuj(d));

        private void Zastosuj(Dictionary<bool, string> res)
        {
            // A true key wins even if false is also present. Otherwise the false entry must exist
            // for the message lookup.
            if (res.ContainsKey(true))
            {
                IsDocumentAdded = true;
                DocumentAddedMessage = res[true];
                _log.LogInformation("Optima: SUKCES - {Msg}", DocumentAddedMessage);
            }
            else
            {
                IsDocumentAdded = false;
                DocumentAddedMessage = res[false];
                _log.LogError("Optima: BŁĄD zapisu - {Msg}", DocumentAddedMessage);
            }
        }

        public void Wyloguj() => _logowanie.Wyloguj();

        /// <summary>
        /// Logs out without checking IsLogin, so disposal calls Wyloguj even after a failed login.
        /// </summary>
        public void Dispose()
        {
            Wyloguj();
            System.GC.SuppressFinalize(this);
        }
    }
}
