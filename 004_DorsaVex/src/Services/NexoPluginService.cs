/*
 * Adapts plugin requests to NexoService calls and returns the results either as typed Privovio
 * objects or as JSON text. The constructor reads optional settings and initializes the injected
 * NexoService, so every later query runs against that configuration. ProcessDocument deserializes
 * a JSON body and sends it to document creation or completion, then returns the resulting message.
 * The four query methods share one pattern. Each picks a NexoService query from the key and
 * converts the XML result to JSON with the root element omitted. An ERROR root is reported as an
 * error object; otherwise the JSON is deserialized, with warehouses, contractors and documents
 * first having nested objects wrapped into arrays. Exceptions in the query methods become error
 * results instead of being rethrown.
 */
using Microsoft.Extensions.Options;
using NexoPlugin.Services;
using DorsaVex.Exceptions;
using DorsaVex.Interface;
using DorsaVex.Settings;
using WelneVanShared.Models;
using Newtonsoft.Json;
using System.Xml;

namespace DorsaVex.Services
{
    /// <summary>
    /// Serves the plugin interface over NexoService. Every query turns an XML result into either a
    /// typed Privovio object or a raw JSON string, depending on the caller.
    /// </summary>
    public class NexoPluginService : IPluginsServiceManager
    {
        #region DI
        /// <summary>
        /// Every query delegates here; it is initialized in the constructor, before any method on
        /// this instance can run.
        /// </summary>
        private readonly NexoService n;
        private readonly ConnectionPluginSettings connectionPluginSettings;

        /// <summary>
        /// Each optional CustomSettings key is checked with ContainsKey first, so a missing key
        /// never throws. The price list name falls back to "Podstawowy" and the other three fall
        /// back to empty strings before all are passed with the connection settings to Initialize.
        /// </summary>
        public NexoPluginService(ConnectionPluginSettings s, IOptions<CustomSettings> options, NexoService nexo)
        {
            n = nexo;

            var d = options.Value.Values;

            string nazwaCennika = d.ContainsKey("NazwaCennika") ? d["NazwaCennika"] : "Podstawowy";
            string nexoSDKPath = d.ContainsKey("NexoSDKPath") ? d["NexoSDKPath"] : "";
            string lok = d.ContainsKey("Lokalizacja") ? d["Lokalizacja"] : "";
            string kg = d.ContainsKey("KlienciGrupy") ? d["KlienciGrupy"] : "";

            n.Initialize(s.SqlServer, s.DataBase, s.SqlLogin, s.SqlPassword, s.UserLogin, s.UserPassword, nazwaCennika, nexoSDKPath, lok, kg);
        }
        #endregion

        #region implementacja
        /// <summary>
        /// Returns the NexoService database test result unchanged.
        /// </summary>
        public string TestDb() => n.DbTest();

        /// <summary>
        /// Two input cases throw rather than return: a null body throws NullBodyRequestException,
        /// and a body that deserializes to null, such as the JSON literal null, throws
        /// ObjectMappingException. A NONE document type also throws.
        /// </summary>
        public string ProcessDocument(string? requestBody)
        {
            if (requestBody == null)
            {
                throw new NullBodyRequestException($"Brak Request.Body");
            }

            PrivovioDocument? document = JsonConvert.DeserializeObject<PrivovioDocument?>(requestBody!);
            if (document == null)
            {
                throw new ObjectMappingException($"Błąd mapowania obiektu {nameof(PrivovioDocument)}.");
            }

            // Starts empty, so a document type matched by no case leaves it empty and the method
            // falls through to the unknown-error text.
            var r = new Dictionary<string, string>();
            switch (document!.ContentDocType)
            {
                case ContentDocumentType.NONE:
                    throw new ObjectMappingException($"Błąd typu dokumentu ({ContentDocumentType.NONE}).");
                case ContentDocumentType.NEW:
                    r = n.CreateDocument(document);
                    break;
                // COMPLETE and INCOMPLETE requests are both handled by CompleteDocument.
                case ContentDocumentType.COMPLETE:
                case ContentDocumentType.INCOMPLETE:
                    r = n.CompleteDocument(document);
                    break;
            }

            // When both keys are present, the OK message wins over the ERROR message.
            if (r.ContainsKey("OK"))
            {
                return r["OK"];
            }
            if (r.ContainsKey("ERROR"))
            {
                return r["ERROR"];
            }
            return "Nieznany błąd.";
        }

