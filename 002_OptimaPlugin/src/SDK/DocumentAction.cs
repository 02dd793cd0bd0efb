// DocumentAction: writes product cards and documents (handlowo-magazynowe) into Comarch ERP Optima through
// its COM objects, late-bound through dynamic like Logowanie and Session. Object and property names marked
// "nie znaleziono w dokumentacji" were not found in the documentation at hand and follow the naming of the
// CDN.TraNag/TraElem columns used by OptimaService (TrN_NumerPelny -> NumerPelny, TrE_TwrKod -> TowarKod, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using WelneVanShared.Models;

namespace OptimaPlugin.SDK
{
    public class DocumentAction : Session
    {
        private readonly ILogger _log;

        // TrN_TypDokumentu for each kind Optima has. Rodzaj is the type * 1000 (302 -> 302000, 311 -> 311000,
        // as in the GetDocuments and ZnajdzArkuszAIP SQL). 301, 302 and 305-309 are the values that SQL uses.
        // 303 RW, 304 PW and 312 MM are not found in the documentation, so treat them as plausible values only.
        // PPR, INI, WPS, WWU and the other enum values have no matching kind in Optima and are refused by name.
        private static readonly Dictionary<DocumentTypes, int> TypyOptimy = new Dictionary<DocumentTypes, int>
        {
            { DocumentTypes.FZ, 301 }, { DocumentTypes.FS, 302 }, { DocumentTypes.RW, 303 }, { DocumentTypes.PW, 304 },
            { DocumentTypes.PA, 305 }, { DocumentTypes.WZ, 306 }, { DocumentTypes.PZ, 307 }, { DocumentTypes.ZK, 308 },
            { DocumentTypes.ZD, 309 }, { DocumentTypes.INW, 311 }, { DocumentTypes.MM, 312 }
        };

        // The cast is needed because a constructor initializer cannot be dispatched dynamically (CS1975).
        // dynamic is object at runtime, so the same value reaches Session.
        public DocumentAction(dynamic login, ILogger log) : base((object)login)
        {
            _log = log;
        }

        /// <summary>Zakłada kartę towaru; zwraca "OK" po zapisie, w przeciwnym razie powód.</summary>
        public string DodajNowyTowar(Product pr)
        {
            try
            {
                _log.LogInformation("Optima: dodaję towar Kod={Kod}, EAN={Ean}", pr.Symbol, pr.Barcode);
                dynamic towary = Sesja.CreateObject("CDN.Towary", null);
                dynamic towar = towary.AddNew(null);
                towar.Kod = pr.Symbol;
                towar.Nazwa = string.IsNullOrEmpty(pr.Name) ? pr.Symbol : pr.Name;
                towar.EAN = pr.Barcode ?? "";
                towar.JM = string.IsNullOrEmpty(pr.Jm) ? "SZT" : pr.Jm;
                // Cena zakupu: pozycja 1 cennika karty (nie znaleziono w dokumentacji). If the API refuses it,
                // the card is still saved without the price.
                try
                {
                    towar.Ceny.Item(1).WartoscNetto = Convert.ToDouble(pr.PriceZak);
                }
                catch (Exception cEx)
                {
                    _log.LogWarning("Optima: nie ustawiono ceny zakupu towaru {Kod} ({E})", pr.Symbol, cEx.Message);
                }
                Sesja.Save();
                _log.LogInformation("Optima: zapisano towar {Kod}", pr.Symbol);
                return "OK";
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Optima DodajNowyTowar: błąd zapisu towaru {Kod}. HResult=0x{HR:X8}", pr.Symbol, ex.HResult);
                return $"BŁĄD zapisu towaru '{pr.Symbol}': {ex.Message}";
            }
        }

