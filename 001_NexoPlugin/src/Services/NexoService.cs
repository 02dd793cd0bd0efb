/*
 * Connects a mobile client's document and product model to a company database in two ways. Read
 * methods run hand-built SQL through one shared SqlConnection and return XML produced by SQL
 * Server's FOR XML. CreateDocument and CompleteDocument instead open an SDK handle (Uchwyt) per
 * call and build or settle logistics documents through the SDK. Initialize must run first, since
 * it fills both the SDK connection data and the SQL connection string that isDBopen lazily opens
 * and reuses. The two document entry points validate input, resolve configuration, warehouses and
 * contractor, then dispatch to one private method per document type, and every such method answers
 * with a one-entry dictionary keyed "OK" or "ERROR" holding a Polish message for the client.
 */
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using WelneVanShared.Helper;
using NexoPlugin;
using NexoPlugin.SDKModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ModelDanych = InsERT.Moria.ModelDanych;

namespace NexoPlugin.Services
{
    /// <summary>
    /// Instance state belongs to one object: the SDK connection data, the open SqlConnection and
    /// the last database error. The price list name, contractor groups and custom-field settings
    /// are static and shared by all instances, so the most recent Initialize call on any instance
    /// sets them for every one.
    /// </summary>
    public class NexoService
    {
        /// <summary>
        /// SDK connection settings built by Initialize; null until then, and every CreateDocument
        /// or CompleteDocument call passes it to the handle factory.
        /// </summary>
        private DaneDoUruchomieniaSfery danePolaczenia;
        private readonly ILogger<NexoService> _log;
        public NexoService(ILogger<NexoService> log) => _log = log;

        /// <summary>
        /// Creates a sales document from the configuration CreateDocument picked (the default VAT
        /// invoice) with deferred-execution status, so it is saved without being marked as
        /// executed. Each client product is looked up by symbol, and products with no matching
        /// assortment are skipped without any message, so the saved document can have fewer
        /// positions than the client sent.
        /// </summary>
        private Dictionary<string, string> CreateFS(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Podmiot kontrahent)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
            var dokumentySprzedazy = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentySprzedazy>();
            // Status defaults are read once and reused; Sprzedaz_OdlozoneWykonanie is the status
            // CompletionFS later replaces with Sprzedaz_WydanoWykonano.
            var statusyDokumentow = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IStatusyDokumentow>().DaneDomyslne;
            var podmioty = sfera.PodajObiektTypu<InsERT.Moria.Klienci.IPodmioty>();

            // The using block disposes the SDK document object after its number has been copied
            // into the result string, which is why result is declared outside the block and
            // returned after it.
            using (var nowyDokument = dokumentySprzedazy.Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                nowyDokument.Dane.Podmiot = kontrahent;
                nowyDokument.Dane.StatusDokumentu = statusyDokumentow.Sprzedaz_OdlozoneWykonanie;
                // Marks the note as coming from the mobile client without doubling the marker. A
                // null or empty note becomes "op.mobilna", a note "pilne" becomes "op.mobilna:
                // pilne", and a note that already contains "op.mobilna" anywhere is kept
                // unchanged. Every Create method repeats this rule.
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    // Looks up the assortment by exact symbol once per product; when several share
                    // a symbol, FirstOrDefault takes the first one the data source returns.
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        // Picks the unit of measure whose symbol equals the client's Jm. When none
                        // matches, including a null or empty Jm, the assortment's sales unit is
                        // used, so an unknown unit never stops the position from being added.
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        // Adds the position with the client's quantity in the chosen unit; no
                        // price is set here, so the position keeps what the SDK assigns.
                        nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    }
                }


                // Added only after all positions exist, so the immediate payment is created for
                // the amount the document has by then.
                nowyDokument.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