        /// <summary>
        /// Lists every DocumentTypes name except NONE, PC, MM, MW, MP, PWP and the Optima-only PPR,
        /// INI, WPS and WWU, which are not offered to callers.
        /// </summary>
        public List<string> GetAllowDocumentTypes()
        {
            // Names keep the enum's declaration order, and RemoveAll drops every match, so the
            // result holds only the remaining names in that order.
            var l = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList();
            l.RemoveAll(d => d == "NONE");
            l.RemoveAll(d => d == "PC");
            l.RemoveAll(d => d == "MM");
            l.RemoveAll(d => d == "MW");
            l.RemoveAll(d => d == "MP");
            l.RemoveAll(d => d == "PWP");
            l.RemoveAll(d => d == "PPR");
            l.RemoveAll(d => d == "INI");
            l.RemoveAll(d => d == "WPS");
            l.RemoveAll(d => d == "WWU");
            return l;
        }

        public object GetWarehouses(string url, string id)
        {
            // The check is case-sensitive, so only a URL containing the uppercase "PRIVOVIO" gets a
            // typed object back. Any other URL gets the JSON string.
            var fromNiviConfig = url.Contains("PRIVOVIO");

            try
            {
                // The id is passed through unchanged.
                var xmlDoc = n.GetWarehouses(id);
                // The third argument omits the root element, so the JSON holds the root's children
                // directly; for example <r><a>1</a></r> becomes {"a":"1"}.
                var json = JsonConvert.SerializeXmlNode(xmlDoc, Newtonsoft.Json.Formatting.None, true);

                // The ChildNodes check skips an empty document. A root named error in any letter
                // case is reported, with its JSON as the error text.
                if (xmlDoc.ChildNodes.Count > 0 && xmlDoc.DocumentElement!.Name.ToUpper() == "ERROR")
                {
                    return new PrivovioWarehouses() { isError = true, Error = json, PrivovioWarehouseItems = new List<PrivovioWarehouse>() };
                }

                // A plain text substitution that turns nested objects into one-item arrays so that
                // a single XML element can still fill a list property such as
                // PrivovioWarehouseItems. It applies to every occurrence in the text. For example
                // {"a":{"b":"1"}} becomes {"a":[{"b":"1"}}, then {"a":[{"b":"1"}]}.
                json = json.Replace(":{", ":[{");
                json = json.Replace("}}", "}]}");

                // A null result or a missing list is replaced with an empty, non-error object, so
                // typed callers always receive an item list.
                var p = JsonConvert.DeserializeObject<PrivovioWarehouses?>(json);
                if (p == null)
                {
                    p = new PrivovioWarehouses() { isError = false, Error = "", PrivovioWarehouseItems = new List<PrivovioWarehouse>() };
                }
                if (p.PrivovioWarehouseItems == null)
                {
                    p.PrivovioWarehouseItems = new List<PrivovioWarehouse>();
                }

                // Non-typed callers get the array-wrapped JSON, which is the same text that was
                // deserialized.
                if (fromNiviConfig == true)
                {
                    return p;
                }
                else
                {
                    return json;
                }
            }
            catch (Exception ex)
            {
                // Typed callers get the full exception text in Error. Others get a fixed message
                // wrapped in ErrorDto and serialized to JSON.
                if (fromNiviConfig == true)
                {
                    return new PrivovioWarehouses() { isError = true, Error = ex.ToString(), PrivovioWarehouseItems = new List<PrivovioWarehouse>() };
                }
                else
                {
                    return JsonConvert.SerializeObject(new ErrorDto($"<error>Wystąpił wyjątek - problem zapisany w logu.</error>").getXmlDoc);
                }
            }
        }

        /// <summary>
        /// Only the exact, case-sensitive keys NAME, SYMBOL and NIP pass value and type through.
        /// Any other key, including lower-case ones, runs the query with all three arguments empty.
        /// The conversion follows the same steps as GetWarehouses.
        /// </summary>
        public object GetContractors(string url, string key, string value, string type)
        {
            var fromNiviConfig = url.Contains("PRIVOVIO");