        /// <summary>Zapisuje nowy dokument rodzaju d.DocType; klucz wyniku to flaga sukcesu, wartość to numer lub powód.</summary>
        public Dictionary<bool, string> DodajDokument(PrivovioDocument d)
        {
            try
            {
                if (!TypyOptimy.TryGetValue(d.DocType, out int typ))
                    return Wynik(false, $"BŁĄD: Optima nie ma rodzaju dokumentu dla typu {d.DocType}.");
                _log.LogInformation("Optima: tworzę dokument {Typ} w magazynie {Mag}, pozycji {Il}",
                    d.DocType, d.WarehouseId, d.PrivovioProducts?.Count ?? 0);

                dynamic dok = Sesja.CreateObject("CDN.DokumentyHaMag", null).AddNew(null);
                dok.TypDokumentu = typ;
                dok.Rodzaj = typ * 1000;
                // A document that is meant to change stock is approved at once. Otherwise it stays in the buffer.
                dok.Bufor = d.IsDocUpdateInWarehouse ? 0 : 1;
                // Prices arrive net for the purchase kinds and gross for the others, the same split GetProducts
                // makes. TypNB: 1 = netto, 2 = brutto (nie znaleziono w dokumentacji).
                dok.TypNB = (d.DocType == DocumentTypes.FZ || d.DocType == DocumentTypes.PZ
                             || d.DocType == DocumentTypes.WZ || d.DocType == DocumentTypes.INW) ? 1 : 2;
                dok.MagazynZrodlowyID = d.WarehouseId;
                if (d.DocType == DocumentTypes.MM)
                {
                    // For MM, ContractorId carries the target warehouse Id.
                    if (!int.TryParse(d.ContractorId, out int magDocelowy) || magDocelowy <= 0)
                        return Wynik(false, $"BŁĄD: dokument MM bez poprawnego magazynu docelowego ('{d.ContractorId}').");
                    dok.MagazynDocelowyID = magDocelowy;
                }
                else if (d.DocType != DocumentTypes.INW && !string.IsNullOrEmpty(d.ContractorId))
                {
                    dynamic knt = Znajdz("CDN.Kontrahenci", k => (string)k.Kod == d.ContractorId);
                    if (knt == null)
                        return Wynik(false, $"BŁĄD: nie znaleziono kontrahenta o kodzie '{d.ContractorId}'.");
                    dok.Podmiot = knt;
                }
                if (!string.IsNullOrEmpty(d.Uwagi)) dok.Opis = d.Uwagi;

                foreach (Product p in d.PrivovioProducts ?? new List<Product>())
                {
                    dynamic el = dok.Elementy.AddNew(null);
                    el.TowarKod = p.Symbol;
                    el.Ilosc = Convert.ToDouble(p.Quantity);
                    // A zero price leaves the price Optima proposes from the card.
                    if (p.Price > 0) el.CenaT = Convert.ToDouble(p.Price);
                }
                Sesja.Save();
                return Wynik(true, (string)dok.NumerPelny);
            }
            catch (Exception ex)
            {
                return Blad(ex, "DodajDokument", d.DocType.ToString());
            }
        }

        /// <summary>
        /// Wpisuje pozycje na istniejący arkusz inwentaryzacyjny AI (TrN_TrNID = trNId).
        /// Metoda 2: ilość wg spisu towaru jest zastępowana ilością przesłaną.
        /// Metoda 3: ilość przesłana jest dodawana do już spisanej, tak jak Optima sumuje arkusze pomocnicze AIP
        /// w arkuszu AI (pomoc.comarch.pl/optima: "Jak wykonać inwentaryzację z wykorzystaniem arkuszy pomocniczych").
        /// A product not yet on the sheet is added with the sent quantity under either method.
        /// </summary>
        public Dictionary<bool, string> DodajAIP(PrivovioDocument d, int trNId, int inwMethod)
        {
            try
            {
                if (inwMethod != 2 && inwMethod != 3)
                    return Wynik(false, $"BŁĄD: metoda inwentaryzacji {inwMethod} nie dopisuje do arkusza AI (tylko 2 lub 3).");
                dynamic ai = Znajdz("CDN.DokumentyHaMag", x => Convert.ToInt32(x.ID) == trNId);
                if (ai == null || Convert.ToInt32(ai.TypDokumentu) != 311)
                    return Wynik(false, $"BŁĄD: nie znaleziono arkusza inwentaryzacyjnego AI o Id {trNId}.");
                _log.LogInformation("Optima: arkusz {Nr}, metoda {M} ({Opis}), pozycji {Il}", (string)ai.NumerPelny,
                    inwMethod, inwMethod == 2 ? "zastąp ilość" : "dodaj ilość", d.PrivovioProducts?.Count ?? 0);

                foreach (Product p in d.PrivovioProducts ?? new List<Product>())
                {
                    dynamic el = null;
                    foreach (dynamic e in ai.Elementy)
                    {
                        if ((string)e.TowarKod == p.Symbol) { el = e; break; }
                    }
                    if (el == null)
                    {
                        el = ai.Elementy.AddNew(null);
                        el.TowarKod = p.Symbol;
                        el.Ilosc = Convert.ToDouble(p.Quantity);
                    }
                    else
                    {
                        decimal spisana = Convert.ToDecimal(el.Ilosc);
                        el.Ilosc = Convert.ToDouble(inwMethod == 2 ? p.Quantity : spisana + p.Quantity);
                    }
                }
                Sesja.Save();
                return Wynik(true, (string)ai.NumerPelny);
            }
            catch (Exception ex)
            {
                return Blad(ex, "DodajAIP", $"AI Id={trNId}");
            }
        }