                // Zapisz reports success as a bool instead of throwing; the internal number is
                // read only after a successful save.
                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    // Builds the error text from the first validation entry only, concatenating
                    // its member error keys with no separator: keys "Magazyn" and "Podmiot" yield
                    // "MagazynPodmiot". An empty list, or a first entry without errors, leaves the
                    // text empty, so the message ends right after the colon. Every document method
                    // repeats this block.
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    // The ERROR value always starts with the fixed creation-failure prefix,
                    // followed by the possibly empty key list.
                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }

            // Both branches assign result inside the using block, so it is set on every path that
            // reaches this return.
            return result;
        }

        /// <summary>
        /// Settles a sales document found by its full internal signature: the client's Number must
        /// equal NumerWewnetrzny.PelnaSygnatura exactly. No new document is built; the existing one
        /// is reopened and its status switched to Sprzedaz_WydanoWykonano. The client's product
        /// list is not used here beyond the non-empty check in CompleteDocument.
        /// </summary>
        private Dictionary<string, string> CompletionFS(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera)
        {
            var dokumentySprzedazy = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentySprzedazy>();
            var numerDokumentu = doc.Number;

            // Scans all sales documents for the signature; FirstOrDefault returns null when none
            // matches, which the next check turns into an ERROR.
            InsERT.Moria.ModelDanych.DokumentDS dokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentySprzedazy>().Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == numerDokumentu).FirstOrDefault();

            if (dokument == null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": brak dokumentu." }
                };
            // A document that already has a linked document is refused, so completing the same
            // invoice a second time returns an error instead of changing it again.
            if (dokument.DokumentPowiazany != null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": wystawiono już dokument powiązany." }
                };

            var statusyDokumentow = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IStatusyDokumentow>();
            // Znajdz opens the stored entity for editing; using var keeps it open until the method
            // returns, after the save and the error read-out.
            using var deklaracja = dokumentySprzedazy.Znajdz(dokument);

            deklaracja.Dane.StatusDokumentu = statusyDokumentow.DaneDomyslne.Sprzedaz_WydanoWykonano;

            // The OK text is fixed and carries no document number.
            if (deklaracja.Zapisz())
            {
                return new Dictionary<string, string>() {
                    { "OK", "Sprzedaz_WydanoWykonano - Rozliczono dokumentem: WZ" }
                };
            }
            else
            {
                // Same first-entry, no-separator error read-out as in CreateFS, taken from the
                // reopened invoice.
                string errStr = "";
                var manualValidation = deklaracja.Bledy.ToList();
                if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                {
                    foreach (var err in manualValidation[0].MemberErrors)
                    {
                        errStr += err.Key.ToString();
                    }
                }
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd w rozliczeniu dokumentu: " + errStr}
                };
            }

        }

        /// <summary>
        /// Creates a purchase invoice. Unlike the sales path, a product whose symbol is unknown is
        /// created on the fly as a new goods item, so the invoice can carry items first seen on the
        /// mobile side. Every position starts from its record price, and only the newly created
        /// items also get the client's gross price.
        /// </summary>
        private Dictionary<string, string> CreateFZ(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Podmiot kontrahent)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
            var szablonyAsortymentu = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.ISzablonyAsortymentu>();
            var dokumentyZakupu = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu>();
            var podmioty = sfera.PodajObiektTypu<InsERT.Moria.Klienci.IPodmioty>();

            using (var nowyDokument = dokumentyZakupu.Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                nowyDokument.Dane.Podmiot = kontrahent;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    // Reset for every product; true only when this product's assortment was
                    // created in this iteration, which later decides whether the client price is
                    // applied.
                    bool mod = false;
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    // Only a missing item triggers creation; an existing symbol goes straight to
                    // the unit lookup below.
                    if (asortind == null)
                    {
                        bool err = false;
                        using (var asort = asortymenty.Utworz())
                        {
                            // The new item starts from the default goods template before any field
                            // is set, so the later assignments override template values.
                            asort.WypelnijNaPodstawieSzablonu(szablonyAsortymentu.DaneDomyslne.Towar);
                            // The symbol is generated by the SDK and captured before saving,
                            // because the saved record is found again by this symbol; the client's
                            // own Symbol is not stored on the new item.
                            asort.AutoSymbol();
                            asort.Dane.Nazwa = p.Name;
                            string newAsSym = asort.Dane.Symbol;

                            // dodaj kod kreskowy
                            var barCodeItem = new InsERT.Moria.ModelDanych.KodKreskowy();
                            // The client's barcode is the only barcode added to the base unit and
                            // is also made its primary one; CompletionPW later matches positions
                            // by exactly this primary barcode.
                            barCodeItem.Kod = p.Barcode;

                            asort.Dane.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Add(barCodeItem);
                            asort.Dane.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy = barCodeItem;

                            if (asort.Zapisz())
                            {
                                // Re-reads the saved item from the data set by its generated
                                // symbol so the position refers to the stored entity rather than
                                // the editing object.
                                var tmpListaAsortInd = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == newAsSym);
                                ModelDanych.Asortyment tmpasortind = tmpListaAsortInd.FirstOrDefault();
                                if (tmpasortind == null)
                                {
                                    err = true;
                                    // continue inside the using block still disposes the new-item
                                    // object before the loop moves on, and the product is dropped
                                    // from the document.
                                    continue;
                                }
                                else
                                {
                                    asortind = tmpasortind;
                                    mod = true;
                                }
                            }
                            else
                            {
                                err = true;
                            }
                            // Reached when saving the new item failed; the product is skipped and
                            // nothing about it reaches the result message.
                            if (err) continue;
                        }
                    }
                    // From here existing and newly created items share the same unit lookup and
                    // position code.
                    var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                    if (tmpJM == null)
                    {
                        tmpJM = asortind.JednostkaSprzedazy;
                    }
                    var pos = nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    // Every position's net price before discount is set to the record price
                    // (CenaEwidencyjna) reported for the new position.
                    pos.Cena.NettoPrzedRabatem = pos.CenaEwidencyjna;
                    // For a newly created item the client's Price is then written as the gross
                    // price before discount, after the net assignment; existing items keep only
                    // the record-based net price.
                    if (mod == true)
                    {
                        pos.Cena.BruttoPrzedRabatem = p.Price;
                    }
                }

                nowyDokument.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

                // The client's document number is stored as the external number, set after
                // positions and payment and before the save that validates the document.
                nowyDokument.Dane.NumerZewnetrzny = doc.Number;

                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }

                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Settles a purchase invoice by creating an external receipt (PZ) copied from it. The
        /// invoice is found by full internal signature and refused when missing or already linked
        /// to another document. Because the receipt is filled from the invoice, the client's
        /// quantities play no part.
        /// </summary>
        private Dictionary<string, string> CompletionFZ(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera)
        {

            var dokumentyZakupu = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu>();
            var numerDokumentu = doc.Number;

            InsERT.Moria.ModelDanych.DokumentDZ dokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu>().Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == numerDokumentu).FirstOrDefault();

            if (dokument == null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": brak dokumentu." }
                };
            if (dokument.DokumentPowiazany != null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": wystawiono już dokument powiązany." }
                };

            // Opened only to read its warehouse and contractor for the receipt; it is disposed
            // when the method returns.
            using var deklaracja = dokumentyZakupu.Znajdz(dokument);

            var konfiguracje = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>();
            // The receipt always uses the default external-receipt configuration, independent of
            // what CreateDocument would pick.
            var konfiguracjaPZ = konfiguracje.DaneDomyslne.PrzyjecieZewnetrzne;
            
            using (var nowyDokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne>().Utworz(konfiguracjaPZ))
            {

                // Fills the receipt from the invoice entity, passed as IObiektPowielalny, the type
                // WypelnijNaPodstawie takes.
                nowyDokument.WypelnijNaPodstawie((InsERT.Moria.IObiektPowielalny)dokument);
                // Warehouse and contractor are assigned after the fill, so these values from the
                // opened invoice are the ones saved.
                nowyDokument.Dane.Magazyn = deklaracja.Dane.Magazyn;
                nowyDokument.Dane.Podmiot = deklaracja.Dane.Podmiot;
                

                if (nowyDokument.Zapisz())
                {
                    // On success the message names the new receipt's number, not the invoice's.
                    return new Dictionary<string, string>() {
                        { "OK", "Rozliczono dokumentem " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }

                    return new Dictionary<string, string>() {
                        { "ERROR", "Błąd w rozliczeniu dokumentu: " + errStr}
                    };
                }
            }

        }

        /// <summary>
        /// Creates a stocktaking sheet for one warehouse with the client's counted quantities. It
        /// has no contractor and no payment, and its number comes from NumerSpisu instead of
        /// NumerWewnetrzny. Unknown symbols are skipped as in CreateFS.
        /// </summary>
        private Dictionary<string, string> CreateINW(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();

            // The sheet is created through the stocktaking service with the configuration
            // CreateDocument picked (SpisInwentaryzacyjny).
            using (var inwentaryzacja = sfera.PodajObiektTypu<InsERT.Moria.Inwentaryzacja.ISpisyInwentaryzacyjne>().Utworz(konf))
            {
                inwentaryzacja.Dane.Magazyn = magazyn;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    inwentaryzacja.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    inwentaryzacja.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        // Each position records the client's quantity in the chosen unit; no price
                        // is set.
                        inwentaryzacja.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    }
                }

                if (inwentaryzacja.Zapisz())
                {
                    // NumerSpisu holds the sheet's signature, the counterpart of NumerWewnetrzny
                    // on the other documents.
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + inwentaryzacja.Dane.NumerSpisu.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = inwentaryzacja.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Creates an inter-warehouse receipt as a one-step move, in which the receipt carries its
        /// linked issue document. The issue side (DokumentMMW) takes the source warehouse and the
        /// receipt itself the destination, so one save moves the goods from magazyn to magazynDo.
        /// </summary>
        private Dictionary<string, string> CreateMP(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Magazyn magazynDo)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();

            using (var nowyDokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaMiedzymagazynowe>().Utworz(konf))
            {
                // Must run before DokumentMMW is touched: it switches the receipt into the
                // one-step mode in which that linked issue document exists.
                nowyDokument.UtworzJakoPrzesuniecieJednokrokowe();
                // Source warehouse goes on the linked issue and destination on the receipt;
                // swapping them would reverse the move.
                nowyDokument.Dane.DokumentMMW.Magazyn = magazyn;
                nowyDokument.Dane.Magazyn = magazynDo;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        InsERT.Moria.ModelDanych.PozycjaDokumentu pos = nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                        // Positions are valued at their record price as net before discount, the
                        // same rule CreateMW and CreateZD use.
                        pos.Cena.NettoPrzedRabatem = pos.CenaEwidencyjna;
                    }
                }

                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Creates an inter-warehouse issue and then, in a second step, the matching receipt filled
        /// from it, so goods leave magazyn and arrive in magazynDo. A failed issue returns ERROR.
        /// Once the issue is saved the answer is OK even if the receipt fails, with the receipt's
        /// error keys appended to the text.
        /// </summary>
        private Dictionary<string, string> CreateMW(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Magazyn magazynDo)
        {
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
            var wydaniaMiedzymagazynowe = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IWydaniaMiedzymagazynowe>();

            using (var nowyDokument = wydaniaMiedzymagazynowe.Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                // The destination goes in MagazynDocelowy; the receipt built later takes it from
                // the saved issue.
                nowyDokument.Dane.MagazynDocelowy = magazynDo;

                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : "op.mobilna: " + doc.Uwagi;
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }
                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        InsERT.Moria.ModelDanych.PozycjaDokumentu pos = nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                        pos.Cena.NettoPrzedRabatem = pos.CenaEwidencyjna;
                    }
                }

                // result holds only the issue's success text; the dictionary is built at the end
                // so the receipt outcome can still be added to it.
                string result = "";
                int dokumentMMWId = 0;
                if (nowyDokument.Zapisz())
                {
                    // The Id of the saved issue is kept so the stored entity can be reloaded; if
                    // it stays 0 the receipt step is skipped and the issue alone is reported.
                    dokumentMMWId = nowyDokument.Dane.Id;
                    result = "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura;
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    return new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }


                if (dokumentMMWId != 0)
                {
                    string errStr = "";
                    // Reloads the issue from the data set by Id so WypelnijNaPodstawieMMW receives
                    // the stored entity rather than the editing object.
                    InsERT.Moria.ModelDanych.DokumentMMW inputMMdd = wydaniaMiedzymagazynowe.Dane.Wszystkie().Where(j => j.Id == dokumentMMWId).FirstOrDefault();
                    var konfiguracje = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>();
                    // The receipt uses the default inter-warehouse receipt configuration, not the
                    // one CreateDocument chose for the issue.
                    var konfiguracjaPM = konfiguracje.DaneDomyslne.PrzyjecieMiedzymagazynowe;
                    using (var nowyDokument2 = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaMiedzymagazynowe>().Utworz(konfiguracjaPM))
                    {

                        // Copies positions and warehouses from the issue into the receipt.
                        nowyDokument2.WypelnijNaPodstawieMMW(inputMMdd);
                        // The success branch is empty because the final return reports the issue
                        // number alone.
                        if (nowyDokument2.Zapisz())
                        {
                        }
                        else
                        {
                            var manualValidation = nowyDokument2.Bledy.ToList();
                            if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                            {
                                foreach (var err in manualValidation[0].MemberErrors)
                                {
                                    errStr += err.Key.ToString();
                                }
                            }
                            // Still keyed "OK": with issue text T and receipt error key "Magazyn",
                            // the value is T + " niezależnie od: Magazyn", telling the client the
                            // issue exists regardless of the failed receipt.
                            return new Dictionary<string, string>() {
                                { "OK", result + " niezależnie od: " + errStr}
                            };
                        }
                    }
                }
                return new Dictionary<string, string>() {
                    { "OK", result }
                };
            }

        }

        /// <summary>
        /// Creates a receipt (paragon) through the sales document service. It differs from CreateFS
        /// in its status, Sprzedaz_WydanoWykonano, so the sale counts as executed at once, and in
        /// allowing a null contractor for an anonymous receipt. CreateDocument chooses the plain or
        /// the named receipt configuration from ContractorId.
        /// </summary>
        private Dictionary<string, string> CreatePA(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Podmiot kontrahent)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
            var dokumentySprzedazy = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentySprzedazy>();
            var statusyDokumentow = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IStatusyDokumentow>().DaneDomyslne;
            var podmioty = sfera.PodajObiektTypu<InsERT.Moria.Klienci.IPodmioty>();

            using (var nowyDokument = dokumentySprzedazy.Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                // kontrahent is null when CreateDocument chose the anonymous receipt
                // configuration.
                nowyDokument.Dane.Podmiot = kontrahent;
                nowyDokument.Dane.StatusDokumentu = statusyDokumentow.Sprzedaz_WydanoWykonano;

                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    }
                }

                // Immediate payment for the document amount, added after the positions as in
                // CreateFS.
                nowyDokument.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }

                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Creates an internal receipt (PW) into one warehouse, creating unknown items the same way
        /// CreateFZ does. It has no contractor and no payment; CompletionPW later corrects its
        /// quantities by barcode.
        /// </summary>
        private Dictionary<string, string> CreatePW(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
            var szablonyAsortymentu = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.ISzablonyAsortymentu>();

            using (var nowyDokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzychodyWewnetrzne>().Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    // Marks a product created in this iteration; only such products get the
                    // client's gross price below.
                    bool mod = false;
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind == null)
                    {
                        bool err = false;
                        using (var asort = asortymenty.Utworz())
                        {
                            asort.WypelnijNaPodstawieSzablonu(szablonyAsortymentu.DaneDomyslne.Towar);
                            // Generated symbol captured before saving so the stored item can be
                            // looked up again.
                            asort.AutoSymbol();
                            asort.Dane.Nazwa = p.Name;
                            string newAsSym = asort.Dane.Symbol;

                            // dodaj kod kreskowy
                            var barCodeItem = new InsERT.Moria.ModelDanych.KodKreskowy();
                            // This barcode becomes the base unit's primary barcode, the key
                            // CompletionPW matches against.
                            barCodeItem.Kod = p.Barcode;

                            asort.Dane.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Add(barCodeItem);
                            asort.Dane.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy = barCodeItem;

                            if (asort.Zapisz())
                            {
                                var tmpListaAsortInd = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == newAsSym);
                                ModelDanych.Asortyment tmpasortind = tmpListaAsortInd.FirstOrDefault();
                                if (tmpasortind == null)
                                {
                                    err = true;
                                    // Moves to the next product; the using block still disposes
                                    // the new-item object.
                                    continue;
                                }
                                else
                                {
                                    asortind = tmpasortind;
                                    mod = true;
                                }
                            }
                            else
                            {
                                err = true;
                            }
                            // A failed save of the new item drops the product from the receipt
                            // without a message.
                            if (err) continue;
                        }
                    }
                    var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                    if (tmpJM == null)
                    {
                        tmpJM = asortind.JednostkaSprzedazy;
                    }
                    var posu = nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    // Net price before discount starts at the record price for every position.
                    posu.Cena.NettoPrzedRabatem = posu.CenaEwidencyjna;

                    if (mod == true)
                    {
                        // New items get the client's Price as gross before discount; this is the
                        // only place a client price enters this document.
                        posu.Cena.BruttoPrzedRabatem = p.Price;
                    }
                }
                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Settles an internal receipt in place: no document is created, the quantities on the
        /// existing PW are rewritten and it is saved again. Each stored position is matched to a
        /// client product by the primary barcode of the position's current assortment base unit.
        /// Unlike the other completions, it has no check for an already linked document.
        /// </summary>
        private Dictionary<string, string> CompletionPW(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera)
        {
            var dokumnetyPW = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzychodyWewnetrzne>();
            var numerDokumentu = doc.Number;

            // Found by exact full internal signature, as in the other completion methods.
            InsERT.Moria.ModelDanych.DokumentPW dokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzychodyWewnetrzne>().Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == numerDokumentu).FirstOrDefault();

            if (dokument == null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": brak dokumentu." }
                };

            // nowyDokument here is the reopened PW opened for editing, not a new document.
            using (var nowyDokument = dokumnetyPW.Znajdz(dokument))
            {

                foreach (InsERT.Moria.ModelDanych.PozycjaDokumentu poz in nowyDokument.Dane.Pozycje)
                {
                    // List.Find returns the first client product with that barcode, so later
                    // duplicates are ignored. Example: the client sends barcode B with Quantity 5,
                    // and the position whose item's primary barcode is B gets Ilosc 5.
                    WelneVanShared.Models.Product currentProduct = doc.PrivovioProducts.Find(t => t.Barcode == poz.AsortymentAktualny.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy.Kod);
                    if (currentProduct != null)
                    {
                        // Positions with no matching barcode keep their stored quantity.
                        poz.Ilosc = currentProduct.Quantity;
                        // The changed position is passed back to the SDK through
                        // AktualizujAsortyment after Ilosc is set and before the save.
                        nowyDokument.Pozycje.AktualizujAsortyment(poz);
                    }
                }
                if (nowyDokument.Zapisz())
                {
                    // The message names the same PW that was updated.
                    return new Dictionary<string, string>() {
                        { "OK", "Rozliczono dokumentem " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }

                    return new Dictionary<string, string>() {
                        { "ERROR", "Błąd w rozliczeniu dokumentu: " + errStr}
                    };
                }
            }
        }

        /// <summary>
        /// Creates an external receipt (PZ) from a supplier, creating unknown items on the fly as
        /// CreateFZ does. The client's document number is kept as the external number, and no
        /// payment is added. CompletionPZ later turns such a receipt into a purchase invoice.
        /// </summary>
        private Dictionary<string, string> CreatePZ(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Podmiot kontrahent)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
            var szablonyAsortymentu = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.ISzablonyAsortymentu>();

            using (var nowyDokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne>().Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                nowyDokument.Dane.Podmiot = kontrahent;
                nowyDokument.Dane.NumerZewnetrzny = doc.Number;
                // Receiver is set to "-", the same value CompletionZD sets on its receipt before
                // saving.
                nowyDokument.Dane.Odebral = "-";
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    bool mod = false;
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind == null)
                    {
                        bool err = false;
                        using (var asort = asortymenty.Utworz())
                        {
                            asort.WypelnijNaPodstawieSzablonu(szablonyAsortymentu.DaneDomyslne.Towar);
                            asort.AutoSymbol();
                            asort.Dane.Nazwa = p.Name;
                            string newAsSym = asort.Dane.Symbol;

                            // dodaj kod kreskowy
                            var barCodeItem = new InsERT.Moria.ModelDanych.KodKreskowy();
                            barCodeItem.Kod = p.Barcode;

                            asort.Dane.PodstawowaJednostkaMiaryAsortymentu.KodyKreskowe.Add(barCodeItem);
                            asort.Dane.PodstawowaJednostkaMiaryAsortymentu.PodstawowyKodKreskowy = barCodeItem;

                            if (asort.Zapisz())
                            {
                                var tmpListaAsortInd = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == newAsSym);
                                ModelDanych.Asortyment tmpasortind = tmpListaAsortInd.FirstOrDefault();
                                if (tmpasortind == null)
                                {
                                    err = true;
                                    continue;
                                }
                                else
                                {
                                    asortind = tmpasortind;
                                    mod = true;
                                }
                            }
                            else
                            {
                                err = true;
                            }
                            if (err) continue;
                        }
                    }
                    var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                    if (tmpJM == null)
                    {
                        tmpJM = asortind.JednostkaSprzedazy;
                    }
                    var pos = nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    pos.Cena.NettoPrzedRabatem = pos.CenaEwidencyjna;

                    // Only items created in this iteration get the client's gross price; existing
                    // items keep the record-price net set just above.
                    if (mod == true)
                    {
                        pos.Cena.BruttoPrzedRabatem = p.Price;
                    }
                }
                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Settles an external receipt by creating a purchase invoice from its positions and then
        /// deleting the receipt. The invoice takes the receipt's warehouse and contractor, uses the
        /// client's number as external number, and copies each position's quantity and net price
        /// after discount. The client's product list is not read.
        /// </summary>
        private Dictionary<string, string> CompletionPZ(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera)
        {
            var dokumnetyPZ = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne>();
            var numerDokumentu = doc.Number;

            InsERT.Moria.ModelDanych.DokumentPZ dokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne>().Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == numerDokumentu).FirstOrDefault();
            if (dokument == null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": brak dokumentu." }
                };

            // A receipt already linked to another document is refused, so it cannot be invoiced
            // twice.
            if (dokument.DokumentPowiazany != null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": wystawiono już dokument powiązany." }
                };

            using var deklaracja = dokumnetyPZ.Znajdz(dokument);

            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();

            var konfiguracje = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>();
            // Always the default purchase VAT invoice configuration.
            var konfiguracjaFZ = konfiguracje.DaneDomyslne.FakturaZakupuVAT;
            var dokumentyZakupu = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentyZakupu>();

            using (var nowyDokument = dokumentyZakupu.Utworz(konfiguracjaFZ))
            {
                // The invoice inherits warehouse and contractor from the opened receipt.
                nowyDokument.Dane.Magazyn = deklaracja.Dane.Magazyn;
                nowyDokument.Dane.Podmiot = deklaracja.Dane.Podmiot;
                nowyDokument.Dane.NumerZewnetrzny = doc.Number;
                // Here the note gets the prefix "kompletacja:" with no space and no mobile marker,
                // and an empty client note leaves the invoice note unset.
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = "kompletacja:" + doc.Uwagi;
                }

                // Positions are copied one by one instead of filled from the receipt; positions
                // whose current assortment is null are left out.
                foreach (var poz in deklaracja.Dane.Pozycje)
                {
                    var asortind = poz.AsortymentAktualny;
                    if (asortind != null)
                    {
                        // Quantity is copied unchanged, but the unit is always the item's sales
                        // unit rather than the receipt position's unit.
                        var pos = nowyDokument.Pozycje.Dodaj(asortind, poz.Ilosc, asortind.JednostkaSprzedazy);
                        // The receipt's net price after discount becomes the invoice's net price
                        // before discount: a receipt line at 10.00 net after discount yields an
                        // invoice line at 10.00 net before any invoice discount.
                        pos.Cena.NettoPrzedRabatem = poz.Cena.NettoPoRabacie;
                    }
                }

                // Immediate payment for the whole invoice amount, added after all positions.
                nowyDokument.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

                // && evaluates Usun only after the invoice has saved; a failed save leaves the
                // receipt in place and goes to the ERROR branch.
                if (nowyDokument.Zapisz() && deklaracja.Usun())
                {
                    return new Dictionary<string, string>() {
                    { "OK", "Rozliczono dokumentem " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    return new Dictionary<string, string>() {
                    { "ERROR", "Błąd w rozliczeniu dokumentu: " + errStr}
                };
                }
            }

        }

        /// <summary>
        /// Creates an internal issue (RW) from one warehouse with the client's quantities; a
        /// contractor is attached because CreateDocument resolves one for this type. No prices or
        /// payment are set.
        /// </summary>
        private Dictionary<string, string> CreateRW(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Podmiot kontrahent)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();
            var rozchodyWewnetrzne = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IRozchodyWewnetrzne>();

            using (var nowyDokument = rozchodyWewnetrzne.Utworz(konf))
            {
                // Warehouse and contractor are set before positions are added.
                nowyDokument.Dane.Magazyn = magazyn;
                nowyDokument.Dane.Podmiot = kontrahent;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        // Positions keep the client's quantity; no price is set here.
                        nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    }
                }

                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Creates an external issue (WZ) to a contractor with the client's quantities and no
        /// explicit prices or payment; CompletionWZ later invoices it.
        /// </summary>
        private Dictionary<string, string> CreateWZ(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Podmiot kontrahent)
        {
            var wydaniaZewnetrzne = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IWydaniaZewnetrzne>();
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();

            using (var nowyDokument = wydaniaZewnetrzne.Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                nowyDokument.Dane.Podmiot = kontrahent;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        // Same unit fallback and silent skipping of unknown symbols as in
                        // CreateFS.
                        nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    }
                }
                // The result is returned from inside the using block; the document object is still
                // disposed as the method leaves.
                if (nowyDokument.Zapisz())
                {
                    return new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }

                    return new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }

        }

        /// <summary>
        /// Settles an external issue by creating a sales VAT invoice from its positions and
        /// deleting the issue afterwards. The invoice takes warehouse and contractor from the issue
        /// and is saved with executed status, since the issue already recorded the goods leaving.
        /// </summary>
        private Dictionary<string, string> CompletionWZ(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera)
        {
            var dokumnetyWZ = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IWydaniaZewnetrzne>();
            var numerDokumentu = doc.Number;

            InsERT.Moria.ModelDanych.DokumentWZ dokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IWydaniaZewnetrzne>().Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == numerDokumentu).FirstOrDefault();
            if (dokument == null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": brak dokumentu." }
                };
            // An issue already linked to another document is refused.
            if (dokument.DokumentPowiazany != null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": wystawiono już dokument powiązany." }
                };
            using var deklaracja = dokumnetyWZ.Znajdz(dokument);

            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();

            var statusyDokumentow = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IStatusyDokumentow>().DaneDomyslne;

            var konfiguracje = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>();
            // Always the default VAT invoice configuration.
            var konfiguracjaFS = konfiguracje.DaneDomyslne.FakturaVAT;
            var dokumentySprzedazy = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IDokumentySprzedazy>();

            using (var nowyDokument = dokumentySprzedazy.Utworz(konfiguracjaFS))
            {
                nowyDokument.Dane.Magazyn = deklaracja.Dane.Magazyn;
                nowyDokument.Dane.Podmiot = deklaracja.Dane.Podmiot;
                nowyDokument.Dane.NumerZewnetrzny = doc.Number;
                // Executed status because the issue being replaced already recorded the goods
                // leaving.
                nowyDokument.Dane.StatusDokumentu = statusyDokumentow.Sprzedaz_WydanoWykonano;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    // Note rule as in CompletionPZ: only a non-empty client note is written, as
                    // "kompletacja:" followed by the note.
                    nowyDokument.Dane.Uwagi = "kompletacja:" + doc.Uwagi;
                }

                foreach (var poz in deklaracja.Dane.Pozycje)
                {
                    var asortind = poz.AsortymentAktualny;
                    if (asortind != null)
                    {
                        // Quantity comes from the issue position; the unit is always the item's
                        // sales unit.
                        var pos = nowyDokument.Pozycje.Dodaj(asortind, poz.Ilosc, asortind.JednostkaSprzedazy);
                        // Unlike CompletionPZ, the price is the new position's record price, not
                        // the price stored on the issue.
                        pos.Cena.NettoPrzedRabatem = pos.CenaEwidencyjna;
                    }
                }

                nowyDokument.Platnosci.DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu();

                // The issue is deleted only when the invoice saved, through the short-circuit &&.
                if (nowyDokument.Zapisz() && deklaracja.Usun())
                {
                    return new Dictionary<string, string>() {
                    { "OK", "Rozliczono dokumentem " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    return new Dictionary<string, string>() {
                    { "ERROR", "Błąd w rozliczeniu dokumentu: " + errStr}
                };
                }
            }

        }

        /// <summary>
        /// Creates an order to a supplier (ZD) with the client's number as external number and
        /// positions valued at record price. CompletionZD later receives goods against it.
        /// </summary>
        private Dictionary<string, string> CreateZD(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Podmiot kontrahent)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();

            using (var nowyDokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IZamowieniaDoDostawcow>().Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                nowyDokument.Dane.Podmiot = kontrahent;
                // The client's number is kept as external number.
                nowyDokument.Dane.NumerZewnetrzny = doc.Number;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        InsERT.Moria.ModelDanych.PozycjaDokumentu pos = nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                        // Net before discount from the record price of each position.
                        pos.Cena.NettoPrzedRabatem = pos.CenaEwidencyjna;
                    }
                }

                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }

                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Settles a supplier order by creating an external receipt filled from the order, refusing
        /// closed orders (Zamkniety). When the client marks its list as complete, receipt
        /// quantities are replaced by the client's counts, and order lines the client did not send
        /// are set to zero.
        /// </summary>
        private Dictionary<string, string> CompletionZD(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera)
        {
            var dokumnetyZD = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IZamowieniaDoDostawcow>();
            var numerDokumentu = doc.Number;
            // Matched by full internal signature; FirstOrDefault yields null when no order has
            // that number.
            var dokument = dokumnetyZD.Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == numerDokumentu).FirstOrDefault();
            if (dokument == null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": brak dokumentu." }
                };

            // A closed order cannot be received again, so the call ends with an ERROR instead of
            // creating another receipt.
            if (dokument.Zamkniety)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": dokument jest już zamkniety." }
                };

            using var deklaracja = dokumnetyZD.Znajdz(dokument);

            var konfiguracje = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>();
            var konfiguracjaPZ = konfiguracje.DaneDomyslne.PrzyjecieZewnetrzne;
            var przyjeciaZewnetrzne = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IPrzyjeciaZewnetrzne>();

            using (var nowyDokument = przyjeciaZewnetrzne.Utworz(konfiguracjaPZ))
            {
                // Fills the receipt from the order's positions and the order entity, which ties
                // the receipt to the order it settles.
                nowyDokument.WypelnijNaPodstawieZD(deklaracja.Dane.Pozycje, dokument);
                // Warehouse and contractor are assigned after the fill, so the order's values are
                // the ones saved.
                nowyDokument.Dane.Magazyn = deklaracja.Dane.Magazyn;
                nowyDokument.Dane.Podmiot = deklaracja.Dane.Podmiot;
                nowyDokument.Dane.Odebral = "-"; // bez tego kompletacja nie przechodzi - leci NULL error 619
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = "kompletacja:" + doc.Uwagi;
                }

                // Only a COMPLETE list overrides quantities; otherwise the receipt keeps the
                // quantities the fill produced from the order.
                if (doc.ContentDocType == WelneVanShared.Models.ContentDocumentType.COMPLETE)
                {
                    // Walks the receipt's filled positions, not the order's, so the overrides land
                    // on the document being saved.
                    foreach (var poz in nowyDokument.Dane.Pozycje)
                    {
                        // Matches by item symbol, not barcode, and Find takes the first client
                        // product with that symbol. Example: order lines X×10 and Y×4, with the
                        // client sending X×7, give receipt lines X×7 and Y×0.
                        var p = doc.PrivovioProducts.Find(i => i.Symbol == poz.AsortymentAktualny.Symbol);

                        if (p == null)
                        {
                            // Lines missing from the client list are zeroed rather than removed,
                            // so they stay on the receipt with quantity 0.
                            poz.Ilosc = 0;
                        }
                        else
                        {
                            poz.Ilosc = p.Quantity;
                        }
                    }
                }

                if (nowyDokument.Zapisz())
                {
                    return new Dictionary<string, string>() {
                        { "OK", "Rozliczono dokumentem PZ: " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    return new Dictionary<string, string>() {
                        { "ERROR", "Błąd w rozliczeniu dokumentu: " + errStr}
                    };
                }
            }

        }

        /// <summary>
        /// Creates an order from a customer (ZK) with the client's number as external number.
        /// Positions get the client's quantities only, with no price assigned. CompletionZK later
        /// issues goods against it.
        /// </summary>
        private Dictionary<string, string> CreateZK(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera, ModelDanych.Konfiguracja konf, ModelDanych.Magazyn magazyn, ModelDanych.Podmiot kontrahent)
        {
            Dictionary<string, string> result;
            var asortymenty = sfera.PodajObiektTypu<InsERT.Moria.Asortymenty.IAsortymenty>();

            using (var nowyDokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IZamowieniaOdKlientow>().Utworz(konf))
            {
                nowyDokument.Dane.Magazyn = magazyn;
                nowyDokument.Dane.Podmiot = kontrahent;
                // The client's number is stored as external number.
                nowyDokument.Dane.NumerZewnetrzny = doc.Number;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    nowyDokument.Dane.Uwagi = (doc.Uwagi.Contains("op.mobilna")) ? doc.Uwagi : $"op.mobilna: {doc.Uwagi}";
                }
                else
                {
                    nowyDokument.Dane.Uwagi = "op.mobilna";
                }

                foreach (WelneVanShared.Models.Product p in doc.PrivovioProducts)
                {
                    var tmpListaAsort = asortymenty.Dane.Wszystkie().Where(t => t.Symbol == p.Symbol);
                    ModelDanych.Asortyment asortind = tmpListaAsort.FirstOrDefault();
                    if (asortind != null)
                    {
                        var tmpJM = asortind.JednostkiMiar.Where(j => j.JednostkaMiary.Symbol == p.Jm).FirstOrDefault();
                        if (tmpJM == null)
                        {
                            tmpJM = asortind.JednostkaSprzedazy;
                        }
                        // No price is assigned; the position keeps what the SDK provides.
                        nowyDokument.Pozycje.Dodaj(asortind, p.Quantity, tmpJM);
                    }
                }

                if (nowyDokument.Zapisz())
                {
                    result = new Dictionary<string, string>() {
                        { "OK", "Utworzono dokument " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }

                    result = new Dictionary<string, string>() {
                        { "ERROR", "Błąd w tworzeniu dokumentu: " + errStr}
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Settles a customer order by creating an external issue filled from it, refusing closed
        /// orders. A COMPLETE client list sets issue quantities by symbol, with zero for lines the
        /// client did not send, as in CompletionZD.
        /// </summary>
        private Dictionary<string, string> CompletionZK(WelneVanShared.Models.PrivovioDocument doc, Uchwyt sfera)
        {
            var dokumnetyZK = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IZamowieniaOdKlientow>();
            var numerDokumentu = doc.Number;
            var dokument = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IZamowieniaOdKlientow>().Dane.Wszystkie().Where(n => n.NumerWewnetrzny.PelnaSygnatura == numerDokumentu).FirstOrDefault();
            if (dokument == null)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": brak dokumentu." }
                };

            // Closed orders are refused, as in CompletionZD.
            if (dokument.Zamkniety)
                return new Dictionary<string, string>() {
                    { "ERROR", "Błąd kompletacji dokumentu " + doc.Number + ": dokument jest już zamkniety." }
                };

            // The order is opened for editing; its Dokument and Pozycje feed the fill below.
            using var deklaracja = dokumnetyZK.Znajdz(dokument);

            var konfiguracje = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>();
            // Always the default external-issue configuration.
            var konfiguracjaWZ = konfiguracje.DaneDomyslne.WydanieZewnetrzne;
            var wydaniaZewnetrzne = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IWydaniaZewnetrzne>();

            using (var nowyDokument = wydaniaZewnetrzne.Utworz(konfiguracjaWZ))
            {
                // Fills the issue from the order's positions and document; warehouse and
                // contractor are assigned from the order after the fill, so those are the values
                // saved.
                nowyDokument.WypelnijNaPodstawieZK(deklaracja.Dane.Pozycje, deklaracja.Dokument);
                nowyDokument.Dane.Magazyn = deklaracja.Dane.Magazyn;
                nowyDokument.Dane.Podmiot = deklaracja.Dane.Podmiot;
                if (!String.IsNullOrEmpty(doc.Uwagi))
                {
                    // Note written only when the client sent one, with the "kompletacja:" prefix
                    // and no mobile marker.
                    nowyDokument.Dane.Uwagi = "kompletacja:" + doc.Uwagi;
                }
                if (doc.ContentDocType == WelneVanShared.Models.ContentDocumentType.COMPLETE)
                {
                    foreach (var poz in nowyDokument.Dane.Pozycje)
                    {
                        // Same symbol match and zeroing rule as CompletionZD: lines X×10 and Y×4
                        // with client X×7 give X×7 and Y×0.
                        var p = doc.PrivovioProducts.Find(i => i.Symbol == poz.AsortymentAktualny.Symbol);

                        if (p == null)
                        {
                            poz.Ilosc = 0;
                        }
                        else
                        {
                            poz.Ilosc = p.Quantity;
                        }
                    }
                }
                if (nowyDokument.Zapisz())
                {
                    return new Dictionary<string, string>() {
                        { "OK", "Rozliczono dokumentem " + nowyDokument.Dane.NumerWewnetrzny.PelnaSygnatura }
                    };
                }
                else
                {
                    string errStr = "";
                    var manualValidation = nowyDokument.Bledy.ToList();
                    if ((manualValidation.Count() > 0) && (manualValidation[0].HasErrors))
                    {
                        foreach (var err in manualValidation[0].MemberErrors)
                        {
                            errStr += err.Key.ToString();
                        }
                    }
                    return new Dictionary<string, string>() {
                        { "ERROR", "Błąd w rozliczeniu dokumentu: " + errStr}
                    };
                }
            }

        }

        // Zmienne metod NexoService

        private static string priceListName { get; set; }

        /// <summary>
        /// Number of the custom assortment field exposed as Additives; when empty the queries emit
        /// an empty Additives column, otherwise the value is spliced into the column name
        /// pw.PoleWlasne followed by the number.
        /// </summary>
        private static string? poleWlasneNrDef { get; set; } = "";

        /// <summary>
        /// Label put before the custom-field value in GetProducts, giving "label:value" in
        /// Additives.
        /// </summary>
        private static string? poleWlasneNameDef { get; set; } = "";

        /// <summary>
        /// Comma-separated contractor kinds or group names from Initialize; getKindOfContractors
        /// turns them into filter columns.
        /// </summary>
        private static string contractorTypeDefault { get; set; } = "";

        private static string sdkPath { get; set; }
        /// <summary>
        /// Shared connection used by every read method; isDBopen replaces it whenever it is not
        /// open.
        /// </summary>
        private SqlConnection sqlConn { get; set; }

        /// <summary>
        /// Built by Initialize; empty until then, so before Initialize isDBopen cannot open a
        /// connection and reports failure.
        /// </summary>
        private string sqlConnString = "";
        /// <summary>
        /// Short, client-facing text of the last connection failure; cleared on a successful open.
        /// </summary>
        private string _lastDbError = "";
        /// <summary>
        /// Full diagnostic text of the last connection failure, written only to the log.
        /// </summary>
        private string _lastDbErrorFull = "";

        /// <summary>
        /// Prepares both access paths to the same database: SDK connection data for document writes
        /// and a SQL connection string for reads. The database name is prefixed, so passing Firma
        /// targets Nexo_Firma on both paths. It also stores the price-list title and contractor
        /// group list in the static settings shared by all instances. No connection is opened here.
        /// </summary>
        public void Initialize(string serwer, string db, string sqlLogin, string sqlPass, string userLogin, string userPass, string cennik, string nexoSdk, string lokalizacja, string grupy)
        {
            db = "Nexo_" + db;
            danePolaczenia = new DaneDoUruchomieniaSfery
            {
                Serwer = serwer,
                Baza = db,
                LoginSql = sqlLogin,
                HasloSql = sqlPass,
                LoginNexo = userLogin,
                HasloNexo = userPass,
                Produkt = InsERT.Mox.Product.ProductId.Subiekt
            };

            // Null server, login or password are replaced by empty strings before going into the
            // builder; the catalog is the prefixed name.
            sqlConnString = new SqlConnectionStringBuilder { DataSource = serwer ?? "", UserID = sqlLogin ?? "", Password = sqlPass ?? "", InitialCatalog = db, Encrypt = false, TrustServerCertificate = true, PersistSecurityInfo = false }.ConnectionString;
            // Price-list title later bound to @cennik in GetProducts.
            priceListName = cennik;
            contractorTypeDefault = grupy;
        }

        /// <summary>
        /// Turns the last connection failure into an XML error answer for the read methods. The log
        /// gets the full diagnostic, or the short text when no full one exists, while the client
        /// sees the short text, or a generic message when none was recorded.
        /// </summary>
        private XmlDocument BladBazyXml(string metoda)
        {
            _log.LogError("Nexo {Metoda}: {Blad}", metoda, string.IsNullOrEmpty(_lastDbErrorFull) ? _lastDbError : _lastDbErrorFull);
            string msg = string.IsNullOrEmpty(_lastDbError) ? "Błąd połączenia z bazą" : _lastDbError;
            var errDoc = new XmlDocument();
            // Escapes XML special characters so the message loads as text: "a<b" becomes "a&lt;b"
            // inside the error element.
            string escaped = System.Security.SecurityElement.Escape(msg) ?? msg;
            // The result is a document with a single error root element holding the escaped
            // message.
            errDoc.LoadXml("<error>" + escaped + "</error>");
            return errDoc;
        }

        /// <summary>
        /// Returns whether the shared connection is usable, opening a new one when needed. An open
        /// connection is reused; any other state (never created, closed, broken) leads to disposing
        /// the old object and opening a fresh one. Failures are caught, stored in the two error
        /// fields and logged, so callers only ever see false.
        /// </summary>
        private bool isDBopen()
        {
            try
            {
                if (sqlConn != null && sqlConn.State == System.Data.ConnectionState.Open)
                    return true;

                // Disposes the previous, not-open connection before replacing it; the
                // null-conditional call covers the first use.
                sqlConn?.Dispose();
                sqlConn = new SqlConnection(sqlConnString);
                sqlConn.Open();
                // A successful open clears earlier errors so BladBazyXml does not report a stale
                // message.
                _lastDbError = "";
                _lastDbErrorFull = "";
                // Returns the state after Open instead of assuming success.
                return sqlConn.State == System.Data.ConnectionState.Open;
            }
            catch (SqlException ex)
            {
                // SqlHelper.ZdiagnozujSqlBlad turns the exception and connection string into a
                // short and a full description, stored in the fields as the comments beside them
                // say.
                var (short_, full) = SqlHelper.ZdiagnozujSqlBlad(ex, sqlConnString);
                _lastDbError = short_;     // do odpowiedzi klientowi
                _lastDbErrorFull = full;   // do logu (host/serwer/numer błędu)
                _log.LogError("Nexo DB: {Diag}", full);
                return false;
            }
            catch (Exception ex)
            {
                // Any non-SQL failure, such as an empty connection string before Initialize, gets
                // a generic short text and the exception message as the full one.
                _lastDbError = "Błąd SQL (połączenie)";
                _lastDbErrorFull = "Nieoczekiwany błąd: " + ex.Message;
                _log.LogError(ex, "Naxo DB: nieoczekiwany wyjątek");
                return false;
            }
        }

        /// <summary>
        /// Lists active contractors as XML, optionally filtered by name, symbol or tax number and
        /// by group. For NAME or SYMBOL searches with text, each row gets an Idx column with the
        /// position of the text in the field and rows are ordered by it, so matches at the start
        /// come first. Extra IsFiltrIdxN columns computed from the configured contractor kinds let
        /// the client filter locally.
        /// </summary>
        public XmlDocument GetContractors(string key = "", string arg = "", string contrType = "")
        {
            var items = new XmlDocument();
            // Without an open connection the answer is the error document from BladBazyXml, not an
            // empty list.
            if (!isDBopen())
                return BladBazyXml("GetContractors");

            // With isWhere false each entry's second item is a select-list column ending in ", ",
            // so the items can be concatenated straight in front of the fixed columns.
            var listaRodzajowKontrahentow = getKindOfContractors(false);
            string isFiltrIdx = "";
            string isWhere;

            foreach (var pair in listaRodzajowKontrahentow)
            {
                // Concatenates the fragments in configuration order, giving IsFiltrIdx1,
                // IsFiltrIdx2 and so on in the result.
                isFiltrIdx += pair.Item2;
            }

            // Base query for the default and NIP cases; left joins to address details and group
            // membership keep contractors without an address or group in the result.
            var s5a = "select ";
            var s5 = s5a + isFiltrIdx + @"p.Id as ContractorIdInWarehouse, 
                                    p.NazwaSkrocona as Name,
                                    p.NIP as NIP,
                                    (sz.Miejscowosc + ' '+ sz.KodPocztowy + ', ul.' + sz.Ulica) as Address,                                                                                                            
                                    p.Sygnatura_PelnaSygnatura as Symbol                                   
                                from ModelDanychContainer.Podmioty p
                                left join ModelDanychContainer.Adresy_AdresPodmiotu a on a.Podmiot_Id = p.Id
                                left join ModelDanychContainer.AdresySzczegoly sz on sz.Id = a.Id 
                                left join ModelDanychContainer.PodmiotGrupa pg on pg.Podmioty_Id = p.Id
                                left join ModelDanychContainer.Grupy g on g.Id = pg.Grupy_Id ";

            if (key.ToUpper() == "NAME" && arg != "")
            {
                // CHARINDEX gives the 1-based position of the search text, or 0 when absent:
                // searching "Kow" gives 5 for "Jan Kowal" and 1 for "Kowalski", so "Kowalski"
                // sorts first.
                s5a = "select CHARINDEX(@strname, p.NazwaSkrocona) as Idx, ";
                s5 = s5a + isFiltrIdx + @"p.Id as ContractorIdInWarehouse, 
                                    p.NazwaSkrocona as Name,
                                    p.NIP as NIP,
                                    (sz.Miejscowosc + ' '+ sz.KodPocztowy + ', ul.' + sz.Ulica) as Address,                                                                                                            
                                    p.Sygnatura_PelnaSygnatura as Symbol                                   
                                from ModelDanychContainer.Podmioty p
                                left join ModelDanychContainer.Adresy_AdresPodmiotu a on a.Podmiot_Id = p.Id
                                left join ModelDanychContainer.AdresySzczegoly sz on sz.Id = a.Id 
                                left join ModelDanychContainer.PodmiotGrupa pg on pg.Podmioty_Id = p.Id
                                left join ModelDanychContainer.Grupy g on g.Id = pg.Grupy_Id ";
            }
            // Same as the NAME branch but ranking by the position of the text in the full
            // signature.
            if (key.ToUpper() == "SYMBOL" && arg != "")
            {
                s5a = "select CHARINDEX(@strname, p.Sygnatura_PelnaSygnatura) as Idx, ";
                s5 = s5a + isFiltrIdx + @"p.Id as ContractorIdInWarehouse, 
                                    p.NazwaSkrocona as Name,
                                    p.NIP as NIP,
                                    (sz.Miejscowosc + ' '+ sz.KodPocztowy + ', ul.' + sz.Ulica) as Address,                                                                                                            
                                    p.Sygnatura_PelnaSygnatura as Symbol                                   
                                from ModelDanychContainer.Podmioty p
                                left join ModelDanychContainer.Adresy_AdresPodmiotu a on a.Podmiot_Id = p.Id
                                left join ModelDanychContainer.AdresySzczegoly sz on sz.Id = a.Id 
                                left join ModelDanychContainer.PodmiotGrupa pg on pg.Podmioty_Id = p.Id
                                left join ModelDanychContainer.Grupy g on g.Id = pg.Grupy_Id ";
            }
            // Only active contractors; a non-empty contrType also requires the group name to equal
            // it, bound as a parameter.
            if (contrType == "") { isWhere = @"where p.Aktywny = 1 "; }
            else { isWhere = @"where p.Aktywny = 1 and g.Nazwa = @contrType "; }
            string s55 = "";
            // This switch compares key as given, while the CHARINDEX branches above compare
            // key.ToUpper(); the LIKE filters and orderings here apply only to the exact
            // upper-case keys.
            switch (key)
            {
                case "NAME":
                    // Name contains the text anywhere, since the bound value is "%" + arg + "%".
                    isWhere += @"and p.NazwaSkrocona like @name ";
                    // With an empty arg no Idx column exists, so ordering uses the name alone;
                    // otherwise Idx comes first.
                    if (arg == "")
                        s55 = "order by p.NazwaSkrocona FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    else
                        s55 = "order by Idx, p.NazwaSkrocona FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                case "SYMBOL":
                    // Symbol contains the text anywhere.
                    isWhere += @"and p.Sygnatura_PelnaSygnatura like @symbol ";
                    if (arg == "")
                        s55 = "order by p.Sygnatura_PelnaSygnatura FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    else
                        s55 = "order by Idx, p.Sygnatura_PelnaSygnatura FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                case "NIP":
                    // Dashes and spaces are stripped from the stored tax number, which is then
                    // matched as a prefix: a stored "123-45" becomes "12345" and matches arg
                    // "123".
                    isWhere += @"and replace(replace(p.NIP, '-', ''), ' ', '') like @nip ";
                    s55 = "order by p.NIP FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
                default:
                    s55 = "order by p.NazwaSkrocona FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')";
                    break;
            }

            // Parameters are added only for clauses present in the text; @strname is bound for
            // both NAME and SYMBOL because each uses it in its own CHARINDEX.
            using (SqlCommand command = new(s5 + isWhere + s55, sqlConn))
            {
                if (key.ToUpper() == "NAME" && arg != "") { command.Parameters.AddWithValue("@strname", arg); }
                if (key.ToUpper() == "SYMBOL" && arg != "") { command.Parameters.AddWithValue("@strname", arg); }
                if (contrType != "") { command.Parameters.AddWithValue("@contrType", contrType); }
                switch (key)
                {
                    case "NAME": command.Parameters.AddWithValue("@name", "%" + arg + "%"); break;
                    case "SYMBOL": command.Parameters.AddWithValue("@symbol", "%" + arg + "%"); break;
                    // Tax number search uses only a trailing wildcard, matching the prefix rule in
                    // the WHERE clause.
                    case "NIP": command.Parameters.AddWithValue("@nip", arg + "%"); break;
                    default: break;
                }
                // FOR XML output can arrive split over several rows of one column, so all rows are
                // appended before parsing; an empty result leaves an empty XmlDocument.
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader != null)
                    {
                        StringBuilder output = new StringBuilder();
                        while (reader.Read())
                        {
                            output.Append(reader[0]);
                        }
                        string value = output.ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            // The FOR XML root element makes the concatenated text one well-formed
                            // document for LoadXml.
                            items.LoadXml(value);
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Returns a one-line status string for diagnostics: database name, connection state and
        /// the connection string without its password, plus a warehouse count as a test read when
        /// the connection opens.
        /// </summary>
        public string DbTest()
            {
                // Works on a copy of the connection string with Password removed, so the returned
                // text omits it.
                var polaczenie = new SqlConnectionStringBuilder(sqlConnString);
                polaczenie.Remove("Password");
                if (!isDBopen())
                    return $"baza:{sqlConn.Database}; stan:{sqlConn.State}; " +
                           $"connectionString:{polaczenie.ConnectionString}";

                using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM ModelDanychContainer.Magazyny", sqlConn);
                // COUNT(*) comes back as an int, hence the direct cast.
                int cnt = (int)cmd.ExecuteScalar();
                return $"baza:{sqlConn.Database}; stan:{sqlConn.State}; " +
                       $"testowy odczyt ilości magazynów: {cnt}; " +
                       $"connectionString:{polaczenie.ConnectionString}";
            }

        /// <summary>
        /// Returns all warehouses (Id and Name) ordered by Id as XML. ExecuteXmlReader streams the
        /// FOR XML result, and when Read finds nothing an empty document is returned.
        /// </summary>
        public XmlDocument GetWarehouses(string name)
        {
            var items = new XmlDocument();
            if (!isDBopen())
                return BladBazyXml("GetWarehouses");

            var s5 = @"SELECT 
                                    Id,
                                    Nazwa as Name
                                from ModelDanychContainer.Magazyny ";
            string isWhere = "";
            var s55 = "ORDER BY id FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')";

            using (SqlCommand command = new(s5 + isWhere + s55, sqlConn))
            {
                using (XmlReader reader = command.ExecuteXmlReader())
                {
                    if (reader.Read())
                    {
                        items.Load(reader);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Serves the client's document screens in two shapes. NUMBER, SHOW (and SHOWIC) and
        /// SUPERNUMBER return one document element with nested product lines for picking; the other
        /// keys return a list of settleable documents in one warehouse, newest first. Both come
        /// from FOR XML, and the detail shape is then reduced to one product node per position.
        /// </summary>
        public XmlDocument GetDocuments(string key = "", string val = "", string magazynId = "-1")
        {
            var items = new XmlDocument();
            // A key is accepted when it is a substring of any listed entry after upper-casing; the
            // empty entry and an empty key pass, so an empty key gives an unfiltered list.
            var filtrKey = new List<string>() { "", "SHOW", "SHOWIC", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "ANYNUMBERORYG", "CONTRACTOR", "DATE" };
            if (!filtrKey.Any(s => s.Contains(key.ToUpper())))
            {
                items.LoadXml("<error>Błędny argument url</error>");
                return items;
            }
            int magInt = 0;
            // The warehouse id must parse as a non-negative integer, so calling with the default
            // "-1" returns the error.
            if (!int.TryParse(magazynId, out magInt) || magInt < 0)
            {
                items.LoadXml("<error>Błędny argument url</error>");
                return items;
            }
            if (!isDBopen())
                return BladBazyXml("GetDocuments");

            // SHOWIC is served exactly like SHOW from here on.
            if (key.ToUpper() == "SHOWIC") { key = "SHOW"; }
            if (key.ToUpper() == "DATE")
            {
                // A short date string is padded with zeros to 8 characters, so a 6-character value
                // gets "00" appended to fit the yyyyMMdd text the DATE clause builds.
                if (val.Length < 8)
                {
                    // PadRight only adds characters; a value of 8 or more characters is used
                    // unchanged.
                    val = val.PadRight(8, '0');
                }
            }
            var s51 = ""; var s50 = ""; var s500 = "";
            bool onlyTerminalProducts = false;
            // Additives column for product lines: an empty string unless a custom field number is
            // configured.
            var poleWlasneDef = string.IsNullOrEmpty(poleWlasneNrDef) ? "'' as Additives " : $"pw.PoleWlasne{poleWlasneNrDef} as Additives ";

            if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
            {
                // Only the detail shape gets the product post-processing below.
                onlyTerminalProducts = true;
                // Detail query: DocType keeps the listed symbols and maps others to 'NONE'.
                // ProductsCount counts positions whose item has a barcode, and the nested
                // PrivovioProducts subquery lists one row per position and barcode, with Quantity
                // the position quantity minus everything already realized: 10 ordered with
                // realizations of 3 and 2 gives 5. Main is 1 when the row's unit is the one
                // holding the primary barcode.
                s51 = @"select 
	                            case 
	                              when d.Symbol in ('PZ', 'FZ', 'PW', 'WZ', 'FS', 'ZK', 'ZD') then d.Symbol
	                              else 'NONE'
	                            end as DocType,
                                case
                                  when d.Symbol in ('ZK', 'ZD') then 'False'
                                  else 'False'
                                end as AllowIncomplete,
                                d.MagazynId as WarehouseId,
	                            d.DataWprowadzenia as [Date],
	                            'NONE' as ContentDocType,
	                            d.NumerWewnetrzny_PelnaSygnatura as Number,	
	                            p.NIP as ContractorNIP,
	                            p.NazwaSkrocona as ContractorName,
	                            sz.Miejscowosc as ContractorCity,
                                'False' as IsDocUpdateInWarehouse,                                
                                (SELECT COUNT(*) from ModelDanychContainer.PozycjeDokumentu pd 
                                 left join ModelDanychContainer.Asortymenty aa on aa.Id = pd.AsortymentAktualnyId
                                 left join ModelDanychContainer.JednostkiMiarAsortymentow jaa on jaa.AsortymentPodstawowej_Id = aa.Id
                                 left join ModelDanychContainer.KodyKreskowe kka on kka.JednostkaMiaryAsortymentu_Id = jaa.Id
                                 where pd.Dokument_Id = d.id and kka.Kod is not null) as ProductsCount,
                                ( 
                                    select
                                      poz.Id,
                                      case
		                                    when poz.JednostkaMiaryAsId = kk.JednostkaMiaryAsortymentuZKodemPodstawowym_Id
		                                      then 1
		                                    else 0
		                                  end as Main,
                                      poz.Ilosc  - (select isnull(sum(rp.ilosc), 0) from ModelDanychContainer.RealizacjePozycji rp where rp.PozycjaRealizowanaId = poz.Id) as Quantity,                                      
                                      a.Nazwa as Name,
	                                  a.Symbol as Symbol,
                                      jmm.Symbol as Jm, 
	                                  'many' as [Description],	                                  
                                      poz.Cena_NettoPoRabacie as Price,
	                                  kk.Kod as Barcode, " + poleWlasneDef + @"
                                    from ModelDanychContainer.PozycjeDokumentu poz                                     
                                    left join ModelDanychContainer.Asortymenty a on a.Id = poz.AsortymentAktualnyId                                  
                                    left join ModelDanychContainer.JednostkiMiarAsortymentow ja on ja.Asortyment_Id = a.Id 
                                    left join ModelDanychContainer.JednostkiMiar jmm on jmm.Id = ja.JednostkaMiary_Id
                                    left join ModelDanychContainer.KodyKreskowe kk on kk.JednostkaMiaryAsortymentu_Id = ja.Id
                                    left join ModelDanychContainer.Asortymenty_PolaWlasneAsortyment pw on pw.Id = a.Id
                                    where poz.Dokument_Id = d.id and kk.Kod is not null
                                    FOR XML path('PrivovioProducts'), ELEMENTS, TYPE 
                                )
                             from ModelDanychContainer.Dokumenty d  
                             left join ModelDanychContainer.StatusyDokumentow sd on sd.Id = d.StatusDokumentuId
                             left join ModelDanychContainer.Podmioty p on d.PodmiotId = p.Id
                             left join ModelDanychContainer.Adresy_AdresPodmiotu a on a.Podmiot_Id = p.id
                             left join ModelDanychContainer.AdresySzczegoly sz on sz.Id = a.Id ";
                // Keeps only rows whose address has a PodmiotAdresuPodstawowego_Id, the same
                // condition the list shape applies inside its subquery.
                s50 = @"and isnull(a.PodmiotAdresuPodstawowego_Id, 0) > 0 ";
                // No root is added here: the single document element is itself the root.
                s500 = "ORDER BY d.id FOR XML path('PrivovioDocument')";
            }
            else
            {
                // List query wrapped in a derived table res so the computed DocType and ok columns
                // can be filtered in the outer WHERE. ok is 1 for open ZD and ZK orders, PZ and WZ
                // without a linked document, and FS rows below the SkutekMagazynowy limit written
                // in the query. ContentDocType is 'INCOMPLETE' for orders already referenced as
                // realized in DokumentDokument. PW is not in the DocType list here, so PW
                // documents never appear in the list.
                s51 = @"select * from (
                             select 
                                d.id as Id,
                                d.MagazynId as WarehouseId,
	                            case 
	                              when d.Symbol in ('PZ', 'FZ', 'WZ', 'FS', 'ZK', 'ZD') then d.Symbol
	                              else 'NONE'
	                            end as DocType,
                                case 
                                  when d.Symbol = 'ZD' and d.Zamkniety = 0 then 1
                                  when d.Symbol = 'ZK' and d.Zamkniety = 0 then 1     
                                  when d.Symbol = 'PZ' and isnull(d.Dokument_DokumentPowiazany_Id, 0) = 0 then 1
                                  when d.Symbol = 'WZ' and isnull(d.Dokument_DokumentPowiazany_Id, 0) = 0 then 1
                                  when d.Symbol = 'FS' and isnull(d.SkutekMagazynowy, 0) < 3 then 1
                                  else 0
                                end as ok,
	                            d.DataWprowadzenia as [Date],
                                case 
                                  when d.Symbol in ('ZK', 'ZD') and (select top 1 dd.DokumentyRealizowane_Id from ModelDanychContainer.DokumentDokument dd where dd.DokumentyRealizowane_Id = d.id) > 0 then 'INCOMPLETE' 
                                  else 'NONE'
                                end as ContentDocType,
	                            d.NumerWewnetrzny_PelnaSygnatura as Number,	
                                d.NumerZewnetrzny as NumberOryg,
	                            p.NIP as ContractorNIP,
	                            p.NazwaSkrocona as ContractorName,
	                            sz.Miejscowosc as ContractorCity,
                                'False' as IsDocUpdateInWarehouse,
	                            (select count(poz.Dokument_Id) from ModelDanychContainer.PozycjeDokumentu poz where poz.Dokument_Id = d.id) as ProductsCount
                             from ModelDanychContainer.Dokumenty d                              
                             left join ModelDanychContainer.StatusyDokumentow sd on sd.Id = d.StatusDokumentuId
                             left join ModelDanychContainer.Podmioty p on d.PodmiotId = p.Id
                             left join ModelDanychContainer.Adresy_AdresPodmiotu a on a.Podmiot_Id = p.id
                             left join ModelDanychContainer.AdresySzczegoly sz on sz.Id = a.Id
                             where isnull(a.PodmiotAdresuPodstawowego_Id, 0) > 0) res ";
                // Descending Id puts the most recently created documents first, under one
                // PrivovioDocuments root.
                s500 = "ORDER BY res.Id desc FOR XML path('PrivovioDocumentItems'), root('PrivovioDocuments')";
                // List rows are limited to the requested warehouse, known types and settleable
                // documents.
                s50 = @"and res.WarehouseId = @magazyn and res.DocType <> 'NONE' and res.ok = 1 ";
            }
            // "where 1=1" lets every filter below start with "and" whichever of them apply.
            var s55 = @"where 1=1 " + s50;
            switch (key.ToUpper())
            {
                // Number searches match anywhere in the internal or external number.
                case "ANYNUMBER": s55 += "and res.Number like @anynumber "; break;
                case "ANYNUMBERORYG": s55 += "and res.NumberOryg like @anynumberoryg "; break;
                // Contractor search matches anywhere in the short name.
                case "CONTRACTOR": s55 += "and res.ContractorName like @name "; break;
                // Converts the entry date to yyyyMMdd text and compares it as a string with @date,
                // keeping entries on or after the given day.
                case "DATE": s55 += "and replace(convert(varchar(10), res.Date, 126), '-', '') >= @date "; break;
                // The detail filters use the base table alias d because the detail query has no
                // res wrapper.
                case "SHOW": s55 += "and d.NumerWewnetrzny_PelnaSygnatura = @number "; break;
                case "NUMBER": s55 += "and d.NumerWewnetrzny_PelnaSygnatura = @number "; break;
                case "SUPERNUMBER": s55 += "and d.NumerWewnetrzny_PelnaSygnatura = @number "; break;
                default: break;
            }
            using (SqlCommand command = new(s51 + s55 + s500, sqlConn))
            {
                // @magazyn is bound for every key; the detail query does not reference it.
                command.Parameters.AddWithValue("@magazyn", magInt);
                switch (key.ToUpper())
                {
                    case "ANYNUMBERORYG": command.Parameters.AddWithValue("@anynumberoryg", "%" + val + "%"); break;
                    case "ANYNUMBER": command.Parameters.AddWithValue("@anynumber", "%" + val + "%"); break;
                    case "CONTRACTOR": command.Parameters.AddWithValue("@name", "%" + val + "%"); break;
                    // The date text is bound as given after padding, not parsed, so the comparison
                    // stays a plain string comparison.
                    case "DATE": command.Parameters.AddWithValue("@date", val); break;
                    case "SHOW": command.Parameters.AddWithValue("@number", val); break;
                    case "NUMBER": command.Parameters.AddWithValue("@number", val); break;
                    case "SUPERNUMBER": command.Parameters.AddWithValue("@number", val); break;
                    default: break;
                }
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader != null)
                    {
                        StringBuilder output = new StringBuilder();
                        while (reader.Read())
                        {
                            output.Append(reader[0]);
                        }
                        string value = output.ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            items.LoadXml(value);
                        }
                    }
                }
            }

            // Post-processing for the detail shape; product nodes are grouped by position Id,
            // which is what symbolItem holds despite its name.
            if (onlyTerminalProducts && items["PrivovioDocument"] != null)
            {
                var s5Product = items["PrivovioDocument"].SelectNodes("PrivovioProducts");
                // Maps each position Id to all its barcodes joined by '|', in the order the nodes
                // appear.
                var symbolDocCounter = new Dictionary<string, string>();
                foreach (XmlNode p in s5Product)
                {
                    // Id and Barcode are read through FirstChild.Value; the query gives both a
                    // value because rows without a barcode are excluded.
                    string symbolItem = p["Id"].FirstChild.Value;
                    string barItem = p["Barcode"].FirstChild.Value;
                    if (symbolDocCounter.ContainsKey(symbolItem))
                    {
                        symbolDocCounter[symbolItem] += "|" + barItem;
                    }
                    else
                    {
                        symbolDocCounter.Add(symbolItem, barItem);
                    }
                }
                // Writes the joined barcodes into every node's Description and appends ", *" to
                // the barcode when a position has more than one: barcodes A and B give Description
                // "A|B" and Barcode "A, *".
                foreach (XmlNode p in s5Product)
                {
                    string symbolItem = p["Id"].FirstChild.Value;
                    p["Description"].FirstChild.Value = symbolDocCounter[symbolItem];
                    // The number of pieces after the split tells whether the position has more
                    // than one barcode.
                    var liczPakiety = symbolDocCounter[symbolItem].Split('|').Count();
                    if (liczPakiety > 1)
                        p["Barcode"].FirstChild.Value = p["Barcode"].FirstChild.Value + ", *";
                }

                // Keeps, per position Id, the first node whose Main is "1"; a position with no
                // Main row loses all its nodes.
                var nodeToKeep = new List<int>();
                var idSymbolAlreadExist = new List<string>();
                var idx = 0;
                foreach (XmlNode p in s5Product)
                {
                    string symbolItem = p["Id"].FirstChild.Value;
                    if (p["Main"].FirstChild.Value == "1" && !idSymbolAlreadExist.Contains(symbolItem))
                    {
                        idSymbolAlreadExist.Add(symbolItem);
                        nodeToKeep.Add(idx);
                    }
                    idx++;
                }
                // Removes every node whose index was not recorded as kept; indexes refer to the
                // same node list built above.
                for (int i = s5Product.Count - 1; i >= 0; i--)
                {
                    if (!nodeToKeep.Contains(i))
                    {
                        s5Product[i].ParentNode.RemoveChild(s5Product[i]);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Looks up products as XML for the client's product screens, keyed by barcode, name,
        /// symbol and optionally warehouse. url names the document type being edited (its part
        /// before the first dot, so "WZ.x" gives WZ) and decides which price is returned. An inner
        /// query builds a row per barcode and stock row, and an outer query groups them and sums
        /// stock. When a warehouse-keyed search finds nothing, a second query without the warehouse
        /// filter and with zero stock runs instead.
        /// </summary>
        public XmlDocument GetProducts(string url, string key = "", string val1 = "", string val2 = "")
        {
            WelneVanShared.Models.DocumentTypes urlType = 0;
            // "PRIVOVIO" or a value that does not parse as a document type leaves urlType at 0;
            // the parse failure is swallowed.
            try
            {
                if (url.ToUpper() != "PRIVOVIO")
                {
                    url = url.Split('.')[0];
                    urlType = (WelneVanShared.Models.DocumentTypes)Enum.Parse(typeof(WelneVanShared.Models.DocumentTypes), url);
                }
            }
            catch
            {
            }
            var items = new XmlDocument();
            var filtrKey = new List<string>() { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL" };
            if (!filtrKey.Any(s => s.Contains(key.ToUpper())))
            {
                items.LoadXml("<error>Błędny argument url</error>");
                return items;
            }
            if (!isDBopen())
                return BladBazyXml("GetProducts");

            // Record price by default; for sales-side types the gross price from the configured
            // price list is returned instead, and WhatPrices names which one.
            string s1 = "a.CenaEwidencyjna as Price, "; 
            string s1b = "'CenyEw.' as WhatPrices, ";
            if (urlType == WelneVanShared.Models.DocumentTypes.WZ || urlType == WelneVanShared.Models.DocumentTypes.FS || urlType == WelneVanShared.Models.DocumentTypes.ZK ||
                urlType == WelneVanShared.Models.DocumentTypes.PA)
            {
                // Sales types (WZ, FS, ZK, PA) read the gross price of the configured price list's
                // position.
                s1 = "pc.CenaBrutto as Price, ";
                s1b = "'CenySprz.Brutto' as WhatPrices, ";
            }
            var s2 = "";
            // Without a warehouse key each product gets an Info element with one entry per
            // warehouse: available quantity, reserved quantity, and minimum and optimum levels.
            // str(x, 10, 2) right-aligns to 10 characters with 2 decimals, so 5 becomes "
            // 5.00", and " (jp)" marks rows from an additional barcode.
            if (!key.ToUpper().Contains("WAREHOUSE"))
            {
                s2 = @"(
select
  (select mm.Nazwa + '|' + str(isnull(ss.IloscDostepna, 0), 10, 2) + ' ' + jm.Symbol + IIF(s.IsAdditionalBarcode = 'True', ' (jp)', '')
  from [ModelDanychContainer].[StanyMagazynowe] ss 
  left join [ModelDanychContainer].[JednostkiMiarAsortymentow] jma on jma.Id = s.Id
  left join [ModelDanychContainer].[JednostkiMiar] jm on jm.Id = jma.JednostkaMiary_Id
  where ss.Magazyn_Id = mm.Id and ss.Asortyment_Id = s.Id
  FOR XML path('Note'), ELEMENTS, TYPE),

  (select 'Zarezerwowane:|' + str(ss.IloscZadysponowana + ss.IloscZarezerwowanaDostawowo + ss.IloscZarezerwowanaIlosciowo, 10, 2) + ' ' + jm.Symbol + IIF(s.IsAdditionalBarcode = 'True', ' (jp)', '')
  from [ModelDanychContainer].[StanyMagazynowe] ss 
  left join [ModelDanychContainer].[JednostkiMiarAsortymentow] jma on jma.Id = s.Id
  left join [ModelDanychContainer].[JednostkiMiar] jm on jm.Id = jma.JednostkaMiary_Id
  where ss.Magazyn_Id = mm.Id and ss.Asortyment_Id = s.Id
  FOR XML path('Note'), ELEMENTS, TYPE),
  
  (select 'StanMin:' + str(isnull(z.StanMinimalny, 0), 10, 2) + ' ' + jm.Symbol + '|StanOpt:' + str(isnull(z.StanOptymalny, 0), 10, 2) + ' ' + jm.Symbol
  from [ModelDanychContainer].[StanWMagazynieZakresy] z 
  left join [ModelDanychContainer].[JednostkiMiarAsortymentow] jma on jma.Id = s.Id
  left join [ModelDanychContainer].[JednostkiMiar] jm on jm.Id = jma.JednostkaMiary_Id
  where z.Magazyn_Id = mm.Id and z.Asortyment_Id = s.Id
  FOR XML path('Note'), ELEMENTS, TYPE)
from [ModelDanychContainer].[Magazyny] mm 
FOR XML path('Info'), ELEMENTS, TYPE
), ";
            }
            // With a custom field configured, Additives becomes "label:value"; label and field
            // number are spliced into the SQL text.
            var poleWlasneDef = string.IsNullOrEmpty(poleWlasneNrDef) ? "'' as Additives, " : $"'{poleWlasneNameDef}:' + pw.PoleWlasne{poleWlasneNrDef} as Additives, " ;
            // Inner query: one row per barcode, joined to its unit, item, VAT rate, price-list
            // position, stock per warehouse and unit converter, limited to the price list whose
            // title equals @cennik. IsAdditionalBarcode is 'True' when the unit is not linked as
            // base or the barcode is not the primary one, and Description then shows a primary
            // barcode looked up by the unit's item. Vat is the rate times 100, so 0.23 becomes 23;
            // QuantityTimes is the converter factor or 0.
            var s20 =
                @"select
                                a.Id as Id,
                                a.Nazwa as Name,
	                            a.Symbol as Symbol,
                                'False' as IsProductBatch,
                                case 
		  						  when isnull(ja.AsortymentPodstawowej_Id, -1) = -1 or isnull(kk.JednostkaMiaryAsortymentuZKodemPodstawowym_Id, -1) = -1 then 'True'
								  else 'False'
								end as IsAdditionalBarcode,
                                isnull(prz.LiczbaJednostkiNadrzednej, 0) as QuantityTimes,
                                case 
		  						  when isnull(ja.AsortymentPodstawowej_Id, -1) = -1 or isnull(kk.JednostkaMiaryAsortymentuZKodemPodstawowym_Id, -1) = -1 then (select tmp.Kod from [ModelDanychContainer].[KodyKreskowe] tmp where tmp.JednostkaMiaryAsortymentuZKodemPodstawowym_Id = ja.Asortyment_Id)
								  else a.Opis
								end as [Description], " + s1 +  s1b + poleWlasneDef + 
    @"a.CenaEwidencyjna as PriceZak,
                                pc.CenaBrutto as PriceSp,
	                            kk.Kod as Barcode,
                                jm.Symbol as Jm,                            
                                stv.Stawka * 100 as Vat,
                                m.Id as mag,
	                            sm.IloscDostepna as WarehouseState
                             from [ModelDanychContainer].[KodyKreskowe] kk
                             left join [ModelDanychContainer].[JednostkiMiarAsortymentow] ja on kk.JednostkaMiaryAsortymentu_Id = ja.Id 
                             left join [ModelDanychContainer].[Asortymenty] a on ja.Asortyment_Id = a.Id
                             left join [ModelDanychContainer].[StawkiVat] stv on stv.Id = a.StawkaVatSprzedaz_Id
                             left join [ModelDanychContainer].[JednostkiMiar] jm on jm.Id = ja.JednostkaMiary_Id
                             left join [ModelDanychContainer].[PozycjeCennika] pc on pc.Asortyment_Id = a.Id
                             left join [ModelDanychContainer].[Cenniki] cenniki on cenniki.Id = pc.Cennik_Id
                             left join [ModelDanychContainer].[StanyMagazynowe] sm on sm.Asortyment_Id = a.Id
                             left join [ModelDanychContainer].[Magazyny] m on m.Id = sm.Magazyn_Id
                             left join [ModelDanychContainer].[Asortymenty_PolaWlasneAsortyment] pw on pw.Id = a.Id
                             left join [ModelDanychContainer].[PrzelicznikiJednostekMiarAsortymentu] prz on prz.JednostkaPodrzedna_Id = ja.Id
                             where cenniki.Tytul = @cennik ";

            // Outer filters refer to the inner query's column aliases through s.
            var s5 = "where 1=1 ";
            if (key.ToUpper().Contains("FROMNAME")) { s5 += "and s.Name like @name "; }
            if (key.ToUpper().Contains("SYMBOL")) { s5 += "and s.Symbol like @symbol "; }
            // The warehouse filter is not applied for PW, so internal receipts see and sum every
            // warehouse's stock rows.
            if (key.ToUpper().Contains("WAREHOUSE") && urlType != WelneVanShared.Models.DocumentTypes.PW)
            {
                // "or s.mag is null" keeps products with no stock row at all.
                s5 += "and (s.mag = @mag or s.mag is null) ";
            }
            // FROMEAN matches barcodes by prefix; EAN and WAREHOUSE+EAN need the exact barcode.
            if (key.ToUpper().Contains("EAN"))
            {
                if (key.ToUpper() == "FROMEAN")
                { s5 += "and s.Barcode like @ean "; }
                else
                { s5 += "and s.Barcode = @ean "; }
            }
            //WMS begin
            var s55 = "order by s.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";


            // With search text, rows are ordered by the position of the text first, so names or
            // symbols starting with it lead.
            if (key.ToUpper() == "FROMNAME" && val1 != "" || key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != "")
            {
                s55 = "order by idx, s.Name FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            }
            if (key.ToUpper() == "SYMBOL" && val1 != "" || key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != "")
            {
                s55 = "order by idx, s.Symbol FOR XML path('PrivovioProducts'), root('PrivovioProduct')";
            }
            //WMS end

            //WMS - dodambym INDEX aby da się go sortować w select
            var s1a = "select 0 as idx, ";
            if (key.ToUpper() == "FROMNAME" && val1 != "" || key.ToUpper() == "WAREHOUSE+FROMNAME" && val2 != "")
            {
                // Adds idx for ranking; the parameter binding below supplies @strname from val1 or
                // val2 to match.
                s1a = "select CHARINDEX(@strname, s.Name) as idx, ";
            }
            else if (key.ToUpper() == "SYMBOL" && val1 != "" || key.ToUpper() == "WAREHOUSE+SYMBOL" && val2 != "")
            {
                s1a = "select CHARINDEX(@strname, s.Symbol) as idx, ";
            }

            // Main query: groups the inner rows per product and barcode and sums WarehouseState
            // over the stock rows the filters left.
            var s1x = s1a + s2 + "s.Id, s.Barcode, s.Symbol, s.Name, sum(s.WarehouseState) as WarehouseState, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.Additives, s.IsProductBatch from (" + s20 + ") as s " + s5 + @"group by s.Id, s.Barcode, s.Symbol, s.Name, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.Additives, s.IsProductBatch ";

            // Fallback query text kept in s1a: same grouping, WarehouseState fixed at 0 and the
            // warehouse clause removed, so a product with no stock in the chosen warehouse can
            // still be found.
            s1a = s1a + s2 + "s.Id, s.Barcode, s.Symbol, s.Name, 0 as WarehouseState, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.Additives, s.IsProductBatch from (" + s20 + ") as s " + s5.Replace("and (s.mag = @mag or s.mag is null) ", "") + @"group by s.Id, s.Barcode, s.Symbol, s.Name, s.Price, s.Description, s.IsAdditionalBarcode, s.QuantityTimes, s.Jm, s.Vat, s.PriceZak, s.PriceSp, s.WhatPrices, s.Additives, s.IsProductBatch ";

            using (SqlCommand command = new(s1x + s55, sqlConn))
            {
                // Longer timeout to allow for the nested per-warehouse subqueries.
                command.CommandTimeout = 60;
                command.Parameters.AddWithValue("@cennik", priceListName ?? "");
                // @strname comes from val1 for the plain name and symbol keys and from val2 for
                // warehouse keys, where val1 holds the warehouse.
                if (key.ToUpper() == "FROMNAME" || key.ToUpper() == "SYMBOL")
                {
                    if (val1 != "") { command.Parameters.AddWithValue("@strname", val1); }
                }
                if (key.ToUpper() == "WAREHOUSE+FROMNAME" || key.ToUpper() == "WAREHOUSE+SYMBOL")
                {
                    if (val2 != "") { command.Parameters.AddWithValue("@strname", val2); }
                }
                switch (key.ToUpper())
                {
                    case "FROMNAME": command.Parameters.AddWithValue("@name", "%" + val1 + "%"); break;
                    case "SYMBOL": command.Parameters.AddWithValue("@symbol", "%" + val1 + "%"); break;
                    case "WAREHOUSE":
                        // For warehouse keys val1 is the warehouse id and val2 the search text.
                        command.Parameters.AddWithValue("@mag", val1);
                        break;
                    case "EAN":
                        command.Parameters.AddWithValue("@ean", val1);
                        break;
                    case "FROMEAN":
                        command.Parameters.AddWithValue("@ean", val1 + "%");
                        break;
                    case "WAREHOUSE+EAN":
                        command.Parameters.AddWithValue("@mag", val1);
                        command.Parameters.AddWithValue("@ean", val2);
                        break;
                    case "WAREHOUSE+FROMNAME":
                        command.Parameters.AddWithValue("@mag", val1);
                        command.Parameters.AddWithValue("@name", "%" + val2 + "%");
                        break;
                    case "WAREHOUSE+SYMBOL":
                        command.Parameters.AddWithValue("@mag", val1);
                        command.Parameters.AddWithValue("@symbol", "%" + val2 + "%");
                        break;
                    default: break;
                }

                try
                {
                    bool checkCorrect = true;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null)
                        {
                            StringBuilder output = new StringBuilder();
                            while (reader.Read())
                            {
                                output.Append(reader[0]);
                            }
                            string value = output.ToString();
                            // Only warehouse-keyed searches fall back; other searches with no rows
                            // return an empty document.
                            if (key.ToUpper().Contains("WAREHOUSE") && string.IsNullOrEmpty(value))
                            {
                                checkCorrect = false;
                            }
                            else if (!string.IsNullOrEmpty(value))
                            {
                                // A search with rows is parsed at once; checkCorrect stays true
                                // and no fallback runs.
                                items.LoadXml(value);
                            }
                        }
                    }
                    if (!checkCorrect)
                    {
                        // The same command and parameters are reused with the fallback text; @mag
                        // stays bound but is no longer referenced.
                        command.CommandText = s1a + s55;
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader != null)
                            {
                                StringBuilder output = new StringBuilder();
                                while (reader.Read())
                                {
                                    output.Append(reader[0]);
                                }
                                string value = output.ToString();
                                if (!string.IsNullOrEmpty(value))
                                {
                                    items.LoadXml(value);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including XML that LoadXml rejects, is logged and answered with
                    // one fixed error text.
                    _log.LogError(ex, "Nexo GetProducts: wyjątek");
                    items.LoadXml("<error>Niedozwolony znak ASCII w produkcie - patrz logi</error>");
                }

            }

            return items;
        }

        // ===================== DOKUMENTY =====================

        /// <summary>Kompletacja dokumentu.</summary>
        public Dictionary<string, string> CompleteDocument(WelneVanShared.Models.PrivovioDocument d)
        {
            // Settles an existing document of type PZ, FZ, PW, FS, WZ, ZK or ZD. The product list
            // must be non-empty even for types whose settlement ignores it, and the warehouse id
            // may be 0 here, unlike in CreateDocument. A new SDK handle is opened for this call
            // and disposed when it returns.
            if (d.PrivovioProducts == null || d.PrivovioProducts.Count == 0)
                return new Dictionary<string, string> { { "ERROR", "dokument nie zawiera pozycji." } };
            if (d.WarehouseId < 0)
                return new Dictionary<string, string> { { "ERROR", "Brak Id magazynu." } };

            using Uchwyt sfera = NexoPlugin.Helper.Uchwyty.UtworzNowy(danePolaczenia, new NexoPlugin.Helper.PostepLadowaniaSfery());
            // Dispatch by document type; the handle is passed on so every lookup and save uses the
            // same SDK session.
            switch (d.DocType)
            {
                case WelneVanShared.Models.DocumentTypes.PZ: return CompletionPZ(d, sfera);
                case WelneVanShared.Models.DocumentTypes.FZ: return CompletionFZ(d, sfera);
                case WelneVanShared.Models.DocumentTypes.PW: return CompletionPW(d, sfera);
                case WelneVanShared.Models.DocumentTypes.FS: return CompletionFS(d, sfera);
                case WelneVanShared.Models.DocumentTypes.WZ: return CompletionWZ(d, sfera);
                case WelneVanShared.Models.DocumentTypes.ZK: return CompletionZK(d, sfera);
                case WelneVanShared.Models.DocumentTypes.ZD: return CompletionZD(d, sfera);
                // Other types, such as MMW, MMP, RW, PA and INW, get an error naming the document
                // number.
                default: return new Dictionary<string, string> { { "ERROR", "WelneVan-Brak implementacji typu dokumentu " + d.Number } };
            }
        }

        /// <summary>Tworzenie dokumentu.</summary>
        public Dictionary<string, string> CreateDocument(WelneVanShared.Models.PrivovioDocument d)
        {
            // Creates a new document from the client's data. It checks products and a positive
            // warehouse id, opens an SDK handle, picks the default configuration for the type,
            // then resolves the source warehouse, the destination warehouse for transfers and the
            // contractor for contractor-bearing types. Any failed lookup returns ERROR before a
            // document is created.
            if (d.PrivovioProducts == null || d.PrivovioProducts.Count == 0)
                return new Dictionary<string, string> { { "ERROR", "dokument nie zawiera pozycji." } };
            if (d.WarehouseId <= 0)
                return new Dictionary<string, string> { { "ERROR", "dokument nie zawiera magazynu docelowego." } };

            int nmagDo = 0;
            if (d.DocType == WelneVanShared.Models.DocumentTypes.MMP
                || d.DocType == WelneVanShared.Models.DocumentTypes.MMW)
            {
                // For MMW and MMP the ContractorId field carries the destination warehouse id; a
                // non-numeric value is rejected before the SDK handle is opened.
                if (!int.TryParse(d.ContractorId, out nmagDo))
                    return new Dictionary<string, string> { { "ERROR", "Błąd odczytu magazynu docelowego z SubiektNexo dla dokumentu typu MM." } };
            }

            using Uchwyt sfera = NexoPlugin.Helper.Uchwyty.UtworzNowy(danePolaczenia, new NexoPlugin.Helper.PostepLadowaniaSfery());
            var podmioty = sfera.PodajObiektTypu<InsERT.Moria.Klienci.IPodmioty>();
            ModelDanych.Konfiguracja konf;
            var konfiguracje = sfera.PodajObiektTypu<InsERT.Moria.Dokumenty.Logistyka.IKonfiguracje>();
            // Default configuration per type; types outside this list return ERROR here.
            switch (d.DocType)
            {
                case WelneVanShared.Models.DocumentTypes.MMW:
                    konf = konfiguracje.DaneDomyslne.WydanieMiedzymagazynowe; break;
                case WelneVanShared.Models.DocumentTypes.MMP:
                    konf = konfiguracje.DaneDomyslne.PrzyjecieMiedzymagazynowe; break;
                case WelneVanShared.Models.DocumentTypes.PZ:
                    konf = konfiguracje.DaneDomyslne.PrzyjecieZewnetrzne; break;
                case WelneVanShared.Models.DocumentTypes.FZ:
                    konf = konfiguracje.DaneDomyslne.FakturaZakupuVAT; break;
                case WelneVanShared.Models.DocumentTypes.FS:
                    konf = konfiguracje.DaneDomyslne.FakturaVAT; break;
                case WelneVanShared.Models.DocumentTypes.PA:
                    // A null ContractorId selects an anonymous receipt; any other value, even "",
                    // selects a named receipt and must then parse as a contractor id below.
                    if (d.ContractorId == null)
                        konf = konfiguracje.DaneDomyslne.Paragon;
                    else
                        konf = konfiguracje.DaneDomyslne.ParagonImienny;
                    break;
                case WelneVanShared.Models.DocumentTypes.WZ:
                    konf = konfiguracje.DaneDomyslne.WydanieZewnetrzne; break;
                case WelneVanShared.Models.DocumentTypes.RW:
                    konf = konfiguracje.DaneDomyslne.RozchodWewnetrzny; break;
                case WelneVanShared.Models.DocumentTypes.PW:
                    konf = konfiguracje.DaneDomyslne.PrzychodWewnetrzny; break;
                case WelneVanShared.Models.DocumentTypes.ZK:
                    konf = konfiguracje.DaneDomyslne.ZamowienieOdKlienta; break;
                case WelneVanShared.Models.DocumentTypes.ZD:
                    konf = konfiguracje.DaneDomyslne.ZamowienieDoDostawcy; break;
                case WelneVanShared.Models.DocumentTypes.INW:
                    konf = konfiguracje.DaneDomyslne.SpisInwentaryzacyjny; break;
                default:
                    // Returns before any warehouse or contractor lookup, so an unsupported type
                    // makes no further SDK reads.
                    return new Dictionary<string, string> { { "ERROR", $"Brak implementacji typu dokumentu {d.DocType} dla {d.Number}" } };
            }

            var magazyny = sfera.PodajObiektTypu<InsERT.Moria.ModelOrganizacyjny.IMagazyny>();
            // The source warehouse must exist; WarehouseId is compared with the warehouse entity
            // Id.
            var magazyn = magazyny.Dane.Wszystkie().Where(m => m.Id == d.WarehouseId).FirstOrDefault();
            if (magazyn == null)
                return new Dictionary<string, string> { { "ERROR", $"Nie znaleziono w Nexo magazynu: {d.WarehouseId}" } };

            ModelDanych.Magazyn magazynDo = null;
            // Example: MMW with WarehouseId 2 and ContractorId "5" moves goods from warehouse 2 to
            // warehouse 5.
            if (d.DocType == WelneVanShared.Models.DocumentTypes.MMW
                || d.DocType == WelneVanShared.Models.DocumentTypes.MMP)
            {
                int kodMag = 0;
                bool bmag = int.TryParse(d.ContractorId, out kodMag);
                // TryParse leaves kodMag at 0 on failure; the combined check below rejects both a
                // bad number and an unknown warehouse.
                magazynDo = magazyny.Dane.Wszystkie().Where(m => m.Id == kodMag).FirstOrDefault();
                if (!bmag || magazynDo == null)
                    return new Dictionary<string, string> { { "ERROR", "Nie znaleziono w Nexo magazynu docelowego: " + d.ContractorId } };
            }

            ModelDanych.Podmiot kontrahent = null;
            // Types that carry a contractor; PW, INW and the transfers skip this block, so their
            // kontrahent stays null, as does an anonymous PA.
            if (d.DocType == WelneVanShared.Models.DocumentTypes.PZ
                || d.DocType == WelneVanShared.Models.DocumentTypes.FZ
                || d.DocType == WelneVanShared.Models.DocumentTypes.WZ
                || d.DocType == WelneVanShared.Models.DocumentTypes.ZK
                || d.DocType == WelneVanShared.Models.DocumentTypes.ZD
                || d.DocType == WelneVanShared.Models.DocumentTypes.RW
                || d.DocType == WelneVanShared.Models.DocumentTypes.FS
                || (d.DocType == WelneVanShared.Models.DocumentTypes.PA && d.ContractorId != null))
            {
                int kod_ContractorId = 0;
                bool bk = int.TryParse(d.ContractorId, out kod_ContractorId);
                // ContractorId must be numeric, such as "12"; "abc" or "" returns this error.
                if (!bk)
                    return new Dictionary<string, string> { { "ERROR", "Błąd odczytu Id kontrahenta:" + d.ContractorId + "-(nie jest wartością numeryczną)" } };
                // Looks the contractor up by entity Id among all subjects.
                kontrahent = podmioty.Dane.Wszystkie().Where(p => p.Id == kod_ContractorId).FirstOrDefault();
                if (kontrahent == null)
                    return new Dictionary<string, string> { { "ERROR", $"Brak w Nexo kontrahenta o Id:{d.ContractorId} (NIP:{d.ContractorNIP})" } };
            }

            // Each type's method receives only the arguments it uses.
            switch (d.DocType)
            {
                case WelneVanShared.Models.DocumentTypes.MMW: return CreateMW(d, sfera, konf, magazyn, magazynDo);
                case WelneVanShared.Models.DocumentTypes.MMP: return CreateMP(d, sfera, konf, magazyn, magazynDo);
                case WelneVanShared.Models.DocumentTypes.PZ: return CreatePZ(d, sfera, konf, magazyn, kontrahent);
                case WelneVanShared.Models.DocumentTypes.FZ: return CreateFZ(d, sfera, konf, magazyn, kontrahent);
                case WelneVanShared.Models.DocumentTypes.WZ: return CreateWZ(d, sfera, konf, magazyn, kontrahent);
                case WelneVanShared.Models.DocumentTypes.FS: return CreateFS(d, sfera, konf, magazyn, kontrahent);
                case WelneVanShared.Models.DocumentTypes.PA: return CreatePA(d, sfera, konf, magazyn, kontrahent);
                case WelneVanShared.Models.DocumentTypes.PW: return CreatePW(d, sfera, konf, magazyn);
                case WelneVanShared.Models.DocumentTypes.RW: return CreateRW(d, sfera, konf, magazyn, kontrahent);
                case WelneVanShared.Models.DocumentTypes.ZK: return CreateZK(d, sfera, konf, magazyn, kontrahent);
                case WelneVanShared.Models.DocumentTypes.ZD: return CreateZD(d, sfera, konf, magazyn, kontrahent);
                case WelneVanShared.Models.DocumentTypes.INW: return CreateINW(d, sfera, konf, magazyn);
                default: return new Dictionary<string, string> { { "ERROR", $"Brak implemetacji dla tworzenia dokumentu typu: {d.DocType}" } };
            }
        }

        // ===================== HELPERY =====================

        private List<Tuple<string, string, string>> getKindOfContractors(bool isWhere)
        {
            // Turns the configured contractor kinds into SQL fragments, keeping at most four. Each
            // comma-separated item is upper-cased: OSOBY and FIRMY map to contractor Typ 2 and 1,
            // WSZYSCY to everyone, and anything else to a group name. With isWhere true the
            // fragment is a condition; otherwise it is a select-list column IsFiltrIdxN holding
            // 'True' or 'False'. Example: "firmy,Hurt" gives IsFiltrIdx1 from p.Typ 1 and
            // IsFiltrIdx2 from g.Nazwa 'HURT'.
            var retKind = new List<Tuple<string, string, string>>();
            if (contractorTypeDefault.Length > 0)
            {
                // Items are not trimmed, so " osoby" after a comma and space becomes " OSOBY" and
                // is handled as a group name.
                var rodzajKontrahenta = contractorTypeDefault.ToUpper().Split(',');
                int idx = 0;
                foreach (var x in rodzajKontrahenta)
                {
                    idx++;
                    // Single quotes are doubled because the group name is written into the SQL
                    // text as a literal.
                    string xSql = x.Replace("'", "''");
                    string sqlFiltr;
                    if (isWhere)
                    {
                        switch (x)
                        {
                            case "OSOBY": sqlFiltr = "p.Typ = 2"; break;
                            case "FIRMY": sqlFiltr = "p.Typ = 1"; break;
                            case "WSZYSCY": sqlFiltr = ""; break;
                            default: sqlFiltr = @"g.Nazwa = '" + xSql + "'"; break;
                        }
                    }
                    else
                    {
                        switch (x)
                        {
                            // Column form: each kind becomes a per-row 'True' or 'False' flag, and
                            // WSZYSCY is 'True' for every row.
                            case "OSOBY": sqlFiltr = $"case p.Typ when 2 then 'True' else 'False' end as IsFiltrIdx{idx}, "; break;
                            case "FIRMY": sqlFiltr = $"case p.Typ when 1 then 'True' else 'False' end as IsFiltrIdx{idx}, "; break;
                            case "WSZYSCY": sqlFiltr = $"'True' as IsFiltrIdx{idx}, "; break;
                            default: sqlFiltr = $"case g.Nazwa when '{xSql}' then 'True' else 'False' end as IsFiltrIdx{idx}, "; break;
                        }
                    }
                    // idx counts every item, so items beyond the fourth are dropped while the
                    // numbering of the kept ones matches their position.
                    if (idx <= 4)
                        retKind.Add(new Tuple<string, string, string>(x, sqlFiltr, idx.ToString()));
                }
            }
            return retKind;
        }

        /// <summary>
        /// Returns the Binaries folder of a local deployment directory under the per-user local
        /// application data folder. It prefers the most recently written subfolder whose name
        /// contains the database name, ignoring case, and otherwise takes the most recent subfolder
        /// of any name. A missing folder or any exception gives null.
        /// </summary>
        private static string? ZnajdzDeploymentNexo(string nazwaBazy)
        {
            // Szuka katalogów zawierających nazwę bazy w nazwie
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "InsERT", "Deployments", "Nexo");
                // Returns null when the deployments folder does not exist.
                if (!Directory.Exists(path)) return null;

                // Szukaj nowszego katalogu, który zawiera nazwę bazy w nazwie
                var deploymentDir = Directory.GetDirectories(path)
                    .Where(d => Path.GetFileName(d).Contains(nazwaBazy, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => Directory.GetLastWriteTime(d))
                    .FirstOrDefault();

                if (deploymentDir == null)
                {
                    // Fallback: dowolny najnowszy katalog
                    deploymentDir = Directory.GetDirectories(path)
                        .OrderByDescending(d => Directory.GetLastWriteTime(d))
                        .FirstOrDefault();
                }

                if (deploymentDir == null) return null;

                string binPath = Path.Combine(deploymentDir, "Binaries");
                // Null when the chosen deployment has no Binaries folder; older folders are not
                // tried.
                return Directory.Exists(binPath) ? binPath : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