            try
            {
                XmlDocument xmlDoc;
                switch (key)
                {
                    case "NAME":
                        xmlDoc = n.GetContractors("NAME", value, type);
                        break;
                    case "SYMBOL":
                        xmlDoc = n.GetContractors("SYMBOL", value, type);
                        break;
                    case "NIP":
                        xmlDoc = n.GetContractors("NIP", value, type);
                        break;
                    default:
                        xmlDoc = n.GetContractors("", "", "");
                        break;
                };
                // Root omitted, error check on the root name, then array wrapping, as in
                // GetWarehouses.
                var json = JsonConvert.SerializeXmlNode(xmlDoc, Newtonsoft.Json.Formatting.None, true);

                if (xmlDoc.ChildNodes.Count > 0 && xmlDoc.DocumentElement!.Name.ToUpper() == "ERROR")
                {
                    return new PrivovioContractors() { isError = true, Error = json };
                }

                json = json.Replace(":{", ":[{");
                json = json.Replace("}}", "}]}");

                var p = JsonConvert.DeserializeObject<PrivovioContractors>(json);

                if (fromNiviConfig == true)
                {
                    return p!;
                }
                else
                {
                    return json;
                }
            }
            catch (Exception ex)
            {
                // The fromNiviConfig check is computed before the try block, so the catch can
                // still choose between the typed and the JSON error form.
                if (fromNiviConfig == true)
                {
                    return new PrivovioContractors() { isError = true, Error = ex.ToString() };
                }
                else
                {
                    return JsonConvert.SerializeObject(new ErrorDto($"<error>Wystąpił wyjątek - problem zapisany w logu.</error>").getXmlDoc);
                }
            }
        }

        /// <summary>
        /// value carries "type/search text", and the type is trimmed at its first dot. key selects
        /// the NexoService query, matched case-insensitively. fromNiviConfig is fixed to true, so
        /// the typed branches are taken.
        /// </summary>
        public object GetDocuments(string url, string key, string value)
        {
            bool fromNiviConfig = true;

            // A key with no value is treated as a document type. For example, key "FV" with value
            // "" becomes value "FV/" with key "ANYNUMBER", giving type "FV" and empty search text.
            // If key and value are both empty, value has no slash and the route error is returned.
            if (value == "" && key != "")
            {
                value = $"{key}/";
                key = "ANYNUMBER";
            }

            // Only the first slash splits; "FV.xml/12/2024" gives type "FV.xml" and search text
            // "12/2024".
            var p = value.IndexOf("/");
            if (p<0)
            {
                if (fromNiviConfig == true)
                {
                    return new PrivovioDocument() { isError = true, Error = "Route error." };
                }
                else
                {
                    return JsonConvert.SerializeObject(new ErrorDto("<error>Route error! (brak /)</error>").getXmlDoc);
                }
            }

            string type = value.Substring(0, p);
            value = value.Substring(p+1);

            p = type.IndexOf(".");
            // Requiring p > 0 keeps a type that starts with a dot whole. "FV.xml" becomes "FV".
            if (p>0)
            {
                type = type.Substring(0, p);
            }

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                switch (key.ToUpper())
                {
                    case "ANYNUMBER":
                        xmlDoc = n.GetDocuments("AnyNumber", value, type);
                        break;
                    case "ANYNUMBERORYG":
                        xmlDoc = n.GetDocuments("AnyNumberOryg", value, type);
                        break;
                    case "SHOW":
                        xmlDoc = n.GetDocuments("Show", value, type);
                        break;
                    case "SHOWIC":
                        xmlDoc = n.GetDocuments("SHOWIC", value, type);
                        break;
                    case "NUMBER":
                        xmlDoc = n.GetDocuments("Number", value, type);
                        break;
                    case "SUPERNUMBER":
                        xmlDoc = n.GetDocuments("SuperNumber", value, type);
                        break;
                    case "DATE":
                        xmlDoc = n.GetDocuments("Date", value, type);
                        break;
                    case "CONTRACTOR":
                        xmlDoc = n.GetDocuments("Contractor", value, type);
                        break;
                    // Unknown keys pass the type as the first argument, with an empty value and
                    // "-1" as the third argument.
                    default:
                        xmlDoc = n.GetDocuments(type, "", "-1");
                        break;
                };
                var json = JsonConvert.SerializeXmlNode(xmlDoc, Newtonsoft.Json.Formatting.None, true);

                if (xmlDoc.ChildNodes.Count > 0 && xmlDoc.DocumentElement!.Name.ToUpper() == "ERROR")
                {
                    return new PrivovioDocuments() { isError = true, Error = json };
                }

                json = json.Replace(":{", ":[{");
                json = json.Replace("}}", "}]}");

                PrivovioDocuments? l = new PrivovioDocuments();
                l.PrivovioDocumentItems = new List<PrivovioDocument>();
                object? o;

                // These keys return one document, so they deserialize as PrivovioDocument and are
                // wrapped into a one-item list below. All other keys deserialize as a
                // PrivovioDocuments list.
                switch (key.ToUpper())
                {
                    case "SHOW":
                    case "SHOWIC":
                    case "NUMBER":
                    case "SUPERNUMBER":
                        o = JsonConvert.DeserializeObject<PrivovioDocument>(json);
                        break;
                    default:
                        o = JsonConvert.DeserializeObject<PrivovioDocuments>(json);
                        break;
                }