        /// <summary>
        /// Kompletuje dokument d.Number z magazynu d.WarehouseId pozycjami (kod kreskowy + ilość).
        /// ZK (308) realizuje się wydaniem WZ, a ZD (309) przyjęciem PZ, na przesłane ilości i po cenach z zamówienia.
        /// Other kinds (FS, FZ, PA, WZ, PZ) have already moved stock. For them, settling means checking that each
        /// sent barcode is on the document with the same quantity. Nothing is written, and any differences are
        /// reported as the failure reason.
        /// </summary>
        public Dictionary<bool, string> Kompletuj(PrivovioDocument d)
        {
            try
            {
                dynamic zr = Znajdz("CDN.DokumentyHaMag", x => (string)x.NumerPelny == d.Number
                    && Convert.ToInt32(x.MagazynZrodlowyID) == d.WarehouseId && Convert.ToInt32(x.Bufor) == 0 && Convert.ToInt32(x.Anulowany) == 0);
                if (zr == null)
                    return Wynik(false, $"BŁĄD: nie znaleziono dokumentu '{d.Number}' w magazynie {d.WarehouseId}.");
                int typ = Convert.ToInt32(zr.TypDokumentu);
                _log.LogInformation("Optima: kompletacja {Nr} (typ {Typ}), pozycji {Il}", d.Number, typ, d.PrivovioProducts.Count);

                // Pairs each sent position with the position of the source document that has the same barcode
                // (or, when there are several barcodes, the same product code).
                var pary = new List<(Product p, dynamic el)>();
                var brak = new List<string>();
                foreach (Product p in d.PrivovioProducts)
                {
                    dynamic el = null;
                    foreach (dynamic e in zr.Elementy)
                    {
                        if ((string)e.TowarEAN == p.Barcode || (!string.IsNullOrEmpty(p.Symbol) && (string)e.TowarKod == p.Symbol))
                        { el = e; break; }
                    }
                    if (el == null) brak.Add(p.Barcode); else pary.Add((p, el));
                }
                if (brak.Count > 0)
                    return Wynik(false, $"BŁĄD: dokument {d.Number} nie zawiera pozycji o kodach: {string.Join(", ", brak)}.");

                if (typ == 308 || typ == 309)
                {
                    int typNowy = typ == 308 ? 306 : 307;
                    dynamic dok = Sesja.CreateObject("CDN.DokumentyHaMag", null).AddNew(null);
                    dok.TypDokumentu = typNowy;
                    dok.Rodzaj = typNowy * 1000;
                    dok.Bufor = 0;
                    dok.Podmiot = zr.Podmiot;
                    dok.MagazynZrodlowyID = zr.MagazynZrodlowyID;
                    dok.TypNB = zr.TypNB;
                    // Link to the order being realised (nie znaleziono w dokumentacji - plausible name).
                    dok.DokumentZrodlowyID = zr.ID;
                    dok.Opis = "Realizacja " + d.Number;
                    foreach (var (p, el) in pary.Where(x => x.p.Quantity > 0))
                    {
                        dynamic nowy = dok.Elementy.AddNew(null);
                        nowy.TowarKod = el.TowarKod;
                        nowy.Ilosc = Convert.ToDouble(p.Quantity);
                        nowy.CenaT = el.CenaT;
                    }
                    if (Convert.ToInt32(dok.Elementy.Count) == 0)
                        return Wynik(false, $"BŁĄD: brak ilości do realizacji zamówienia {d.Number}.");
                    Sesja.Save();
                    return Wynik(true, (string)dok.NumerPelny);
                }

                var roznice = pary.Where(x => Convert.ToDecimal(x.el.Ilosc) != x.p.Quantity)
                                  .Select(x => $"{x.p.Barcode}: {Convert.ToDecimal(x.el.Ilosc):0.##} <> {x.p.Quantity:0.##}")
                                  .ToList();
                if (roznice.Count > 0)
                    return Wynik(false, $"BŁĄD: różnice ilości na dokumencie {d.Number}: {string.Join("; ", roznice)}.");
                return Wynik(true, (string)zr.NumerPelny);
            }
            catch (Exception ex)
            {
                return Blad(ex, "Kompletuj", d.Number);
            }
        }

        // The record of a COM collection that meets the condition, or null. The values are compared here,
        // not put into a filter text of the collection.
        private dynamic Znajdz(string obiekt, Func<dynamic, bool> warunek)
        {
            foreach (dynamic rekord in Sesja.CreateObject(obiekt, null))
            {
                if (warunek(rekord)) return rekord;
            }
            _log.LogWarning("Optima: {Obiekt} - brak rekordu", obiekt);
            return null;
        }

        private Dictionary<bool, string> Wynik(bool ok, string msg)
        {
            if (ok) _log.LogInformation("Optima: zapisano dokument {Nr}", msg);
            else _log.LogError(msg);
            return new Dictionary<bool, string> { { ok, msg } };
        }

        private Dictionary<bool, string> Blad(Exception ex, string metoda, string czego)
        {
            _log.LogError(ex, "Optima {Metoda} ({Czego}): wyjątek {Type}. HResult=0x{HR:X8}. Inner: {Inner}",
                metoda, czego, ex.GetType().FullName, ex.HResult, ex.InnerException?.Message ?? "(brak)");
            return new Dictionary<bool, string> { { false, $"BŁĄD {metoda} ({czego}): {ex.Message} (HResult=0x{ex.HResult:X8})" } };
        }
    }
}
