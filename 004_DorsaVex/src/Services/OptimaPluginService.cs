/*
 * Adapts the OptimaService back end to the IPluginsServiceManager contract used by the
 * controllers. The constructor builds a SQL Server connection string and initializes the injected
 * OptimaService from plugin settings and custom key/value settings; every later method goes
 * through that instance. The read methods map the route key to a query mode and receive an
 * XmlDocument. They convert it to JSON with Newtonsoft, patch single objects into arrays, and
 * deserialize into the shared Privovio models. They return either that typed object or the raw
 * JSON text, and report failures as objects with isError set rather than as exceptions.
 */
using WelneVanShared.Models;
using OptimaPlugin.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorsaVex.Interface;
using DorsaVex.Settings;
using DorsaVex.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DorsaVex.Services
{
    public class OptimaPluginService : IPluginsServiceManager
    {
        /// <summary>
        /// Initialized once in the constructor and used by every method afterwards.
        /// </summary>
        private readonly OptimaService n;
        private readonly ILogger<OptimaPluginService> _logger;
        public OptimaPluginService(ConnectionPluginSettings s, IOptions<CustomSettings> options, OptimaService optima, ILogger<OptimaPluginService> logger)
        {
            _logger = logger;
            n = optima;
            var c = options.Value.Values;
            // Tekst returns the default for a missing key. Flaga is true only for text that
            // bool.TryParse reads as true. Liczba falls back to its default when the text is
            // missing or not an integer, so an absent InwMethod and an InwMethod of abc both give
            // 1.
            string? Tekst(string k, string def = "") => c.ContainsKey(k) ? c[k] : def;
            bool Flaga(string k) => bool.TryParse(Tekst(k), out var b) && b;
            int Liczba(string k, int def) => int.TryParse(Tekst(k), out var i) ? i : def;

            // Null connection settings become empty strings so the builder always receives a
            // value.
            string sqlConnectionString = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = s.SqlServer ?? "", UserID = s.SqlLogin ?? "", Password = s.SqlPassword ?? "",
                InitialCatalog = s.DataBase ?? "", Encrypt = false, TrustServerCertificate = true, PersistSecurityInfo = true
            }.ConnectionString;

            // Initialize takes its arguments by position, so this order must match the
            // OptimaService signature. Text settings default to empty and InwMethod to 1.
            n.Initialize(
                sqlConnectionString,
                s.UserLogin,
                s.UserPassword,
                Tekst("Company", ""),
                Tekst("ComPath", ""),
                Tekst("OptimaVer", ""),
                Tekst("OptimaApiPath", ""),
                Tekst("PurchasePriceDefinition", ""),
                Tekst("SalesPriceDefinition", ""),
                Tekst("CustomizationCode", ""),
                Tekst("DocumentsFilter", ""),
                Flaga("IsManyBarcodeForCompletion"),
                Flaga("IsSalesPriceForCompletion"),
                Flaga("IsStockReservation"),
                Liczba("InwMethod", 1)
            );
        }

        /// <summary>
        /// Deserializes the request JSON into a PrivovioDocument and routes it by ContentDocType to
        /// creation or completion. Validation failures are thrown as PrivovioException subclasses.
        /// The back end outcome comes back as a dictionary whose OK or ERROR entry becomes the
        /// returned text.
        /// </summary>
        public string ProcessDocument(string requestBody)
        {
            if (requestBody == null)
            {
                throw new NullBodyRequestException($"Brak Request.Body");
            }

            // Malformed JSON makes Newtonsoft throw here; the document controller catches that and
            // answers with 500.
            WelneVanShared.Models.PrivovioDocument? document = JsonConvert.DeserializeObject<WelneVanShared.Models.PrivovioDocument>(requestBody);

            if (document == null)
            {
                throw new ObjectMappingException("Błąd mapowania obiektu PrivovioDocument.");
            }

            if (document.ContentDocType == ContentDocumentType.NONE)
            {
                throw new ObjectMappingException("Błąd typu dokumentu (NONE).");
            }

            // Starts empty, so a ContentDocType without a case below falls through to the
            // unknown-error text.
            Dictionary<string,string> k = new Dictionary<string,string>();
            switch (document.ContentDocType)
            {
                case ContentDocumentType.NEW:
                    k = n.CreateDocument(document);
                    break;
                case ContentDocumentType.COMPLETE:
                case ContentDocumentType.INCOMPLETE:
                    k = n.CompleteDocument(document);
                    break;
                default:
                    break;
            }

            // OK is checked first, so a dictionary holding both keys reports success.
            if (k.ContainsKey("OK"))
            {
                return k["OK"];
            }

            if (k.ContainsKey("ERROR"))
            {
                return k["ERROR"];
            }

            return "Nieznany błąd.";
        }

        /// <summary>
        /// Lists products filtered by key. It returns a PrivovioProduct when either of the first
        /// two URL segments names a DocumentTypes value or PRIVOVIO, and the raw JSON text
        /// otherwise.
        /// </summary>
        public object GetProducts(string url, string key, string value)
        {
            List<string> documentsCode = Enum.GetNames(typeof(DocumentTypes)).ToList();
            documentsCode.Add("PRIVOVIO");
            // Example: url /PRIVOVIO/PRODUCTS splits into an empty segment, PRIVOVIO and PRODUCTS.
            // The second segment, cut at its first dot, is PRIVOVIO, so isPrivovio is true.
            // List.Contains compares case-sensitively, so segments must match the codes' case
            // exactly.
            List<string> routes = url.Split('/').ToList<string>();
            if (routes.Count < 2)
            {
                return JsonConvert.SerializeObject(new ErrorDto("<error>Niewłaściwy adres URL.</error>").getXmlDoc);
            }
            string rfirst = routes[0].Split('.')[0];
            string rsecond = routes[1].Split('.')[0];
            Boolean isPrivovio = documentsCode.Contains(rsecond) || documentsCode.Contains(rfirst);
            // url becomes the untrimmed second segment, so a dotted suffix on it still reaches the
            // back end.
            url = routes[1];
            try
            {
                System.Xml.XmlDocument xmlDoc;

                // LOCATION is served by the same FROMNAME query. Unknown keys fall to the default,
                // which asks for all products with empty mode and filters.
                switch (key.ToUpper())
                {
                    case "LOCATION":
                        xmlDoc = n.GetProducts(url, "FROMNAME", value, "");
                        break;
                    case "FROMNAME":
                        xmlDoc = n.GetProducts(url, "FROMNAME", value, "");
                        break;
                    case "SYMBOL":
                        xmlDoc = n.GetProducts(url, "SYMBOL", value, "");
                        break;
                    case "WAREHOUSE":
                        xmlDoc = n.GetProducts(url, "WAREHOUSE", value, "");
                        break;
                    case "EAN":
                        xmlDoc = n.GetProducts(url, "EAN", value, "");
                        break;
                    case "FROMEAN":
                        xmlDoc = n.GetProducts(url, "FROMEAN", value, "");
                        break;
                    case "WAREHOUSE+EAN":
                        {
                            // The first slash-separated part is the warehouse and the rest is
                            // re-joined with slashes. Value M1/59/01 gives warehouse M1 and EAN
                            // 59/01. An empty value splits into one empty part, giving an empty
                            // warehouse and an empty EAN.
                            var parts = value.Split('/');
                            var warehouse = parts.Length > 0 ? parts[0] : "";
                            var ean = string.Join("/", parts.Skip(1));
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+EAN", warehouse, ean);
                            break;
                        }

                    case "WAREHOUSE+FROMEAN":
                        {
                            var parts = value.Split('/');
                            var warehouse = parts.Length > 0 ? parts[0] : "";
                            var fromEan = string.Join("/", parts.Skip(1));
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+FROMEAN", warehouse, fromEan);
                            break;
                        }

                    case "WAREHOUSE+FROMNAME":
                        {
                            var parts = value.Split('/');
                            var warehouse = parts.Length > 0 ? parts[0] : "";
                            var fromName = string.Join("/", parts.Skip(1));
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+FROMNAME", warehouse, fromName);
                            break;
                        }

                    case "WAREHOUSE+SYMBOL":
                        {
                            var parts = value.Split('/');
                            var warehouse = parts.Length > 0 ? parts[0] : "";
                            var symbol = string.Join("/", parts.Skip(1));
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+SYMBOL", warehouse, symbol);
                            break;
                        }
                    case "WAREHOUSE+CONTRACTOR+EAN":
                        {
                            // The CONTRACTOR variants drop the second part and call the matching
                            // mode without contractor. Value M1/K7/590 gives warehouse M1 and EAN
                            // 590, and K7 is not passed on.
                            var parts = value.Split('/');
                            var warehouse = parts.Length > 0 ? parts[0] : "";
                            var ean = string.Join("/", parts.Skip(2));
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+EAN", warehouse, ean);
                            break;
                        }
                    case "WAREHOUSE+CONTRACTOR+FROMNAME":
                        {
                            var parts = value.Split('/');
                            var warehouse = parts.Length > 0 ? parts[0] : "";
                            var fromName = string.Join("/", parts.Skip(2));
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+FROMNAME", warehouse, fromName);
                            break;
                        }

                    case "WAREHOUSE+CONTRACTOR+SYMBOL":
                        {
                            var parts = value.Split('/');
                            var warehouse = parts.Length > 0 ? parts[0] : "";
                            var symbol = string.Join("/", parts.Skip(2));
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+SYMBOL", warehouse, symbol);
                            break;
                        }
                    default:
                        xmlDoc = n.GetProducts(url, "", "", "");
                        break;
                }

                // The third argument omits the XML root element, so the root's children become the
                // top-level JSON properties the Privovio models bind to.
                var jsonText = JsonConvert.SerializeXmlNode(xmlDoc, Formatting.None, true);

                // A root element named error, in any case, marks a back end failure. The JSON text
                // is returned as the error.
                if (xmlDoc.ChildNodes.Count > 0 && xmlDoc.DocumentElement!.Name.ToUpper() == "ERROR")
                {
                    return new PrivovioProduct { isError = true, Error = jsonText };
                }

                // Deserialization errors whose path contains Info are marked handled, so a
                // malformed Info block is skipped and the rest of the product list still loads.
                // Other errors still throw into the catch below.
                var jsonSettings = new JsonSerializerSettings
                {
                    Error = (object? sender, Newtonsoft.Json.Serialization.ErrorEventArgs args) =>
                    {
                        if (args.ErrorContext.Path != null && args.ErrorContext.Path.Contains("Info"))
                            args.ErrorContext.Handled = true;
                    }
                };
                var privovio = JsonConvert.DeserializeObject<WelneVanShared.Models.PrivovioProduct>(jsonText, jsonSettings);
                // A null result or a null list is replaced by an empty list, so the count log and
                // callers never see null.
                if (privovio == null)
                    privovio = new PrivovioProduct { isError = false, Error = "", PrivovioProducts = new List<Product>() };
                if (privovio.PrivovioProducts == null)
                    privovio.PrivovioProducts = new List<Product>();

                _logger.LogInformation("Optima GetProducts: zwrócono {Il} pozycji do klienta", privovio.PrivovioProducts.Count);

                // Only Privovio-style URLs get the typed object; other callers get the JSON text
                // that was deserialized.
                if (isPrivovio) return privovio;
                return jsonText;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Optima GetProducts: wyjątek");
                // The error result takes the same shape as the success path: a typed error object
                // for Privovio URLs, serialized error XML otherwise.
                if (isPrivovio) return new PrivovioProduct { isError = true, Error = ex.ToString(), PrivovioProducts = new List<Product>() };
                return JsonConvert.SerializeObject(new ErrorDto("<error>Wystąpił wyjątek - patrz logi.</error>").getXmlDoc);
            }
        }

        /// <summary>
        /// Looks up documents by a key and a value of the form register/rest. The single-document
        /// keys SHOW, SHOWIC, NUMBER and SUPERNUMBER return one PrivovioDocument; every other key
        /// returns a PrivovioDocuments list.
        /// </summary>
        public object GetDocuments(string url, string key, string value)
        {
            bool isPrivovio = true;

            // A key with no value is treated as a register name. Key PRIVOVIO with an empty value
            // becomes ANYNUMBER with value PRIVOVIO/, which later splits into register PRIVOVIO
            // and an empty number.
            if (value == "" && key != "")
            {
                value = key + "/";
                key = "ANYNUMBER";
            }

            // The register is everything before the first slash. An empty key and value, or a
            // value without a slash, therefore ends here with a route error.
            int idx = value.IndexOf("/");
            if (idx < 0)
            {
                if (isPrivovio)
                    return new PrivovioDocument { isError = true, Error = "Route error." };
                return JsonConvert.SerializeObject(new ErrorDto("<error>Route error! (brak /)</error>").getXmlDoc);
            }

            // Example: value FA/FA/WS/3/1 gives register FA and value FA/WS/3/1. A register such
            // as PRIVOVIO.JSON is cut at its dot to PRIVOVIO.
            string rejestr = value.Substring(0, idx);
            value = value.Substring(idx + 1);
            int p = rejestr.IndexOf(".");
            if (p > 0) rejestr = rejestr.Substring(0, p);

            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

                // ANYNUMBERORYG runs the same query as ANYNUMBER. The other cases pass mode, value
                // and register. The default instead passes the register first, then an empty
                // value, then -1.
                switch (key.ToUpper())
                {
                    case "ANYNUMBER":
                        xmlDoc = n.GetDocuments("AnyNumber", value, rejestr);
                        break;
                    case "ANYNUMBERORYG":
                        xmlDoc = n.GetDocuments("AnyNumber", value, rejestr);
                        break;
                    case "SHOW":
                        xmlDoc = n.GetDocuments("Show", value, rejestr);
                        break;
                    case "SHOWIC":
                        xmlDoc = n.GetDocuments("SHOWIC", value, rejestr);
                        break;
                    case "NUMBER":
                        xmlDoc = n.GetDocuments("Number", value, rejestr);
                        break;
                    case "SUPERNUMBER":
                        xmlDoc = n.GetDocuments("SuperNumber", value, rejestr);
                        break;
                    case "DATE":
                        xmlDoc = n.GetDocuments("Date", value, rejestr);
                        break;
                    case "CONTRACTOR":
                        xmlDoc = n.GetDocuments("Contractor", value, rejestr);
                        break;
                    default:
                        xmlDoc = n.GetDocuments(rejestr, "", "-1");
                        break;
                }

                var jsonText = JsonConvert.SerializeXmlNode(xmlDoc, Formatting.None, true);

                if (xmlDoc.ChildNodes.Count > 0 && xmlDoc.DocumentElement != null && xmlDoc.DocumentElement.Name.ToUpper() == "ERROR")
                {
                    return new PrivovioDocuments { isError = true, Error = jsonText };
                }

                // An empty back end result serializes to the text null. Single-document keys
                // report that as an error, and list keys as an empty list.
                if (string.IsNullOrWhiteSpace(jsonText) || jsonText == "null")
                {
                    _logger.LogInformation("Optima GetDocuments: brak dokumentów");
                    if (key.ToUpper() == "SHOW" || key.ToUpper() == "SHOWIC" || key.ToUpper() == "NUMBER" || key.ToUpper() == "SUPERNUMBER")
                        return new PrivovioDocument { isError = true, Error = "Brak danych." };
                    return new PrivovioDocuments { isError = false, PrivovioDocumentItems = new List<PrivovioDocument>() };
                }

                // Turns single objects into one-element arrays by editing the text.
                // {"A":{"x":"1"}} becomes {"A":[{"x":"1"}} after the first replace and
                // {"A":[{"x":"1"}]} after the second. Values that are already arrays start with :[
                // and are left alone.
                jsonText = jsonText.Replace(":{", ":[{");
                jsonText = jsonText.Replace("}}", "}]}");

                if (key.ToUpper() == "SHOW" || key.ToUpper() == "SHOWIC" || key.ToUpper() == "NUMBER" || key.ToUpper() == "SUPERNUMBER")
                {
                    var doc = JsonConvert.DeserializeObject<PrivovioDocument>(jsonText);
                    if (doc == null)
                        return new PrivovioDocument { isError = true, Error = "Brak danych." };
                    return doc;
                }
                else
                {
                    var privovio = JsonConvert.DeserializeObject<PrivovioDocuments>(jsonText);
                    if (privovio == null)
                        privovio = new PrivovioDocuments { isError = false, PrivovioDocumentItems = new List<PrivovioDocument>() };
                    if (privovio.PrivovioDocumentItems == null)
                        privovio.PrivovioDocumentItems = new List<PrivovioDocument>();

                    _logger.LogInformation("Optima GetDocuments: zwrócono {Il} dokumentów do klienta", privovio.PrivovioDocumentItems.Count);
                    return privovio;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Optima GetDocuments: wyjątek");
                // isPrivovio is always true here, so any exception comes back as a single
                // PrivovioDocument with the exception text, whichever key was asked for.
                if (isPrivovio)
                    return new PrivovioDocument { isError = true, Error = ex.ToString() };
                return JsonConvert.SerializeObject(new ErrorDto("<error>Wystąpił wyjątek - patrz logi.</error>").getXmlDoc);
            }
        }

        /// <summary>
        /// Looks up contractors by NAME, SYMBOL or NIP. Any other key, including an empty one, asks
        /// the back end for all contractors.
        /// </summary>
        public object GetContractors(string url, string key, string value, string type)
        {
            // The contractors controller passes the upper-cased request path, which contains its
            // PRIVOVIO route prefix, so calls from it get the typed PrivovioContractors object.
            Boolean isPrivovio = url.Contains("PRIVOVIO");
            try
            {
                System.Xml.XmlDocument xmlDoc;
                switch (key.ToUpper())
                {
                    case "NAME":
                        xmlDoc = n.GetContractors("NAME", value);
                        break;
                    case "SYMBOL":
                        xmlDoc = n.GetContractors("SYMBOL", value);
                        break;
                    case "NIP":
                        xmlDoc = n.GetContractors("NIP", value);
                        break;
                    default:
                        xmlDoc = n.GetContractors("", "");
                        break;
                }

                var jsonText = JsonConvert.SerializeXmlNode(xmlDoc, Formatting.None, true);

                if (xmlDoc.ChildNodes.Count > 0 && xmlDoc.DocumentElement!.Name.ToUpper() == "ERROR")
                {
                    return new WelneVanShared.Models.PrivovioContractors { isError = true, Error = jsonText };
                }

                // Same text rewrite as in GetDocuments: single contractor objects become
                // one-element arrays before deserialization.
                jsonText = jsonText.Replace(":{", ":[{");
                jsonText = jsonText.Replace("}}", "}]}");

                var privovio = JsonConvert.DeserializeObject<WelneVanShared.Models.PrivovioContractors>(jsonText);
                if (privovio == null)
                    privovio = new PrivovioContractors { isError = false, Error = "", PrivovioContractorItems = new List<PrivovioContractor>() };
                if (privovio.PrivovioContractorItems == null)
                    privovio.PrivovioContractorItems = new List<PrivovioContractor>();

                int count = privovio.PrivovioContractorItems.Count;
                _logger.LogInformation("Optima GetContractors: zwrócono {Il} pozycji do klienta", count);

                if (isPrivovio) return privovio;
                return jsonText;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Optima GetContractors: wyjątek");
                if (isPrivovio) return new PrivovioContractors { isError = true, Error = ex.ToString() };
                return JsonConvert.SerializeObject(new ErrorDto("<error>Wystąpił wyjątek - patrz logi.</error>").getXmlDoc);
            }
        }

        /// <summary>
        /// Reads warehouses for the given id through the same path as GetContractors: error-root
        /// check, array rewrite, deserialization and empty-list fallback. It returns
        /// PrivovioWarehouses for PRIVOVIO URLs and JSON text otherwise.
        /// </summary>
        public object GetWarehouses(string url, string id)
        {
            Boolean isPrivovio = url.Contains("PRIVOVIO");
            try
            {
                System.Xml.XmlDocument xmlDoc = n.GetWarehouses(id);

                var jsonText = JsonConvert.SerializeXmlNode(xmlDoc, Formatting.None, true);

                if (xmlDoc.ChildNodes.Count > 0 && xmlDoc.DocumentElement!.Name.ToUpper() == "ERROR")
                {
                    return new WelneVanShared.Models.PrivovioWarehouses { isError = true, Error = jsonText };
                }

                jsonText = jsonText.Replace(":{", ":[{");
                jsonText = jsonText.Replace("}}", "}]}");

                var privovio = JsonConvert.DeserializeObject<WelneVanShared.Models.PrivovioWarehouses>(jsonText);
                if (privovio == null)
                    privovio = new PrivovioWarehouses { isError = false, Error = "", PrivovioWarehouseItems = new List<PrivovioWarehouse>() };
                if (privovio.PrivovioWarehouseItems == null)
                    privovio.PrivovioWarehouseItems = new List<PrivovioWarehouse>();

                int count = privovio.PrivovioWarehouseItems.Count;
                _logger.LogInformation("Optima GetWarehouses: zwrócono {Il} pozycji do klienta", count);

                if (isPrivovio) return privovio;
                return jsonText;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Optima GetWarehouses: wyjątek");
                if (isPrivovio) return new PrivovioWarehouses { isError = true, Error = ex.ToString(), PrivovioWarehouseItems = new List<PrivovioWarehouse>() };
                return JsonConvert.SerializeObject(new ErrorDto("<error>Wystąpił wyjątek - patrz logi.</error>").getXmlDoc);
            }
        }

        /// <summary>
        /// Runs the back end's database test and returns a text report. A failure is logged and
        /// appended as a line instead of being thrown.
        /// </summary>
        public string TestDb()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                sb.AppendLine("=== TEST POŁĄCZENIA Z BAZĄ ===");
                sb.AppendLine(n.TestDb());
                sb.AppendLine();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Optima TestDb: wyjątek");
                sb.AppendLine($"BŁĄD podczas testu: {ex.Message}");
            }

            return sb.ToString();
        }

        public List<string> GetAllowDocumentTypes()
        {
            // Takes the names of all DocumentTypes values and removes NONE, PC, MW, MP, MMW and
            // MMP, leaving the types offered to clients.
            List<string> result = new List<string>(Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList());
            result.RemoveAll(d => d == "NONE" || d == "PC" || d == "MW" || d == "MP" || d == "MMW" || d == "MMP");

            return result;
        }

        /// <summary>
        /// Normalizuje wartości obiektów do tablic JSON w odpowiedzi n.GetProducts.
        /// XML może zwracać dwa obiekty:
        /// 1. PrivovioProducts: {...} zamiast [{...}] - trzeba to naprawić
        /// 2. Info: {...} lub Info: {"Note": "..."} zamiast [{...}] lub [{"Note": "..."}]
        /// </summary>
        private static string NormalizeProductArrays(string js)
        {
            // If PrivovioProducts is absent, or parsing or rewriting throws, the input text is
            // returned unchanged.
            try
            {
                var root = JObject.Parse(js);
                
                // Normalizuj PrivovioProducts
                var np = root["PrivovioProducts"];
                if (np == null) return js;

                if (np is JObject singleObj)
                {
                    root["PrivovioProducts"] = new JArray { singleObj };
                    np = root["PrivovioProducts"];
                }

                // Dla każdego produktu w PrivovioProducts, normalizuj Info
                foreach (var product in np!)
                {
                    var info = product["Info"];
                    if (info is JObject infoObj)
                    {
                        product["Info"] = new JArray { infoObj };
                    }

                    // Normalizuj Note w Info
                    if (product["Info"] != null)
                    {
                        foreach (var infoItem in product["Info"]!)
                        {
                            var note = infoItem["Note"];
                            // A Note that is already an array is neither a JObject nor a JValue,
                            // so it is not wrapped a second time.
                            if (note is JObject || note is JValue)
                            {
                                infoItem["Note"] = new JArray { note };
                            }
                        }
                    }
                }

                // JObject.ToString writes indented JSON, so the result is reformatted as well as
                // normalized.
                return root.ToString();
            }
            catch
            {
                return js;
            }
        }
    }
}