                // A null o fails this type test, so l is set to null and is reported as no data
                // below.
                if (o! is PrivovioDocument)
                {
                    l.PrivovioDocumentItems.Add((PrivovioDocument)o);
                }
                else
                {
                    l = (PrivovioDocuments?)o;
                }

                if (fromNiviConfig == true)
                {
                    if (l == null)
                    {
                        // key here may already be the rewritten ANYNUMBER, so it is empty only
                        // when the caller sent an empty key with a value containing a slash. In
                        // that case the error comes back as a list object; otherwise it is a
                        // single document.
                        if (key == "")
                        {
                            return new PrivovioDocuments() { isError = true, Error = "Brak danych." };
                        }
                        else
                        {
                            return new PrivovioDocument() { isError = true, Error = "Brak danych." };
                        }
                    }
                    else
                    {
                        if (o! is PrivovioDocument)
                        {
                            // Single-document keys return the document itself rather than the
                            // one-item list built above.
                            return l!.PrivovioDocumentItems.First();
                        }
                        else
                        {
                            return l;
                        }
                    }
                }
                else
                {
                    return json;
                }
            }
            catch (Exception ex)
            {
                // Exceptions produce an error object carrying the full exception text.
                if (fromNiviConfig == true)
                {
                    return new PrivovioProduct() { isError = true, Error = ex.ToString() };
                }
                else
                {
                    return JsonConvert.SerializeObject(new ErrorDto($"<error>Wystąpił wyjątek - problem zapisany w logu.</error>").getXmlDoc);
                }
            }
        }


        public object GetProducts(string url, string key, string value)
        {
            // A caller counts as typed when the first or second URL segment, cut at its first dot,
            // is a DocumentTypes name or "PRIVOVIO". For example "PRIVOVIO.x/list" gives "PRIVOVIO" and so
            // counts as typed.
            var l = Enum.GetNames(typeof(DocumentTypes)).ToList();
            l.Add("PRIVOVIO");
            var u = url.Split('/').ToList();
            // A URL with fewer than two slash-separated segments returns the JSON error before the
            // caller kind is worked out.
            if (u.Count < 2)
            {
                return JsonConvert.SerializeObject(new ErrorDto("<error>Niewłaściwy adres URL.</error>").getXmlDoc);
            }


            var s1 = u[0].Split('.')[0];
            var s2 = u[1].Split('.')[0];

            // The comparison is case-sensitive. It runs before the try block so the catch can use
            // it.
            var fromNiviConfig = l.Contains(s2) || l.Contains(s1);
            // Only the second segment is passed on, dot part included; for example
            // "PRIVOVIO/FV.xml/x" sends "FV.xml".
            url = u[1];

