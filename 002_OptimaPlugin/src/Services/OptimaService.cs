/*
 * Bridges callers and an ERP. Read requests query the ERP's SQL database directly and hand back
 * SQL Server FOR XML output as an XmlDocument. Document creation and completion go through an SDK
 * model on a dedicated STA thread and return a one-entry dictionary keyed OK or ERROR. Initialize
 * must run first: it stores the connection string and SDK login data per instance, and writes
 * price list names, the document class filter and feature flags into static properties that all
 * instances share. The Get methods and the inventory sheet lookup reuse one lazily opened
 * SqlConnection through isDBopen, which records the last failure so BladBazyXml can report it.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using OptimaPlugin.SDKModel;
using WelneVanShared.Models;
using WelneVanShared.Helper;
using Microsoft.Extensions.Logging;

namespace OptimaPlugin.Services
{
    /// <summary>
    /// Obsługa ERP Optima: odczyt danych bezpośrednio z bazy SQL,
    /// operacje na dokumentach przez SDK uruchamiane na dedykowanym wątku STA.
    /// </summary>
    public class OptimaService
    {
        /// <summary>
        /// Shared by every Get method, TestDb and ZnajdzArkuszAIP. isDBopen replaces it only when
        /// it is not open, so consecutive calls reuse one connection for the life of the instance.
        /// </summary>
        private SqlConnection sqlConn;
        /// <summary>
        /// How long RunSta waits for an SDK operation before it stops waiting and returns the
        /// "timeOut" error; 3,600,000 ms is one hour.
        /// </summary>
        private const int OperationTimeoutMs = 3_600_000; // 1h
        /// <summary>
        /// These settings are static, so all instances of the service share them and each
        /// Initialize call overwrites them for every instance; the SQL builders read them on every
        /// request.
        /// </summary>
        private static string purchasePriceDefinition { get; set; } = "";
        private static string salesPriceDefinition { get; set; } = "";
        private static string documentsFilter { get; set; } = "";
        private static string customizationCode { get; set; } = "";
        private static bool isManyBarcodeForCompletion { get; set; }
        private static bool isSalesPriceForCompletion { get; set; }
        private static bool isStockReservation { get; set; }
        /// <summary>
        /// Login data for each SDK session opened in CreateDocument and CompleteDocument.
        /// Initialize rebuilds it and takes the server, SQL login and SQL password from the parsed
        /// connection string.
        /// </summary>
        private OptimaPlugin.SDKModel.DaneDoUruchomieniaOptimy danePolaczenia = new DaneDoUruchomieniaOptimy();
        private string sqlConnString = "";
        // Ostatni błąd połączenia z bazą — używany przez BladBazyXml aby zwrócić konkretny powód zamiast ogólnego
        private string _lastDbError      = "";  // przyjazna wiadomość dla użytkownika
        private string _lastDbErrorFull  = "";  // pełna diagnoza do logów
        private static int inwMethod { get; set; } = 1; // metoda inwentaryzacji (1..3)
        private readonly ILogger<OptimaService> _log;
        public OptimaService(ILogger<OptimaService> log) => _log = log;

        /// <summary>
        /// Must be called before any other instance member: sqlConnString starts empty, so isDBopen
        /// cannot connect, and the SDK login data stays blank until this runs. Apart from the
        /// filter mask and the inventory method, values are stored without checks.
        /// </summary>
        public void Initialize(string sqlConnectionString, string userLogin, string userPass,
            string company, string comPath, string optimaVer, string apiPath,
            string purchasePriceDef, string salesPriceDef, string customizationCodeVal,
            string documentsFilterVal, bool manyBarcode, bool salesPriceForCompletion,
            bool stockReservation, int inwMethodVal)
        {
            sqlConnString = sqlConnectionString;
            
            // Odczytaj dane serwera SQL z connection string
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(sqlConnString);
            danePolaczenia = new DaneDoUruchomieniaOptimy
            {
                UserLogin = userLogin, UserPassword = userPass, Company = company,
                ComPath = comPath, OptimaVer = optimaVer, ApiPath = apiPath,
                SqlServer = builder.DataSource,
                SqlLogin = builder.UserID,
                SqlPassword = builder.Password
            };
            purchasePriceDefinition = purchasePriceDef;
            salesPriceDefinition = salesPriceDef;
            customizationCode = customizationCodeVal;

            List<int> ints = new List<int>();
            // The filter is a five-character 0/1 mask whose positions map, in order, to document
            // classes 301, 302, 305, 306 and 307. Classes 308 and 309 are always added. A string
            // of any other length adds none of the first five.
            if (documentsFilterVal.Length == 5)
            {
                if (documentsFilterVal[0] == '1') ints.Add(301);
                if (documentsFilterVal[1] == '1') ints.Add(302);
                if (documentsFilterVal[2] == '1') ints.Add(305);
                if (documentsFilterVal[3] == '1') ints.Add(306);
                if (documentsFilterVal[4] == '1') ints.Add(307);
            }
            ints.Add(308); ints.Add(309);
            // Worked example: the mask "10011" adds 301, 306 and 307, then 308 and 309, giving
            // "301,306,307,308,309". GetDocuments places this text directly into an IN list.
            // Because it is built only from fixed numbers, no caller text can reach that SQL.
            documentsFilter = String.Join(",", ints);
            isManyBarcodeForCompletion = manyBarcode;
            isSalesPriceForCompletion = salesPriceForCompletion;
            isStockReservation = stockReservation;
            // Only 1, 2 or 3 are kept. Zero, negative values and anything from 4 upward fall back
            // to 1, the method under which CreateDocument does not look for an inventory sheet.
            inwMethod = (inwMethodVal > 0 && inwMethodVal <= 3) ? inwMethodVal : 1;

            // Logs the server, database and SQL login taken from the parsed connection string; the
            // password is not part of the message.
            _log.LogInformation("Optima Initialize OK. Server='{S}', Baza='{D}', SqlLogin='{L}'",
                builder.DataSource, builder.InitialCatalog, builder.UserID);
            OptimaAssemblyResolver.Initialize(apiPath);
        }

        /// <summary>
        /// Zwraca XmlDocument z errorem "Błąd połączenia z bazą" ze szczegółami do logów.
        /// Wspólny helper dla wszystkich Get*().
        /// </summary>
        private XmlDocument BladBazyXml(string metoda)
        {
            // Logs the full diagnosis when isDBopen stored one, otherwise the short message. When
            // both are empty, the caller still gets the default text below.
            _log.LogError("Optima {Metoda}: {Blad}", metoda,
                string.IsNullOrEmpty(_lastDbErrorFull) ? _lastDbError : _lastDbErrorFull);
            var xml = new XmlDocument();
            // Escape replaces XML special characters such as < and &, so a diagnostic text that
            // contains them can sit inside the error element without making LoadXml throw. The ??
            // guards against Escape returning null.
            var komunikat = System.Security.SecurityElement.Escape(
                string.IsNullOrEmpty(_lastDbError) ? "Błąd połączenia z bazą" : _lastDbError) ?? "Błąd połączenia z bazą";
            xml.LoadXml("<error>" + komunikat + "</error>");
            return xml;
        }

        /// <summary>
        /// Returns true when the shared connection is open, and opens a fresh one otherwise.
        /// Success clears both stored error texts. Failure sets them and returns false, and every
        /// caller then answers through BladBazyXml or an error string instead of running its query.
        /// </summary>
        private bool isDBopen()
        {
            try
            {
                // An open connection is reused as is. A missing, closed or broken one is replaced
                // by a new SqlConnection built from the stored connection string.
                if (sqlConn != null && sqlConn.State == System.Data.ConnectionState.Open)
                    return true;
                sqlConn = new SqlConnection(sqlConnString);
                sqlConn.Open();
                _lastDbError = ""; _lastDbErrorFull = "";
                return sqlConn.State == System.Data.ConnectionState.Open;
            }
            catch (Microsoft.Data.SqlClient.SqlException sqlEx)
            {
                // A SqlException gets a two-part diagnosis from SqlHelper: the first text is the
                // short message, the second the full one. These are the two fields that
                // BladBazyXml later reads.
                var (przyjazne, pelne) = SqlHelper.ZdiagnozujSqlBlad(sqlEx, sqlConnString);
                _lastDbError = przyjazne; _lastDbErrorFull = pelne;
                _log.LogError("Optima DB: {Diag}", pelne);
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception, for example from a malformed connection string, gets a
                // fixed short message; the exception text goes only into the full diagnosis and
                // the log.
                _lastDbError     = "Błąd SQL (połączenie)";
                _lastDbErrorFull = "Nieoczekiwany błąd: " + ex.Message;
                _log.LogError(ex, "Optima DB: nieoczekiwany wyjątek");
                return false;
            }
        }
        /// <summary>
        /// Validates the document, then runs the whole SDK session on an STA worker through RunSta.
        /// Every path returns a one-entry dictionary from Ok or Err; an exception inside the worker
        /// also becomes Err with its message. The caller's document object is changed, because its
        /// product list is replaced below.
        /// </summary>
        public Dictionary<string, string> CreateDocument(PrivovioDocument doc)
        {
            var wal = WalidujCreate(doc);
            if (wal != null) return wal;

            return RunSta(() =>
            {
                // The SDK model is disposed at the end of this block, on the same STA thread that
                // created it, also when an early Err return leaves the block.
                using (var biznes = new OptimaBusinessModel(danePolaczenia, _log))
                {
                    // A failed login ends the call with the model's login message, before any
                    // product or document is sent.
                    if (!biznes.IsLogin) return Err("ERP Optima: Błąd logowania. " + biznes.LoginErrorMessage);

                    // Uzupełnij produkty bez symbolu
                    List<Product> katalog = new List<Product>();
                    // Products without a symbol are added to the ERP catalogue first, using the
                    // barcode as symbol and "SZT" as unit. A product whose add does not return
                    // "OK" stops the document with the reason.
                    foreach (Product p in doc.PrivovioProducts)
                    {
                        if (p.Symbol == null)
                        {
                            Product pN = new Product() { Name = p.Name, Barcode = p.Barcode, Symbol = p.Barcode, Jm = "SZT", PriceZak = p.PriceZak, Quantity = p.Quantity };
                            string dodano = biznes.DodajNowyTowar(pN);
                            // The first failing add ends the loop and the whole call. Later
                            // products are not processed, and DodajDokument is never reached.
                            if (dodano != "OK") return Err("ERP Optima: " + dodano);
                            katalog.Add(pN);
                        }
                        else katalog.Add(p);
                    }
                    // The document now carries the completed list, so DodajDokument gets a symbol
                    // on every line; the replaced list stays on the caller's object after return.
                    doc.PrivovioProducts = katalog;
                    if (doc.PrivovioProducts.Count == 0)
                        return Err("ERP Optima: brak pozycji po przetworzeniu towarów.");

                    // For inventory method 1, or for any document type other than INW, aiKey stays
                    // 0 and isAIexist stays false. Both values are passed to DodajDokument
                    // together with inwMethod.
                    bool isAIexist = false; int aiKey = 0;
                    // With inventory method 2 or 3, an INW document must attach to an existing
                    // inventory sheet. Method 1 creates the document without one.
                    if (doc.DocType == DocumentTypes.INW && inwMethod > 1)
                    {
                        // Example: with inwMethod 2 and no matching sheet in the database,
                        // ZnajdzArkuszAIP returns 0 and the INW document is refused before the SDK
                        // is asked to add it. A failed database connection also yields 0 and leads
                        // to the same message.
                        int ai = ZnajdzArkuszAIP();
                        if (ai <= 0)
                            return Err("ERP Optima: brak utworzonego AI dla wybranej metody inwentaryzacji.");
                        aiKey = ai; isAIexist = true;
                    }

                    // The outcome is read afterwards from the model's IsDocumentAdded and
                    // DocumentAddedMessage, not from a return value. The same message text goes
                    // into either the OK entry or the ERROR entry.
                    biznes.DodajDokument(doc, isAIexist, aiKey, inwMethod);
                    return biznes.IsDocumentAdded
                        ? Ok("Utworzono dokument w ERP Optima: " + biznes.DocumentAddedMessage)
                        : Err(biznes.DocumentAddedMessage);
                }
            });
        }

        /// <summary>
        /// Same flow as CreateDocument, but for completing a document: validation, barcode clean-up
        /// on the calling thread, then Kompletuj in an SDK session on the STA worker. The result is
        /// read from the same model properties.
        /// </summary>
        public Dictionary<string, string> CompleteDocument(PrivovioDocument doc)
        {
            var wal = WalidujComplete(doc);
            if (wal != null) return wal;

            // Removes the ", *" marker that GetDocuments appends to barcodes of products with
            // several EANs, so the SDK gets the plain barcode; for example "ABC, *" becomes "ABC".
            // A null barcode becomes an empty string.
            foreach (Product p in doc.PrivovioProducts) p.Barcode = p.Barcode?.Replace(", *", "") ?? "";

            return RunSta(() =>
            {
                using (var biznes = new OptimaBusinessModel(danePolaczenia, _log))
                {
                    if (!biznes.IsLogin) return Err("ERP Optima: Błąd logowania. " + biznes.LoginErrorMessage);
                    biznes.Kompletuj(doc);
                    return biznes.IsDocumentAdded
                        ? Ok("Utworzono dokument w ERP Optima: " + biznes.DocumentAddedMessage)
                        : Err(biznes.DocumentAddedMessage);
                }
            });
        }

        // ---------- Pomocnicze: walidacja, wątek STA, wyniki, moduły, arkusz ----------

        private Dictionary<string, string>? WalidujCreate(PrivovioDocument doc)
        {
            // Only documents marked NEW can be created. Completion uses COMPLETE or INCOMPLETE
            // instead.
            if (doc.ContentDocType != ContentDocumentType.NEW)
                return Err($"ERP Optima: zły typ dokumentu {doc.ContentDocType}; oczekiwano NEW.");
            // For MM, ContractorId must hold a number other than -1; the error text calls it the
            // target warehouse. "abc" fails to parse and "-1" is refused, both with the same
            // error, while "5" passes.
            if (doc.DocType == DocumentTypes.MM)
            {
                if (!int.TryParse(doc.ContractorId, out int mid) || mid == -1)
                    return Err("ERP Optima: dokument " + doc.Number + " nie zawiera magazynu docelowego.");
            }
            else if (doc.DocType != DocumentTypes.INW && doc.DocType != DocumentTypes.PPR
                     && doc.DocType != DocumentTypes.INI && doc.DocType != DocumentTypes.WPS
                     && string.IsNullOrEmpty(doc.ContractorId))
                return Err("ERP Optima: dokument " + doc.Number + " nie zawiera kontrahenta.");
            // The checks run in order and the first failure is returned. A document missing both a
            // contractor and lines therefore reports only the missing contractor.
            if (doc.PrivovioProducts == null || doc.PrivovioProducts.Count == 0)
                return Err("ERP Optima: dokument nie zawiera pozycji.");
            // A warehouse id of 0 counts as missing. A null return means the document passed every
            // check, and the caller goes on.
            if (doc.WarehouseId == 0) return Err("ERP Optima: brak Id magazynu.");
            return null;
        }

        /// <summary>
        /// Accepts COMPLETE and INCOMPLETE. Unlike WalidujCreate, it checks neither the contractor
        /// nor an MM target warehouse.
        /// </summary>
        private Dictionary<string, string>? WalidujComplete(PrivovioDocument doc)
        {
            if (doc.ContentDocType != ContentDocumentType.COMPLETE && doc.ContentDocType != ContentDocumentType.INCOMPLETE)
                return Err($"ERP Optima: zły typ dokumentu {doc.ContentDocType}; oczekiwano COMPLETE.");
            if (doc.PrivovioProducts == null || doc.PrivovioProducts.Count == 0)
                return Err("ERP Optima: dokument nie zawiera pozycji.");
            if (doc.WarehouseId == 0) return Err("ERP Optima: brak Id magazynu.");
            return null;
        }

        // Zwraca Id ostatniego arkusza inwentaryzacyjnego (AI) z bazy lub 0, gdy go brak
        private int ZnajdzArkuszAIP()
        {
            // A failed connection returns 0, the same value as "no sheet found", so CreateDocument
            // cannot tell the two cases apart.
            if (!isDBopen()) return 0;
            // Picks one header of TrN_TypDokumentu 311 and TrN_Rodzaj 311000 with TrN_Bufor and
            // TrN_StatusInt both 0. The highest TrN_NumerPelny wins, compared as text rather than
            // by id or date.
            using (var cmd = new SqlCommand("select top 1 TrN_TrNID from CDN.TraNag where TrN_TypDokumentu = 311 and TrN_Rodzaj = 311000 and TrN_Bufor = 0 and TrN_StatusInt = 0 order by TrN_NumerPelny desc", sqlConn))
            {
                object? val = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches, and DBNull for a null id. Neither
                // passes the int pattern, so both give 0.
                return val is int i ? i : 0;
            }
        }

        // Wykonuje operację na wątku STA z timeoutem. body zwraca wynik.
        private Dictionary<string, string> RunSta(Func<Dictionary<string, string>> body)
        {
            // Starts as an error so the value read after the wait is never null. The worker
            // overwrites it with body's result, or with Err(ex.Message) if body throws.
            Dictionary<string, string> result = Err("Nieznany błąd.");
            using (var done = new System.Threading.AutoResetEvent(false))
            {
                // The worker assigns result before it signals the event. The caller reads result
                // only after WaitOne succeeds, so it returns the value written before Set.
                System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                {
                    try { result = body(); }
                    catch (Exception ex) { result = Err(ex.Message); }
                    finally { try { done.Set(); } catch (ObjectDisposedException) { } }
                }));
                // The apartment state must be set before Start. It cannot be changed on a running
                // thread. Where the system has no COM it stays unset instead of throwing.
                t.TrySetApartmentState(System.Threading.ApartmentState.STA);
                // A background thread does not keep the process alive, so a worker still busy
                // after the timeout does not hold up shutdown.
                t.IsBackground = true;
                t.Start();
                // After the timeout the worker keeps running and may still finish its SDK
                // operation. Only the caller stops waiting. Leaving the using block disposes the
                // event, so the worker's late Set is skipped.
                if (!done.WaitOne(OperationTimeoutMs)) return Err("timeOut");
                // Reached only after the worker has signalled. This is either body's dictionary or
                // the Err built from its exception.
                return result;
            }
        }

        /// <summary>
        /// Results are one-entry dictionaries: the key, "OK" or "ERROR", tells the caller the
        /// outcome, and the value carries the message text.
        /// </summary>
        private static Dictionary<string, string> Ok(string msg)
        {
            return new Dictionary<string, string> { { "OK", msg } };
        }
        private static Dictionary<string, string> Err(string msg)
        {
            return new Dictionary<string, string> { { "ERROR", msg } };
        }

        /// <summary>Odczytuje maskę modułów operatora z bazy konfiguracyjnej Optimy (CDN.Operatorzy).
        /// Zwraca tablicę 17 wartości 0/1 w kolejności: [KP,KH,KHP,ST,FA,MAG,PK,PKXL,CRM,ANL,
        /// DET,BIU,SRW,OBD,KB,KBP,HAP].
        /// Zwraca null jeśli nie udało się odczytać (fallback na domyślne logowanie).</summary>
        public static int[]? OdczytajMaskeModulow(string sqlServer, string sqlLogin, string sqlPass,
            string bazaKonfiguracyjna, string operatorKod, out string diag)
        {
            // diag is assigned at once so the out parameter has a value on every path; every later
            // return overwrites it with the outcome.
            diag = $"START OdczytajMaskeModulow: serwer={sqlServer}, baza={bazaKonfiguracyjna}, operator={operatorKod}";
            try
            {
                // Opens its own connection to the configuration database, independent of the
                // instance connection. Null arguments become empty strings, and the 5-second
                // connect timeout limits how long an unreachable server can stall the caller.
                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = sqlServer ?? "", UserID = sqlLogin ?? "", Password = sqlPass ?? "",
                    InitialCatalog = bazaKonfiguracyjna ?? "", Encrypt = false, TrustServerCertificate = true, ConnectTimeout = 5
                }.ConnectionString;
                using (var conn = new SqlConnection(csb))
                {
                    conn.Open();
                    using var cmd = new SqlCommand(
                        @"SELECT 
                            Ope_ModulKP, Ope_ModulKH, Ope_ModulKHP, Ope_ModulST, Ope_ModulFA,
                            Ope_ModulMAG, Ope_ModulPK, Ope_ModulPKXL, Ope_ModulCRM, Ope_ModulANL,
                            Ope_ModulDET, Ope_ModulBIU, Ope_ModulSRW, Ope_ModulOBD, Ope_ModulKB,
                            Ope_ModulKBP, Ope_ModulHAP,
                            Ope_ModulPodstawowy, Ope_ModulLogistykaBasic, Ope_ModulLogistykaPro,
                            Ope_ModulLogistykaProHAP, Ope_ModulLogistykaProSRW,
                            Ope_ModulFinanseBasic, Ope_ModulRetailBasic, Ope_ModulRetailPro,
                            Ope_Administrator, Ope_Nieaktywny
                            FROM CDN.Operatorzy WHERE Ope_Kod = @kod", conn);
                    // The operator code is bound as a parameter, and only the first matching row
                    // is read.
                    cmd.Parameters.AddWithValue("@kod", operatorKod);
                    using var r = cmd.ExecuteReader();
                    if (!r.Read())
                    {
                        diag = $"Operator '{operatorKod}' nie znaleziony w '{bazaKonfiguracyjna}' - maska nie odczytana (fallback na logowanie domyślne).";
                        return null;
                    }
                    // Maska: 17 modułów (0/1) w indeksach 0-16 dla: KP,KH,KHP,ST,FA,MAG,PK,PKXL,CRM,ANL,DET,BIU,SRW,OBD,KB,KBP,HAP
                    int Kolumna(string col) { try { return r[col] == DBNull.Value ? 0 : Convert.ToInt32(r[col]); } catch { return 0; } }
                    // The index order must match nazwyStare below and the order given in the
                    // method summary, since callers receive only the bare array.
                    var modules = new int[]
                    {
                        Kolumna("Ope_ModulKP"), Kolumna("Ope_ModulKH"), Kolumna("Ope_ModulKHP"), Kolumna("Ope_ModulST"), Kolumna("Ope_ModulFA"),
                        Kolumna("Ope_ModulMAG"), Kolumna("Ope_ModulPK"), Kolumna("Ope_ModulPKXL"), Kolumna("Ope_ModulCRM"), Kolumna("Ope_ModulANL"),
                        Kolumna("Ope_ModulDET"), Kolumna("Ope_ModulBIU"), Kolumna("Ope_ModulSRW"), Kolumna("Ope_ModulOBD"), Kolumna("Ope_ModulKB"),
                        Kolumna("Ope_ModulKBP"), Kolumna("Ope_ModulHAP")
                    };
                    // The administrator and inactive flags only shape the diag text. The array is
                    // still returned for an inactive operator, with a warning appended.
                    bool isAdmin = Kolumna("Ope_Administrator") == 1;
                    bool isInactive = Kolumna("Ope_Nieaktywny") == 1;
                    // Lista modulow zaznaczonych (do sensownego logowania)
                    var nazwyStare = new[] { "KP", "KH", "KHP", "ST", "FA", "MAG", "PK", "PKXL", "CRM", "ANL", "DET", "BIU", "SRW", "OBD", "KB", "KBP", "HAP" };
                    var wlaczone = new List<string>();
                    // Only values exactly equal to 1 are named as enabled in the log. Any other
                    // non-zero value stays in the array but is not listed.
                    for (int i = 0; i < modules.Length; i++) if (modules[i] == 1) wlaczone.Add(nazwyStare[i]);

                    // Nowe moduły (2026) - kolumny w CDN.Operatorzy
                    var podstawowy       = Kolumna("Ope_ModulPodstawowy");
                    // These eight columns, like the administrator flag, feed only the diag text
                    // and are not part of the returned array.
                    var logBasic         = Kolumna("Ope_ModulLogistykaBasic");
                    var logPro           = Kolumna("Ope_ModulLogistykaPro");
                    var logProHAP        = Kolumna("Ope_ModulLogistykaProHAP");
                    var logSRW           = Kolumna("Ope_ModulLogistykaProSRW");
                    var finBasic         = Kolumna("Ope_ModulFinanseBasic");
                    var retailBasic      = Kolumna("Ope_ModulRetailBasic");
                    var retailPro        = Kolumna("Ope_ModulRetailPro");
                    var wlaczoneNowe     = new List<string>();
                    if (podstawowy       == 1) wlaczoneNowe.Add("Podstawowy");
                    if (logBasic         == 1) wlaczoneNowe.Add("LogistykaBasic");
                    if (logPro           == 1) wlaczoneNowe.Add("LogistykaPro");
                    if (logProHAP        == 1) wlaczoneNowe.Add("LogistykaProHAP");
                    if (logSRW           == 1) wlaczoneNowe.Add("LogistykaProSRW");
                    if (finBasic         == 1) wlaczoneNowe.Add("FinanseBasic");
                    if (retailBasic      == 1) wlaczoneNowe.Add("RetailBasic");
                    if (retailPro        == 1) wlaczoneNowe.Add("RetailPro");

                    // Example: an operator with only KP and FA set gets a mask starting
                    // [1,0,0,0,1,...] and the old-module list "KP+FA". An empty list prints BRAK.
                    diag = $"Maska operatora '{operatorKod}': [{string.Join(",", modules)}]. " +
                           $"STARE moduły: {(wlaczone.Count > 0 ? string.Join("+", wlaczone) : "BRAK")}. " +
                           $"NOWE moduły (2026): {(wlaczoneNowe.Count > 0 ? string.Join("+", wlaczoneNowe) : "BRAK")}. " +
                           $"Administrator={isAdmin}, Nieaktywny={isInactive}.";
                    if (isInactive) diag += " UWAGA: operator NIEAKTYWNY.";
                    return modules;
                }
            }
            catch (Exception ex)
            {
                // Connection, query and unexpected errors all end here with null, and the
                // exception message is kept in diag.
                diag = $"Nie udało się odczytać maski operatora '{operatorKod}': {ex.Message} (fallback na logowanie domyślne).";
                return null;
            }
        }

        /// <summary>
        /// Lists active warehouses of Mag_Typ 1 or 4 ordered by id. SQL Server builds the XML,
        /// which is read through ExecuteXmlReader: one root element with one item element per
        /// warehouse.
        /// </summary>
        public XmlDocument GetWarehouses(string name = "")
        {
            XmlDocument XmlDoc = new XmlDocument();
            if (!isDBopen())
                return BladBazyXml("GetWarehouses");
            using (SqlCommand cmd = new SqlCommand(@"SELECT 
                                    Mag_MagId as Id,
                                    Mag_Nazwa as Name
                                from CDN.Magazyny 
                                where Mag_NieAktywny = 0 and (Mag_Typ = 1 or Mag_Typ = 4)  
                                ORDER BY Mag_MagId FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')", sqlConn))
            {
                using XmlReader r = cmd.ExecuteXmlReader();
                // With no warehouse rows there is nothing to read, and an empty XmlDocument is
                // returned.
                if (r.Read()) XmlDoc.Load(r);
            }
            // Counts the children of the first top-level node, here the items under the root. An
            // empty document counts 0.
            int il = XmlDoc.ChildNodes.Count > 0 ? XmlDoc.ChildNodes[0].ChildNodes.Count : XmlDoc.ChildNodes.Count;
            _log.LogInformation("Optima GetWarehouses: zwrócono {Il} pozycji", il);
            return XmlDoc;
        }

        /// <summary>
        /// key selects the search column (NAME, SYMBOL or NIP; anything else lists everyone) and
        /// arg is the search text. Values always go in as parameters; only fixed SQL fragments are
        /// concatenated.
        /// </summary>
        public XmlDocument GetContractors(string key = "", string arg = "")
        {
            XmlDocument XmlDoc = new XmlDocument();
            if (!isDBopen())
                return BladBazyXml("GetContractors");
            string select = "select ";
            // With a non-empty search text, an Idx column holding the position of the text is
            // added, so ORDER BY Idx lists matches at the start first. For "KOW", "KOWAL" (1)
            // comes before "JANKOWSKI" (5).
            if (key.ToUpper() == "NAME" && arg != "")
                select = "select CHARINDEX(@strname, K.Knt_Nazwa1 + K.Knt_Nazwa2) as Idx, ";
            if (key.ToUpper() == "SYMBOL" && arg != "")
                select = "select CHARINDEX(@strname, K.Knt_Kod) as Idx, ";
            string ss = select + @"K.Knt_Kod as ContractorIdInWarehouse, K.Knt_Nazwa1 + K.Knt_Nazwa2 as Name, K.Knt_Kod as Symbol, K.Knt_Nip as NIP, K.Knt_Miasto + ' ul.' + K.Knt_Ulica + ' ' + K.Knt_NrDomu as Address from CDN.Kontrahenci K ";
            string where = @"where K.Knt_Nieaktywny = 0 ";
            string order = "";
            switch (key.ToUpper())
            {
                case "NAME":
                    where += "and K.Knt_Nazwa1 + K.Knt_Nazwa2 like @name ";
                    // Ordering by Idx needs the Idx column from the select. Both depend on the
                    // same condition, a non-empty arg, and must stay in step.
                    order = (arg == "")
                        ? "order by K.Knt_Nazwa1 FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')"
                        : "order by Idx, K.Knt_Nazwa1 FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                case "SYMBOL":
                    where += "and K.Knt_Kod like @symbol ";
                    order = (arg == "")
                        ? "order by K.Knt_Kod FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')"
                        : "order by Idx, K.Knt_Kod FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                // NIP matches by prefix only: "123" finds "1234567890" but not "9123". Results are
                // ordered by NIP.
                case "NIP":
                    where += "and K.Knt_Nip like @nip ";
                    order = "order by K.Knt_Nip FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                // An unknown or empty key adds no filter and lists every active contractor by
                // name. No parameter is bound in that case.
                default:
                    order = "order by K.Knt_Nazwa1 FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
            }
            using (SqlCommand cmd = new SqlCommand(ss + where + order, sqlConn))
            {
                // @strname is bound under the same condition that added CHARINDEX to the select,
                // so the parameter exists exactly when the query uses it.
                if (key.ToUpper() == "NAME" && arg != "") cmd.Parameters.AddWithValue("@strname", arg);
                if (key.ToUpper() == "SYMBOL" && arg != "") cmd.Parameters.AddWithValue("@strname", arg);
                switch (key.ToUpper())
                {
                    // NAME and SYMBOL wrap the text in %, so an empty arg becomes "%%" and matches
                    // every row.
                    case "NAME": cmd.Parameters.AddWithValue("@name", "%" + arg + "%"); break;
                    case "SYMBOL": cmd.Parameters.AddWithValue("@symbol", "%" + arg + "%"); break;
                    case "NIP": cmd.Parameters.AddWithValue("@nip", arg + "%"); break;
                }
                try
                {
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r != null)
                        {
                            // SQL Server can return a long FOR XML result split over several rows
                            // of one column. The pieces are joined in order before parsing, and
                            // with no rows the document stays empty.
                            StringBuilder sb = new StringBuilder();
                            while (r.Read())
                                sb.Append(r[0]);
                            string xml = sb.ToString();
                            if (!string.IsNullOrEmpty(xml)) XmlDoc.LoadXml(xml);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Query errors are logged and answered with a generic error element instead of
                    // an exception.
                    _log.LogError(ex, "Optima GetContractors: wyjątek SQL");
                    XmlDoc.LoadXml("<error>Błąd zapytania - patrz logi</error>");
                }
            }
            int il = XmlDoc.ChildNodes.Count > 0 ? XmlDoc.ChildNodes[0].ChildNodes.Count : XmlDoc.ChildNodes.Count;
            _log.LogInformation("Optima GetContractors: zwrócono {Il} pozycji", il);
            return XmlDoc;
        }

        /// <summary>
        /// url names the document type the products are looked up for; key picks the search mode,
        /// with val1 and val2 as its values. For WAREHOUSE+ combinations, val1 is the warehouse id
        /// and val2 the search text. For the single keys, val1 holds the text, or the warehouse for
        /// plain WAREHOUSE.
        /// </summary>
        public XmlDocument GetProducts(string url, string key = "", string val1 = "", string val2 = "")
        {
            // "PRIVOVIO" or an unparseable type leaves dt as 0. Only the purchase document types
            // listed below switch to net purchase prices.
            DocumentTypes dt = 0;
            try
            {
                if (url.ToUpper() != "PRIVOVIO")
                {
                    // The text before the first dot names the type, so "PZ.x" gives
                    // DocumentTypes.PZ. Parse failures are swallowed and leave dt at 0.
                    url = url.Split('.')[0];
                    dt = (DocumentTypes)Enum.Parse(typeof(DocumentTypes), url);
                }
            }
            catch { }
            XmlDocument XmlDoc = new XmlDocument();
            // The check passes when the upper-cased key is contained in any listed key. The empty
            // key therefore passes and lists all products.
            if (!new List<string>() { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMEAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL" }.Any(k => k.Contains(key.ToUpper())))
            {
                _log.LogError("Optima GetProducts: błędny argument /{Key}", key);
                XmlDoc.LoadXml("<error>Błędny argument url</error>");
                return XmlDoc;
            }
            // Checked after the key, so a bad key is reported without touching the database.
            if (!isDBopen())
                return BladBazyXml("GetProducts");
            // The default Price is the gross sales price. A price whose type is not 2 gets VAT
            // added, so 100 at 23 gives 123; type 2 is taken as is. The max over the grouped rows
            // picks the matching price list row, and the other rows contribute 0.
            string price = @"max(case 
                              when cc.ListPriceName = @salesPriceDef then 
                              case when cc.PriceType <> 2 then cc.Amount + (cc.Amount * p.vat/100) else cc.Amount end 
                              else 0 
                            end) as Price, ";
            string whatPrices = "'CenySprz.brutto' as WhatPrices, ";
            switch (dt)
            {
                // For these purchase-side types, Price becomes the net purchase price. A type
                // other than 1 is divided by 1 + VAT/100, so 123 at 23 gives 100. WhatPrices tells
                // the reader which kind was used.
                case DocumentTypes.FZ:
                case DocumentTypes.WZ:
                case DocumentTypes.PZ:
                case DocumentTypes.INW:
                case DocumentTypes.WWU:
                    price = @"max(case 
                                when cc.ListPriceName = @purchasePriceDef then 
                                case when cc.PriceType <> 1 then cc.Amount / (1 + p.vat / 100) else cc.Amount end 
                                else 0 
                              end) as Price, ";
                    whatPrices = "'CenyZak.netto' as WhatPrices, ";
                    break;
            }
            // wy1 narrows the stock sum to warehouse @mag, and ca does the same for reservations.
            // Without a warehouse key, reservations from all warehouses are subtracted.
            string wy1 = key.ToUpper().Contains("WAREHOUSE") ? "and TwZ_MagId = @mag " : "";
            string ca = key.ToUpper().Contains("WAREHOUSE") ? "and TwI_MagId = @mag " : "and boo.TwI_MagId is not null ";
            // Builds a per-warehouse stock note "name|quantity unit". With stock reservation on,
            // that warehouse's reservations dated today are subtracted, so 10 in stock with 3
            // reserved today shows 7.00.
            string aplusb = isStockReservation
                ? "\r\n(select mg.Mag_Nazwa + '|' + Str(isnull(sum(z2.TwZ_Ilosc), 0) - \r\n    (select isnull(sum(boo.TwI_Rezerwacje), 0) from CDN.TwrIlosci boo where boo.TwI_TwrId = p.Id and convert(varchar, boo.TwI_Data, 23) = convert(varchar, GETDATE(), 23) and boo.TwI_MagId = mgg.Mag_MagId), 10, 2) + ' ' + p.Jm \r\n from CDN.TwrZasoby z2 \r\n left join CDN.Magazyny mg on mg.Mag_MagId = z2.TwZ_MagId \r\n where z2.TwZ_TwrId = p.Id and mg.Mag_MagId = mgg.Mag_MagId \r\n group by mg.Mag_Nazwa \r\n FOR XML path('Note'), ELEMENTS, TYPE),"
                : "\r\n(select mg.Mag_Nazwa + '|' + Str(isnull(sum(z2.TwZ_Ilosc), 0), 10, 2) + ' ' + p.Jm \r\n from CDN.TwrZasoby z2 \r\n left join CDN.Magazyny mg on mg.Mag_MagId = z2.TwZ_MagId \r\n where z2.TwZ_TwrId = p.Id and mg.Mag_MagId = mgg.Mag_MagId \r\n group by mg.Mag_Nazwa \r\n FOR XML path('Note'), ELEMENTS, TYPE),";
            // Info block for warehouse @mag only. It holds the stock note and today's
            // reservations, labelled "plus" or "w tym" depending on isStockReservation. It also
            // holds current-year and last-12-month sales value and quantity from types 302 and
            // 305, and three stock lots with their age in days.
            string wy2 = string.Format(
"\r\n(select " + aplusb + @"
  (select '{0} rezerwacje|' + str(sum(TwI_Rezerwacje), 10, 2) + ' ' + p.Jm
   FROM CDN.TwrIlosci where TwI_TwrId = p.Id and TwI_MagId = mgg.Mag_MagId and convert(varchar, TwI_Data, 23) = convert(varchar, GETDATE(), 23)
   FOR XML path('Note'), ELEMENTS, TYPE),
  (select 'Sprzedaż ' + Str(YEAR(GETDATE()), 4) + Str(sum(e5.TrE_CenaW * e5.TrE_Ilosc), 10, 2) + ' zł |' + Str(sum(e5.TrE_Ilosc), 10, 2)  + ' ' + p.Jm
   from CDN.TraElem e5 join CDN.TraNag d5 on d5.TrN_TrNID = e5.TrE_TrNId
   where d5.TrN_Bufor = 0 and e5.TrE_TwrId = p.Id and e5.TrE_MagId = mgg.Mag_MagId and e5.TrE_TypDokumentu in (302, 305) and YEAR(GETDATE()) = YEAR(TrE_DataDok)
   FOR XML path('Note'), ELEMENTS, TYPE),
  (select 'Sprzedaż 12m:' + Str(sum(e5.TrE_CenaW * e5.TrE_Ilosc), 10, 2) + ' zł |' + Str(sum(e5.TrE_Ilosc), 10, 2)  + ' ' + p.Jm
   from CDN.TraElem e5 join CDN.TraNag d5 on d5.TrN_TrNID = e5.TrE_TrNId
   where d5.TrN_Bufor = 0 and e5.TrE_TwrId = p.Id and e5.TrE_MagId = mgg.Mag_MagId and e5.TrE_TypDokumentu in (302, 305) and dateadd(year, -1, getdate()) <= TrE_DataDok
   FOR XML path('Note'), ELEMENTS, TYPE),
  (select top 3 Str(datediff(day, h.TwZ_Data, getdate()), 4) + ' dni zalegania od:' + convert(varchar, h.TwZ_Data, 104) + '|' + Str(h.TwZ_Ilosc, 10, 2) + ' ' + p.Jm 
   from CDN.TwrZasoby h where h.TwZ_TwrId = p.Id and h.TwZ_MagId = mgg.Mag_MagId 
   FOR XML path('Note'), ELEMENTS, TYPE)
from CDN.Magazyny mgg where mgg.Mag_MagId = @mag 
FOR XML path('Info'), ELEMENTS, TYPE), ", isStockReservation ? "plus" : "w tym");
            // Same block as wy2, but for every warehouse, because its outer select has no @mag
            // filter. It is used when no warehouse is given, and so it needs no @mag parameter.
            string wy3 = string.Format(
"\r\n(select " + aplusb + @"
 (select '{0} rezerwacje|' + str(sum(TwI_Rezerwacje), 10, 2) + ' ' + p.Jm
  FROM CDN.TwrIlosci where TwI_TwrId = p.Id and TwI_MagId = mgg.Mag_MagId and convert(varchar, TwI_Data, 23) = convert(varchar, GETDATE(), 23)
  FOR XML path('Note'), ELEMENTS, TYPE),
  (select 'Sprzedaż ' + Str(YEAR(GETDATE()), 4) + Str(sum(e5.TrE_CenaW * e5.TrE_Ilosc), 10, 2) + ' zł |' + Str(sum(e5.TrE_Ilosc), 10, 2)  + ' ' + p.Jm
   from CDN.TraElem e5 join CDN.TraNag d5 on d5.TrN_TrNID = e5.TrE_TrNId
   where d5.TrN_Bufor = 0 and e5.TrE_TwrId = p.Id and e5.TrE_MagId = mgg.Mag_MagId and e5.TrE_TypDokumentu in (302, 305) and YEAR(GETDATE()) = YEAR(TrE_DataDok)
   FOR XML path('Note'), ELEMENTS, TYPE),
  (select 'Sprzedaż 12m:' + Str(sum(e5.TrE_CenaW * e5.TrE_Ilosc), 10, 2) + ' zł |' + Str(sum(e5.TrE_Ilosc), 10, 2)  + ' ' + p.Jm
   from CDN.TraElem e5 join CDN.TraNag d5 on d5.TrN_TrNID = e5.TrE_TrNId
   where d5.TrN_Bufor = 0 and e5.TrE_TwrId = p.Id and e5.TrE_MagId = mgg.Mag_MagId and e5.TrE_TypDokumentu in (302, 305) and dateadd(year, -1, getdate()) <= TrE_DataDok
   FOR XML path('Note'), ELEMENTS, TYPE),
  (select top 3 Str(datediff(day, h.TwZ_Data, getdate()), 4) + ' dni zalegania od:' + convert(varchar, h.TwZ_Data, 104) + '|' + Str(h.TwZ_Ilosc, 10, 2) + ' ' + p.Jm 
   from CDN.TwrZasoby h where h.TwZ_TwrId = p.Id and h.TwZ_MagId = mgg.Mag_MagId 
   FOR XML path('Note'), ELEMENTS, TYPE)
 from CDN.Magazyny mgg 
 FOR XML path('Info'), ELEMENTS, TYPE), ", isStockReservation ? "plus" : "w tym");
            // Choice of Info block: without a warehouse key, wy3. With a warehouse key, wy2 when
            // the customization code equals the one fixed value or no document type was parsed;
            // otherwise there is no Info block. wy2 references @mag, which is bound only for
            // warehouse keys.
            string wy = "";
            if (!key.ToUpper().Contains("WAREHOUSE")) wy = wy3;
            else if (customizationCode == "8711658146") wy = wy2;
            else if (dt == 0) wy = wy2; else wy = "";
            string where = "where 1=1 ";
            string order = "";
            if (key.ToUpper().Contains("FROMNAME")) where += "and t.Twr_Nazwa like @name ";
            if (key.ToUpper().Contains("SYMBOL")) where += "and t.Twr_Kod like @symbol ";
            // EAN and WAREHOUSE+EAN match the barcode exactly. The FROMEAN variants match by
            // prefix, because their parameter ends with %.
            if (key.ToUpper().Contains("EAN"))
            {
                if (key.ToUpper() == "FROMEAN" || key.ToUpper() == "WAREHOUSE+FROMEAN")
                    where += "and k.TwE_EAN like @ean ";
                else
                    where += "and k.TwE_EAN = @ean ";
            }
            // idx is 0 unless a name or symbol search has text. It then holds the match position
            // in the name or symbol, used for ordering as in GetContractors.
            string select = "select 0 as idx, ";
            if (key.ToUpper() == "FROMNAME" && val1 != "" || key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != "")
                select = "select CHARINDEX(@strname, p.Name) as idx, ";
            else if (key.ToUpper() == "SYMBOL" && val1 != "" || key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != "")
                select = "select CHARINDEX(@strname, p.Symbol) as idx, ";
            // WarehouseState is the product's stock sum, for one warehouse or all, minus today's
            // reservations when isStockReservation is on. A product with no stock rows gets null
            // here and 0 from the outer isnull.
            string zasoby = isStockReservation
                ? "\r\n((select sum(z.TwZ_Ilosc) from CDN.TwrZasoby z where z.TwZ_TwrId = t.Twr_TwrId " + wy1 + ") -\r\n (select isnull(sum(boo.TwI_Rezerwacje), 0) from CDN.TwrIlosci boo where boo.TwI_TwrId = t.Twr_TwrId and convert(varchar, boo.TwI_Data, 23) = convert(varchar, GETDATE(), 23) " + ca + ")\r\n) as WarehouseState "
                : "\r\n(select sum(z.TwZ_Ilosc) from CDN.TwrZasoby z where z.TwZ_TwrId = t.Twr_TwrId " + wy1 + ") as WarehouseState ";
            // The inner query p has one row per barcode, so a product with two EANs appears twice,
            // and the non-default one is flagged IsAdditionalBarcode True. Its Description is the
            // group code on the default barcode row and the product's main EAN otherwise. Price
            // rows, limited to the two configured lists, are collapsed by GROUP BY into Price,
            // PriceZak and PriceSp.
            string ss = select + wy + @"
    p.Name, p.Id, p.Barcode, p.Description,
    case p.MainEan when 1 then 'False' else 'True' end as IsAdditionalBarcode,
    p.Jm, p.QuantityTimes,
    case when (select count(ta.TwA_TwAId) from CDN.TwrAtrybuty ta where ta.TwA_SrUId IS NULL AND ta.TwA_SrRId IS NULL AND ta.TwA_SrZId IS NULL AND ta.TwA_TwrID = p.Id) > 0 then 'True' else 'False' end as IsProductBatch,
    p.Symbol, p.Vat, isnull(p.WarehouseState, 0) as WarehouseState, " + price + whatPrices + @"
    max(case when cc.ListPriceName = @purchasePriceDef then case when cc.PriceType <> 1 then cc.Amount / (1 + p.vat/100) else cc.Amount end else 0 end) as PriceZak,
    max(case when cc.ListPriceName = @salesPriceDef then case when cc.PriceType <> 2 then cc.Amount + (cc.Amount * p.vat/100) else cc.Amount end else 0 end) as PriceSp
from
(select
  t.Twr_TwrId as Id, t.Twr_Nazwa as [Name], t.Twr_Kod as Symbol,
  case k.TwE_Domyslny when 1 then gr.TwG_Kod else t.Twr_EAN end as [Description],
  k.TwE_EAN as Barcode, k.TwE_Domyslny as MainEan, k.TwE_JM as Jm,
  (select isnull(j.TwJZ_JMPrzelicznikL, 0) from CDN.TwrJMZ j where t.Twr_TwrId = j.TwJZ_TwrId and j.TwJZ_JM = k.TwE_JM) as QuantityTimes,
  t.Twr_Stawka as Vat, " + zasoby + @"
from CDN.TwrEan k
left join CDN.Towary t on t.Twr_TwrId = k.TwE_TwrId  
left join CDN.TwrGrupy gr on gr.TwG_TwGID = t.Twr_TwGGIDNumer " + where + @") p
left join 
(
   select dc.DfC_Nazwa as ListPriceName, c.TwC_Wartosc as Amount, c.TwC_Typ as PriceType, c.TwC_TwrID 
   from CDN.TwrCeny c
   left join CDN.DefCeny dc on dc.DfC_DfCId = c.TwC_TwCNumer 
   where dc.DfC_Nazwa = @purchasePriceDef or dc.DfC_Nazwa = @salesPriceDef
) cc on cc.TwC_TwrID = p.Id 
group by p.Id, p.Name, p.Barcode, p.Description, p.MainEan, p.Jm, p.QuantityTimes, p.Symbol, p.Vat, p.WarehouseState
";
            order = "order by p.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            if (key.ToUpper() == "FROMNAME" && val1 != "" || key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != "")
                order = "order by idx, p.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            if (key.ToUpper() == "SYMBOL" && val1 != "" || key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != "")
                order = "order by idx, p.Symbol FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            using (SqlCommand cmd = new SqlCommand(ss + order, sqlConn))
            {
                cmd.CommandTimeout = 120; // domyślne 30s czasem nie wystarcza na sklepach z dużą liczbą produktów
                // Both price list names are always bound, because every variant of the query
                // references them; null settings are passed as empty strings.
                cmd.Parameters.AddWithValue("@purchasePriceDef", purchasePriceDefinition ?? "");
                cmd.Parameters.AddWithValue("@salesPriceDef", salesPriceDefinition ?? "");
                // @strname binding mirrors the conditions that added CHARINDEX to the select and
                // order. The parameter is therefore bound exactly when the query uses it.
                if (key.ToUpper() == "FROMNAME" || key.ToUpper() == "SYMBOL")
                {
                    if (val1 != "")
                        cmd.Parameters.AddWithValue("@strname", val1);
                }
                if (key.ToUpper() == "WAREHOUSE+FROMNAME" || key.ToUpper() == "WAREHOUSE+SYMBOL")
                {
                    if (val2 != "")
                        cmd.Parameters.AddWithValue("@strname", val2);
                }
                // Each search mode binds just the parameters its WHERE fragment and Info block
                // need. The empty key binds none, and the query then lists every barcode of every
                // product.
                switch (key.ToUpper())
                {
                    case "FROMNAME": cmd.Parameters.AddWithValue("@name", "%" + val1 + "%"); break;
                    case "SYMBOL": cmd.Parameters.AddWithValue("@symbol", "%" + val1 + "%"); break;
                    case "WAREHOUSE": cmd.Parameters.AddWithValue("@mag", val1); break;
                    case "EAN": cmd.Parameters.AddWithValue("@ean", val1); break;
                    case "FROMEAN": cmd.Parameters.AddWithValue("@ean", val1 + "%"); break;
                    case "WAREHOUSE+EAN": cmd.Parameters.AddWithValue("@mag", val1); cmd.Parameters.AddWithValue("@ean", val2); break;
                    case "WAREHOUSE+FROMEAN": cmd.Parameters.AddWithValue("@mag", val1); cmd.Parameters.AddWithValue("@ean", val2 + "%"); break;
                    case "WAREHOUSE+FROMNAME": cmd.Parameters.AddWithValue("@mag", val1); cmd.Parameters.AddWithValue("@name", "%" + val2 + "%"); break;
                    case "WAREHOUSE+SYMBOL": cmd.Parameters.AddWithValue("@mag", val1); cmd.Parameters.AddWithValue("@symbol", "%" + val2 + "%"); break;
                }
                try
                {
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            while (r.Read())
                                sb.Append(r[0]);
                            string xml = sb.ToString();
                            if (!string.IsNullOrEmpty(xml)) XmlDoc.LoadXml(xml);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any query error, including one caused by odd characters in the search
                    // values, is logged and answered with an error element.
                    _log.LogError(ex, "Optima GetProducts: wyjątek SQL");
                    XmlDoc.LoadXml("<error>Niedozwolony znak lub błąd zapytania - patrz logi</error>");
                }
            }
            int il = XmlDoc.ChildNodes.Count > 0 ? XmlDoc.ChildNodes[0].ChildNodes.Count : XmlDoc.ChildNodes.Count;
            _log.LogInformation("Optima GetProducts: zwrócono {Il} pozycji", il);
            return XmlDoc;
        }

        /// <summary>
        /// Two modes. NUMBER, SHOW (or SHOWIC) and SUPERNUMBER fetch one document by exact number
        /// together with its lines; the other keys list document headers of the configured classes.
        /// magazynId is required: the default "-1" fails the check below and returns an error
        /// element.
        /// </summary>
        public XmlDocument GetDocuments(string key = "", string val = "", string magazynId = "-1")
        {
            XmlDocument XmlDoc = new XmlDocument();
            if (!isDBopen())
                return BladBazyXml("GetDocuments");
            if (key.ToUpper() == "SHOWIC") key = "SHOW";
            // Same substring check as GetProducts. The empty key passes and lists documents with
            // no extra filter.
            if (!new List<string>() { "", "SHOW", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "CONTRACTOR", "DATE" }.Any(s => s.Contains(key.ToUpper())))
            {
                _log.LogError("Optima GetDocuments: błędny argument /{Key}", key);
                XmlDoc.LoadXml("<error>Błędny argument url</error>");
                return XmlDoc;
            }
            int magazynInt = 0;
            // Example: "-1" or "x" is refused, while "0" passes and is bound as the warehouse id
            // 0.
            if (!Int32.TryParse(magazynId, out magazynInt) || magazynInt < 0)
            {
                _log.LogError("Optima GetDocuments: błędny IdMagazyn={Mag}", magazynId);
                XmlDoc.LoadXml("<error>Błędny argument url</error>");
                return XmlDoc;
            }
            string s = "", w = "", s1 = "";
            bool isCombined = false;
            // The single-document branch nests the lines into the result and leaves s1 empty. The
            // key switch below then adds nothing, since its three keys belong only to the list
            // branch.
            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                // With many barcodes per product, joining TwrEan repeats each line once for each
                // EAN of its product. The isCombined pass below merges these rows back.
                string join = isManyBarcodeForCompletion ? "join CDN.TwrEan e on e.TwE_TwrId = poz.TrE_TwrId " : "";
                string selectEan = isManyBarcodeForCompletion ? "e.TwE_EAN as EAN, " : "";
                isCombined = isManyBarcodeForCompletion;
                // Gross line price: when TrE_TypNB is 1, VAT is added to TrE_CenaT, so 10.00 at 23
                // gives 12.30. Otherwise TrE_CenaT is taken as it is.
                string price = @"case when poz.TrE_TypNB = 1 then poz.TrE_CenaT + (poz.TrE_Stawka * poz.TrE_CenaT)/100 else poz.TrE_CenaT end as Price, ";
                string join1 = "", and1 = "";
                // With the sales price option on, the price comes from the configured sales price
                // list, made gross as in GetProducts. The list-name filter is in the line WHERE,
                // so only lines whose product has a price in that list are returned.
                if (isSalesPriceForCompletion)
                {
                    price = @"case when c.TwC_Typ <> 2 then c.TwC_Wartosc + (c.TwC_Wartosc * poz.TrE_Stawka / 100) else c.TwC_Wartosc end as Price, ";
                    join1 = "left join CDN.TwrCeny c on c.TwC_TwrID = poz.TrE_TwrId left join CDN.DefCeny dc on dc.DfC_DfCId = c.TwC_TwCNumer ";
                    and1 = "and dc.DfC_Nazwa = @salesPriceDef ";
                }
                // Matches the full number exactly within the warehouse, with TrN_Bufor and
                // TrN_Anulowany both 0. Lines nest as PrivovioProducts elements, and the result
                // has no root, so XmlDoc["PrivovioDocument"] is the top element. Types 308 and 309
                // with TrN_ZwroconoCalaIlosc 2 are marked INCOMPLETE.
                s = @"
select
  case d.TrN_TypDokumentu
     when 301 then 'FZ' when 302 then 'FS' when 305 then 'PA'
     when 306 then 'WZ' when 307 then 'PZ' when 308 then 'ZK' when 309 then 'ZD'
     else 'NONE'
  end as DocType, 
  case when d.TrN_TypDokumentu in (308, 309) and d.TrN_ZwroconoCalaIlosc = 2 then 'INCOMPLETE' else 'NONE' end as ContentDocType,
  d.TrN_Bufor, d.TrN_TrNID, d.TrN_DDfId, d.TrN_TypDokumentu, d.TrN_Anulowany,
  case when d.TrN_TypDokumentu in (308, 309) then 'True' else 'False' end as AllowIncomplete,
  d.TrN_DataDok as [Date], d.TrN_RazemBrutto as Brutto, d.TrN_MagZrdId as WarehouseId,
  'False' as IsDocUpdateInWarehouse,
  d.TrN_NumerPelny as number,
  d.TrN_PodNazwa1 as ContractorName,
  d.TrN_PodMiasto + ' ul.' + TrN_PodUlica + ' ' + TrN_PodNrDomu as ContractorCity,
  d.TrN_PodNipE as ContractorNIP,
  (SELECT COUNT(*) from CDN.TraElem el where el.TrE_TrNId = d.TrN_TrNID) as ProductsCount,
  ( 
    select
      poz.TrE_TwrId as Id,
      case when (select count(ta.TwA_TwAId) from CDN.TwrAtrybuty ta where ta.TwA_SrUId IS NULL AND ta.TwA_SrRId IS NULL AND ta.TwA_SrZId IS NULL AND ta.TwA_TwrID = poz.TrE_TwrId) > 0 then 'True' else 'False' end as IsProductBatch,
      poz.TrE_TwrNazwa as Name, poz.TrE_Jm as Jm, poz.TrE_TwrKod as Symbol, poz.TrE_TwrEAN as Barcode, " + selectEan + @"'many' as [Description], " + price + @"poz.TrE_IloscJM as Quantity
    from CDN.TraElem poz " + join1 + join + @"where poz.TrE_TrNId = d.TrN_TrNID " + and1 + @"FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
  ) 
from CDN.TraNag d
left join CDN.DokDefinicje def on def.DDf_DDfID = d.TrN_DDfId  
where d.TrN_NumerPelny=@number and d.TrN_MagZrdId=@magazyn and d.TrN_Bufor=0 and d.TrN_Anulowany=0 ";
                // Several documents with the same number would be ordered by their header id.
                w = "order by d.TrN_TrNID FOR XML path('PrivovioDocument')";
            }
            else
            {
                // The list branch returns headers only, with no lines, under one root, newest id
                // first.
                s = @"
select
  case d.TrN_TypDokumentu
     when 301 then 'FZ' when 302 then 'FS' when 305 then 'PA'
     when 306 then 'WZ' when 307 then 'PZ' when 308 then 'ZK' when 309 then 'ZD'
     else 'NONE'
  end as DocType,    
  case when d.TrN_TypDokumentu in (308, 309) and d.TrN_ZwroconoCalaIlosc = 2 then 'INCOMPLETE' else 'NONE' end as ContentDocType,
  d.TrN_Bufor, d.TrN_TrNID, d.TrN_DDfId, d.TrN_TypDokumentu, d.TrN_Anulowany,
  d.TrN_DataDok as [Date], d.TrN_RazemBrutto as Brutto, d.TrN_MagZrdId as WarehouseId,
  'False' as IsDocUpdateInWarehouse,
  d.TrN_NumerPelny as number,
  d.TrN_PodNazwa1 as ContractorName,
  d.TrN_PodMiasto + ' ul.' + TrN_PodUlica + ' ' + TrN_PodNrDomu as ContractorCity,
  d.TrN_PodNipE as ContractorNIP,
  (SELECT COUNT(*) from CDN.TraElem el where el.TrE_TrNId = d.TrN_TrNID) as ProductsCount  
from CDN.TraNag d
left join CDN.DokDefinicje def on def.DDf_DDfID = d.TrN_DDfId ";
                w = "order by d.TrN_TrNID desc FOR XML path('PrivovioDocumentItems'), root('PrivovioDocuments') ";
                // The header filter: the definition class must be in documentsFilter and the
                // definition active, in the given warehouse, with TrN_Bufor and TrN_Anulowany 0.
                // TrN_StatusInt must be 0 or TrN_ZwroconoCalaIlosc 1 or 2. TrN_FaId must be empty,
                // except for 309 in those two states. The kind must be one of the listed
                // TrN_Rodzaj values.
                s1 = @"
where def.DDf_Klasa in (" + documentsFilter + @")  
and def.DDf_Nieaktywna = 0   
and d.TrN_MagZrdId=@magazyn
and d.TrN_Bufor=0
and d.TrN_Anulowany=0 
and (d.TrN_StatusInt=0 or d.TrN_ZwroconoCalaIlosc in (1,2))
and (isnull(d.TrN_FaId, 0)=0 or (d.TrN_TypDokumentu = 309 and d.TrN_ZwroconoCalaIlosc in (1,2))) 
and d.TrN_Rodzaj in (301000, 302000, 302008, 302100, 305000, 305008, 306000, 306008, 307000, 307010, 308000, 309000) ";
            }
            switch (key.ToUpper())
            {
                case "CONTRACTOR": s1 += "and d.TrN_PodNazwa1 like @name "; break;
                case "ANYNUMBER": s1 += "and d.TrN_NumerPelny like @number "; break;
                // The document date is compared as eight-digit year-month-day text without
                // separators, so @date must use the same form. Comparing as text then orders the
                // same way as the dates do.
                case "DATE": s1 += "and replace(convert(varchar(10), d.TrN_DataDok, 126), '-', '') >= @date "; break;
            }
            using (SqlCommand cmd = new SqlCommand(s + s1 + w, sqlConn))
            {
                // The warehouse is bound as the already parsed int, so only a non-negative number
                // reaches the query.
                cmd.Parameters.AddWithValue("@magazyn", magazynInt);
                if (isSalesPriceForCompletion) cmd.Parameters.AddWithValue("@salesPriceDef", salesPriceDefinition ?? "");
                switch (key.ToUpper())
                {
                    case "SHOW": cmd.Parameters.AddWithValue("@number", val); break;
                    case "NUMBER": cmd.Parameters.AddWithValue("@number", val); break;
                    case "SUPERNUMBER": cmd.Parameters.AddWithValue("@number", val); break;
                    case "ANYNUMBER": cmd.Parameters.AddWithValue("@number", val + "%"); break;
                    case "CONTRACTOR": cmd.Parameters.AddWithValue("@name", "%" + val + "%"); break;
                    case "DATE": cmd.Parameters.AddWithValue("@date", val); break;
                }
                // Unlike GetProducts and GetContractors, this read has no catch of its own; a
                // query error reaches the caller as an exception.
                using (var r = cmd.ExecuteReader())
                {
                    if (r != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        while (r.Read())
                            sb.Append(r[0]);
                        string xml = sb.ToString();
                        if (!string.IsNullOrEmpty(xml)) XmlDoc.LoadXml(xml);
                    }
                }
            }
            // In single-document mode this counts the fields of the document element, not its
            // lines, because the first top-level node is the document itself.
            int il = XmlDoc.ChildNodes.Count > 0 ? XmlDoc.ChildNodes[0].ChildNodes.Count : XmlDoc.ChildNodes.Count;
            _log.LogInformation("Optima GetDocuments: zwrócono {Il} pozycji", il);
            // Decimals are parsed with a dot separator. Commas are turned into dots and spaces
            // removed before each TryParse below.
            NumberFormatInfo provider = new NumberFormatInfo() { NumberDecimalSeparator = "." };
            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                if (XmlDoc["PrivovioDocument"] != null)
                {
                    // First merge: rows with the same product Id and EAN are summed, and the
                    // highest unit price among them is kept.
                    if (isCombined)
                    {
                        XmlElement xe = XmlDoc["PrivovioDocument"];
                        XmlNodeList nl = xe.SelectNodes("PrivovioProducts");
                        var d1 = new Dictionary<string, SumaPozycji>();
                        // A row whose quantity or price does not parse is logged and left out of
                        // the sums, but it is not removed.
                        foreach (XmlNode x1 in nl)
                        {
                            string twr = x1["Id"]?.FirstChild?.Value ?? "", ean = x1["EAN"]?.FirstChild?.Value ?? "";
                            string q = x1["Quantity"]?.FirstChild?.Value ?? "0", p = x1["Price"]?.FirstChild?.Value ?? "0";
                            if (decimal.TryParse(q.Replace(" ", "").Replace(',', '.'), NumberStyles.Any, provider, out decimal quantity) && decimal.TryParse(p.Replace(" ", "").Replace(',', '.'), NumberStyles.Any, provider, out decimal price))
                            {
                                string key2 = twr + ";" + ean;
                                if (d1.ContainsKey(key2))
                                {
                                    d1[key2].quantity = d1[key2].quantity + quantity;
                                    if (d1[key2].price < price) d1[key2].price = price;
                                }
                                else d1.Add(key2, new SumaPozycji() { quantity = quantity, price = price });
                            }
                            else _log.LogWarning("Optima GetDocuments: błąd quantity parse {Q}", q);
                        }
                        // Every row of a merged key gets the summed quantity and the highest
                        // price, written with two decimals and a dot.
                        foreach (XmlNode x1 in nl)
                        {
                            string twr = x1["Id"]?.FirstChild?.Value ?? "", ean = x1["EAN"]?.FirstChild?.Value ?? "";
                            string key2 = twr + ";" + ean;
                            if (d1.ContainsKey(key2))
                            {
                                if (x1["Quantity"]?.FirstChild != null) x1["Quantity"].FirstChild.Value = d1[key2].quantity.ToString("0.00").Replace(',', '.');
                                if (x1["Price"]?.FirstChild != null) x1["Price"].FirstChild.Value = d1[key2].price.ToString("0.00").Replace(',', '.');
                            }
                        }
                        var lTwr = new List<string>();
                        // Walks backward and removes every earlier row of a key, so the last row
                        // of each Id;EAN pair survives, carrying the merged values.
                        for (int i = nl.Count - 1; i >= 0; i--)
                        {
                            string twr = nl[i]["Id"]?.FirstChild?.Value ?? "", ean = nl[i]["EAN"]?.FirstChild?.Value ?? "";
                            string key2 = twr + ";" + ean;
                            if (lTwr.Contains(key2))
                                nl[i].ParentNode.RemoveChild(nl[i]);
                            else lTwr.Add(key2);
                        }
                        var ipc = xe["ProductsCount"];
                        // ProductsCount is set to the number of distinct Id;EAN pairs here; it is
                        // set again further down from the rows that remain.
                        if (ipc?.FirstChild != null) ipc.FirstChild.Value = lTwr.Count.ToString();
                    }
                    // Second merge, by product Id. Example: product 7 with EANs A and B on lines
                    // of 2 and 3 gives four rows after the join, and the first merge leaves (7,A)
                    // and (7,B) with 5 each. Here Description becomes "A|B", both barcodes get ",
                    // *", and only the (7,B) row remains, with quantity 5.
                    if (isCombined)
                    {
                        XmlNodeList nl = XmlDoc["PrivovioDocument"].SelectNodes("PrivovioProducts");
                        var d1 = new Dictionary<string, string>();
                        foreach (XmlNode x1 in nl)
                        {
                            string twr = x1["Id"]?.FirstChild?.Value ?? "", ean = x1["EAN"]?.FirstChild?.Value ?? "";
                            if (d1.ContainsKey(twr))
                                d1[twr] = d1[twr] + "|" + ean;
                            else d1.Add(twr, ean);
                        }
                        foreach (XmlNode x1 in nl)
                        {
                            string twr = x1["Id"]?.FirstChild?.Value ?? "";
                            if (x1["Description"]?.FirstChild != null) x1["Description"].FirstChild.Value = d1[twr];
                            // The ", *" marker flags products with more than one EAN.
                            // CompleteDocument removes it before passing the lines to the SDK.
                            if (d1[twr].Split('|').Count() > 1)
                                if (x1["Barcode"]?.FirstChild != null) x1["Barcode"].FirstChild.Value += ", *";
                        }
                        var lTwr = new List<string>();
                        for (int i = nl.Count - 1; i >= 0; i--)
                        {
                            string twr = nl[i]["Id"]?.FirstChild?.Value ?? "";
                            if (lTwr.Contains(twr))
                                nl[i].ParentNode.RemoveChild(nl[i]);
                            else lTwr.Add(twr);
                        }
                    }
                    XmlElement z = XmlDoc["PrivovioDocument"];
                    XmlNodeList nl1 = z.SelectNodes("PrivovioProducts");
                    // ProductsCount ends as the number of line elements left after both merges.
                    if (z["ProductsCount"]?.FirstChild != null) z["ProductsCount"].FirstChild.Value = nl1.Count.ToString();
                    // For an INCOMPLETE document, quantities already issued are subtracted, so a
                    // line of 10 with 4 issued becomes 6.00. The stored procedure
                    // CDN.PobierzTraElem supplies issued quantities per product, and only the
                    // first row per product is used.
                    if ((z["ContentDocType"]?.FirstChild?.Value ?? "NONE") == "INCOMPLETE")
                    {
                        try
                        {
                            int trnId = 0;
                            if (int.TryParse(z["TrN_TrNID"]?.FirstChild?.Value, out trnId))
                            {
                                var pozDict = new Dictionary<string, string>();
                                using (SqlCommand cmd = new SqlCommand())
                                {
                                    cmd.Connection = sqlConn;
                                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                                    cmd.CommandText = "CDN.PobierzTraElem";
                                    cmd.Parameters.AddWithValue("@TrnOrgId", trnId);
                                    using (var ras = cmd.ExecuteReader())
                                    {
                                        if (ras != null)
                                            while (ras.Read())
                                            {
                                                string twr = ras["TrE_Twrid"].ToString();
                                                string ppl = ras["Tre_IloscWydana"].ToString().Replace(" ", "").Replace(',', '.');
                                                if (!pozDict.ContainsKey(twr)) pozDict.Add(twr, ppl);
                                            }
                                    }
                                }
                                if (pozDict.Count > 0)
                                {
                                    foreach (XmlNode xi in z.SelectNodes("PrivovioProducts"))
                                    {
                                        string twr = xi["Id"]?.FirstChild?.Value ?? "";
                                        if (pozDict.ContainsKey(twr))
                                        {
                                            // Only a positive issued quantity changes a line.
                                            // Lines are matched by product Id, so every remaining
                                            // line of that product gets the same reduction.
                                            if (decimal.TryParse(pozDict[twr].ToString().Replace(" ", "").Replace(',', '.'), NumberStyles.Any, provider, out decimal ppl) && ppl > 0)
                                            {
                                                var xit = xi["Quantity"]?.FirstChild;
                                                if (xit != null && decimal.TryParse(xit.Value.Replace(" ", "").Replace(',', '.'), NumberStyles.Any, provider, out decimal quantity))
                                                    xit.Value = (quantity - ppl).ToString("0.00").Replace(',', '.');
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the correction replaces the whole result with an
                            // error element, so the document is not returned.
                            _log.LogError(ex, "Optima GetDocuments: błąd korekty INCOMPLETE");
                            XmlDoc.LoadXml("<error>Błąd korekty ilości wydanych - patrz logi</error>");
                        }
                    }
                }
            }
            return XmlDoc;
        }

        /// <summary>Test połączenia z bazą danych Optimy. Zwraca wiadomość diagnostyczną.</summary>
        public string TestDb()
        {
            // Opens or reuses the shared connection and returns the first line of the server's
            // version text, with a 15-second command timeout. Failures come back as text, not as
            // exceptions.
            try
            {
                if (!isDBopen())
                    return "Optima: błąd połączenia z bazą.";
                using (SqlCommand cmd = new SqlCommand("SELECT @@VERSION", sqlConn))
                {
                    cmd.CommandTimeout = 15;
                    string ver = cmd.ExecuteScalar()?.ToString() ?? "";
                    string first = ver.Split('\n').FirstOrDefault()?.Trim() ?? ver;
                    return "Optima: połączenie OK. " + first;
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Optima TestDb: wyjątek");
                return "Optima: błąd - " + ex.Message;
            }
        }

        /// <summary>
        /// Running total for the first merge in GetDocuments: the summed quantity and the highest
        /// unit price of rows that share an Id and an EAN.
        /// </summary>
        internal class SumaPozycji
        {
            public decimal quantity { get; set; }
            public decimal price { get; set; }
        }
    }
}