            try
            {
                string warehouseId = "";
                string ean = "";
                string name = "";
                string symbol = "";
                XmlDocument xmlDoc;
                switch (key.ToUpper())
                {
                    // LOCATION is sent as a FROMNAME query with the same value.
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
                            // For example "12/590/1" gives warehouse "12" and EAN "590/1".
                            // Segments from the second on are rejoined with slashes, so a slash
                            // inside the search text survives. A value with no slash gives an
                            // empty EAN. Split always returns at least one element, so keys[0]
                            // exists.
                            List<string> keys = value.Split('/').ToList();
                            warehouseId = keys.Count() > 0 ? keys[0] : "";
                            ean = "";
                            int q = 0;
                            foreach (var v in keys)
                            {
                                q++;
                                if (q >= 2)
                                {
                                    ean = ean == "" ? v : $"{ean}/{v}";
                                }
                            }
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+EAN", warehouseId, ean);
                        }
                        break;
                    // Parsed the same way as the case above and sent to NexoService as
                    // WAREHOUSE+EAN.
                    case "WAREHOUSE+FROMEAN":
                        {
                            List<string> keys = value.Split('/').ToList();
                            warehouseId = keys.Count() > 0 ? keys[0] : "";
                            ean = "";
                            int q = 0;
                            foreach (var v in keys)
                            {
                                q++;
                                if (q >= 2)
                                {
                                    ean = ean == "" ? v : $"{ean}/{v}";
                                }
                            }
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+EAN", warehouseId, ean);
                        }
                        break;
                    // The same parsing, with the text after the warehouse segment sent as the
                    // name.
                    case "WAREHOUSE+FROMNAME":
                        {
                            List<string> keys = value.Split('/').ToList();
                            warehouseId = keys.Count() > 0 ? keys[0] : "";
                            name = "";
                            int q = 0;
                            foreach (var v in keys)
                            {
                                q++;
                                if (q >= 2)
                                {
                                    name = name == "" ? v : $"{name}/{v}";
                                }
                            }
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+FROMNAME", warehouseId, name);
                        }
                        break;
                    // The same parsing, with the text after the warehouse segment sent as the
                    // symbol.
                    case "WAREHOUSE+SYMBOL":
                        {
                            List<string> keys = value.Split('/').ToList();
                            warehouseId = keys.Count() > 0 ? keys[0] : "";
                            symbol = "";
                            int q = 0;
                            foreach (var v in keys)
                            {
                                q++;
                                if (q >= 2)
                                {
                                    symbol = symbol == "" ? v : $"{symbol}/{v}";
                                }
                            }
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+SYMBOL", warehouseId, symbol);
                        }
                        break;
                    // The first segment is the warehouse, and the text from the third segment on
                    // becomes the EAN. For example "12/7/590/1" sends warehouse "12" and EAN
                    // "590/1" as a WAREHOUSE+EAN query.
                    case "WAREHOUSE+CONTRACTOR+EAN":
                        {
                            List<string> keys = value.Split('/').ToList();
                            warehouseId = keys.Count() > 0 ? keys[0] : "";
                            var contractorId = keys.Count() > 1 ? keys[1] : "";
                            ean = "";
                            int q = 0;
                            foreach (var v in keys)
                            {
                                q++;
                                if (q >= 3)
                                {
                                    ean = ean == "" ? v : $"{ean}/{v}";
                                }
                            }
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+EAN", warehouseId, ean);
                        }
                        break;
                    // The same three-part layout as above, sent as a WAREHOUSE+FROMNAME query.
                    case "WAREHOUSE+CONTRACTOR+FROMNAME":
                        {
                            List<string> keys = value.Split('/').ToList();
                            warehouseId = keys.Count() > 0 ? keys[0] : "";
                            var contractorId = keys.Count() > 1 ? keys[1] : "";
                            name = "";
                            int q = 0;
                            foreach (var v in keys)
                            {
                                q++;
                                if (q >= 3)
                                {
                                    name = name == "" ? v : $"{name}/{v}";
                                }
                            }
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+FROMNAME", warehouseId, name);
                        }
                        break;
                    // The same three-part layout, sent as a WAREHOUSE+SYMBOL query.
                    case "WAREHOUSE+CONTRACTOR+SYMBOL":
                        {
                            List<string> keys = value.Split('/').ToList();
                            warehouseId = keys.Count() > 0 ? keys[0] : "";
                            var contractorId = keys.Count() > 1 ? keys[1] : "";
                            symbol = "";
                            int q = 0;
                            foreach (var v in keys)
                            {
                                q++;
                                if (q >= 3)
                                {
                                    symbol = symbol == "" ? v : $"{symbol}/{v}";
                                }
                            }
                            xmlDoc = n.GetProducts(url, "WAREHOUSE+SYMBOL", warehouseId, symbol);
                        }
                        break;
                    // Unknown keys query with the URL segment and empty key and values.
                    default:
                        xmlDoc = n.GetProducts(url, "", "", "");
                        break;
                };

                var json = JsonConvert.SerializeXmlNode(xmlDoc, Newtonsoft.Json.Formatting.None, true);

                // The error check uses the root name, as in the other queries.
                if (xmlDoc.ChildNodes.Count > 0 && xmlDoc.DocumentElement!.Name.ToUpper() == "ERROR")
                {
                    return new PrivovioProduct() { isError = true, Error = json };
                }

                // Unlike the other queries, product JSON is not wrapped into arrays before it is
                // deserialized into PrivovioProduct.
                var p = JsonConvert.DeserializeObject<PrivovioProduct>(json);

                // A null result or a missing product list is replaced with an empty, non-error
                // object, so typed callers always get a list.
                if (p == null)
                {
                    p = new PrivovioProduct() { isError = false, Error = "", PrivovioProducts = new List<Product>() } ;
                }
                if (p.PrivovioProducts == null)
                {
                    p.PrivovioProducts = new List<Product>();
                }
                if (fromNiviConfig == true)
                {
                    return p;
                }
                else
                {
                    return json;
                }
            }
            catch (Exception ex)
            {
                // Typed callers get the exception text with an empty product list. Others get the
                // fixed ErrorDto message as JSON.
                if (fromNiviConfig == true)
                {
                    return new PrivovioProduct() { isError = true, Error = ex.ToString(), PrivovioProducts = new List<Product>() };
                }
                else
                {
                    return JsonConvert.SerializeObject(new ErrorDto($"<error>Wystąpił wyjątek - problem zapisany w logu.</error>").getXmlDoc);
                }
            }
        }

        #endregion
    }
}
