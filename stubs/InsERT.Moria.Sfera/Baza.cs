// Stand-in for InsERT nexo's Sfera SDK (see README): the in-memory ERP. Its starting data is read
// from the Nexo database (the SQL Server stand-in) in the FOR XML shapes the plugin's own queries
// use; the documents it saves are kept for the life of the process.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using InsERT.Moria.ModelDanych;
using Microsoft.Data.SqlClient;

namespace InsERT.Moria.Sfera
{
    internal class Baza
    {
        private static readonly Dictionary<string, Baza> _bazy = new Dictionary<string, Baza>();
        private readonly object _blokada = new object();
        private int _ostatnieId;

        internal List<Magazyn> Magazyny { get; } = new List<Magazyn>();
        internal List<Podmiot> Podmioty { get; } = new List<Podmiot>();
        internal List<Asortyment> Asortymenty { get; } = new List<Asortyment>();
        internal List<Dokument> Dokumenty { get; } = new List<Dokument>();
        internal List<(string Login, string Haslo)> Operatorzy { get; } = new List<(string, string)>();
        internal KonfiguracjeDomyslne Konfiguracje { get; } = new KonfiguracjeDomyslne();
        internal StatusyDomyslne Statusy { get; } = new StatusyDomyslne();

        internal static Baza Otworz(string connectionString, string klucz, IProgress<string> postep)
        {
            using var polaczenie = new SqlConnection(connectionString);
            polaczenie.Open();
            lock (_bazy)
            {
                if (!_bazy.TryGetValue(klucz, out var baza))
                {
                    baza = new Baza();
                    baza.Wczytaj(polaczenie, postep);
                    _bazy[klucz] = baza;
                }
                return baza;
            }
        }

        private void Wczytaj(SqlConnection polaczenie, IProgress<string> postep)
        {
            postep?.Report("wczytywanie magazynów");
            foreach (XmlNode m in Czytaj(polaczenie, "select Id, Nazwa as Name from ModelDanychContainer.Magazyny order by Id " +
                "FOR XML path('PrivovioWarehouseItems'), root('PrivovioWarehoses')", "PrivovioWarehoses/PrivovioWarehouseItems"))
                Magazyny.Add(new Magazyn { Id = int.Parse(W(m, "Id")), Nazwa = W(m, "Name") });

            postep?.Report("wczytywanie kontrahentów");
            foreach (XmlNode p in Czytaj(polaczenie, "select p.Id as ContractorIdInWarehouse, p.NazwaSkrocona as Name, p.NIP as NIP, " +
                "p.Sygnatura_PelnaSygnatura as Symbol from ModelDanychContainer.Podmioty p " +
                "FOR XML path('PrivovioContractorItems'), root('PrivovioContractors')", "PrivovioContractors/PrivovioContractorItems"))
                Podmioty.Add(new Podmiot { Id = int.Parse(W(p, "ContractorIdInWarehouse")), NazwaSkrocona = W(p, "Name"), NIP = W(p, "NIP"), Sygnatura = W(p, "Symbol") });

            postep?.Report("wczytywanie asortymentu");
            foreach (XmlNode k in Czytaj(polaczenie, "select a.Id, a.Symbol, a.Nazwa as Name, a.CenaEwidencyjna as PriceZak, jm.Symbol as Jm, kk.Kod as Barcode, " +
                "case when kk.JednostkaMiaryAsortymentuZKodemPodstawowym_Id is null then 'True' else 'False' end as IsAdditionalBarcode " +
                "from ModelDanychContainer.KodyKreskowe kk " +
                "join ModelDanychContainer.JednostkiMiarAsortymentow ja on kk.JednostkaMiaryAsortymentu_Id = ja.Id " +
                "join ModelDanychContainer.Asortymenty a on ja.Asortyment_Id = a.Id " +
                "join ModelDanychContainer.JednostkiMiar jm on jm.Id = ja.JednostkaMiary_Id " +
                "FOR XML path('PrivovioProducts'), root('PrivovioProduct')", "PrivovioProduct/PrivovioProducts"))
            {
                int id = int.Parse(W(k, "Id"));
                var a = Asortymenty.FirstOrDefault(x => x.Id == id);
                if (a == null)
                {
                    a = new Asortyment { Id = id, Symbol = W(k, "Symbol"), Nazwa = W(k, "Name"), CenaEwidencyjna = Liczba(W(k, "PriceZak")) };
                    Asortymenty.Add(a);
                }
                var jm = a.JednostkiMiar.FirstOrDefault(j => j.JednostkaMiary.Symbol == W(k, "Jm"));
                if (jm == null)
                {
                    jm = new JednostkaMiaryAsortymentu { JednostkaMiary = new JednostkaMiary { Symbol = W(k, "Jm") } };
                    a.JednostkiMiar.Add(jm);
                }
                var kod = new KodKreskowy { Kod = W(k, "Barcode") };
                jm.KodyKreskowe.Add(kod);
                jm.PodstawowyKodKreskowy ??= kod;
                if (a.PodstawowaJednostkaMiaryAsortymentu == null && W(k, "IsAdditionalBarcode") != "True")
                    a.PodstawowaJednostkaMiaryAsortymentu = jm;
            }
            foreach (var a in Asortymenty)
                a.PodstawowaJednostkaMiaryAsortymentu ??= a.JednostkiMiar[0];

            postep?.Report("wczytywanie dokumentów");
            var powiazania = new List<(Dokument Dokument, string Numer)>();
            foreach (XmlNode d in Czytaj(polaczenie, "select d.Symbol as DocType, d.NumerWewnetrzny_PelnaSygnatura as Number, d.MagazynId as WarehouseId " +
                "from ModelDanychContainer.Dokumenty d FOR XML path('PrivovioDocument')", "PrivovioDocument"))
            {
                var dok = NowyDokument(W(d, "DocType"));
                if (dok == null) continue;
                dok.Id = ++_ostatnieId;
                dok.NumerWewnetrzny.PelnaSygnatura = W(d, "Number");
                dok.NumerZewnetrzny = W(d, "NumberOryg");
                dok.Magazyn = Magazyny.FirstOrDefault(m => m.Id.ToString() == W(d, "WarehouseId"));
                dok.Podmiot = Podmioty.FirstOrDefault(p => !string.IsNullOrEmpty(p.NIP) && p.NIP == W(d, "ContractorNIP"))
                    ?? Podmioty.FirstOrDefault(p => p.NazwaSkrocona == W(d, "ContractorName"));
                dok.Zamkniety = W(d, "Zamkniety") == "True";
                if (dok is DokumentDS)
                    dok.StatusDokumentu = Statusy.Sprzedaz_OdlozoneWykonanie;
                foreach (XmlNode poz in d.SelectNodes("PrivovioProducts"))
                {
                    var a = Asortymenty.FirstOrDefault(x => x.Symbol == W(poz, "Symbol"));
                    // A position is listed once per barcode; the row of its main barcode stands for it.
                    if (a == null || W(poz, "Main") == "0") continue;
                    var p = new PozycjaDokumentu
                    {
                        AsortymentAktualny = a, Ilosc = Liczba(W(poz, "Quantity")), CenaEwidencyjna = a.CenaEwidencyjna,
                        JednostkaMiary = a.JednostkiMiar.FirstOrDefault(j => j.JednostkaMiary.Symbol == W(poz, "Jm")) ?? a.JednostkaSprzedazy
                    };
                    p.Cena.NettoPrzedRabatem = Liczba(W(poz, "Price"));
                    dok.Pozycje.Add(p);
                }
                if (!string.IsNullOrEmpty(W(d, "DokumentPowiazany")))
                    powiazania.Add((dok, W(d, "DokumentPowiazany")));
                Dokumenty.Add(dok);
            }
            foreach (var (dok, numer) in powiazania)
                dok.DokumentPowiazany = Dokumenty.FirstOrDefault(x => x.NumerWewnetrzny.PelnaSygnatura == numer);

            postep?.Report("wczytywanie operatorów");
            foreach (XmlNode o in Czytaj(polaczenie, "select u.Login, u.Haslo from ModelDanychContainer.Operatorzy u " +
                "FOR XML path('Operator'), root('Operatorzy')", "Operatorzy/Operator"))
                Operatorzy.Add((W(o, "Login"), W(o, "Haslo") ?? ""));
            postep?.Report($"wczytano {Magazyny.Count} magazynów, {Podmioty.Count} kontrahentów, {Asortymenty.Count} asortymentów, {Dokumenty.Count} dokumentów");
        }

        private static XmlNodeList Czytaj(SqlConnection polaczenie, string sql, string sciezka)
        {
            var tekst = new StringBuilder();
            using (var cmd = new SqlCommand(sql, polaczenie))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    tekst.Append(r[0]);
            var xml = new XmlDocument();
            xml.LoadXml("<dane>" + tekst + "</dane>");
            return xml.DocumentElement.SelectNodes(sciezka);
        }

        private static string W(XmlNode wezel, string nazwa) => wezel[nazwa]?.InnerText;

        private static decimal Liczba(string tekst) =>
            decimal.TryParse(tekst?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var l) ? l : 0;

        private Dokument NowyDokument(string symbol)
        {
            Dokument d = symbol switch
            {
                "FS" or "PA" => new DokumentDS(), "FZ" => new DokumentDZ(), "PZ" => new DokumentPZ(), "WZ" => new DokumentWZ(),
                "PW" => new DokumentPW(), "RW" => new DokumentRW(), "ZK" => new DokumentZK(), "ZD" => new DokumentZD(),
                "MMW" => new DokumentMMW(), "MMP" => new DokumentMMP(), "INW" => new SpisInwentaryzacyjny(), _ => null
            };
            if (d != null)
                d.Konfiguracja = new[] { Konfiguracje.FakturaVAT, Konfiguracje.Paragon, Konfiguracje.FakturaZakupuVAT, Konfiguracje.PrzyjecieZewnetrzne,
                    Konfiguracje.WydanieZewnetrzne, Konfiguracje.PrzychodWewnetrzny, Konfiguracje.RozchodWewnetrzny, Konfiguracje.ZamowienieOdKlienta,
                    Konfiguracje.ZamowienieDoDostawcy, Konfiguracje.WydanieMiedzymagazynowe, Konfiguracje.PrzyjecieMiedzymagazynowe,
                    Konfiguracje.SpisInwentaryzacyjny }.First(k => k.Symbol == symbol);
            return d;
        }

        /// <summary>
        /// Checks what the document needs; a new one gets the next number of its kind and is kept.
        /// The document it was filled from is linked to it (an order is closed by it), and a sale
        /// marked as issued gets its WZ.
        /// </summary>
        internal bool Zapisz(Dokument d, List<BladWalidacji> bledy)
        {
            lock (_blokada)
            {
                var blad = new BladWalidacji();
                if (d.Magazyn == null) blad.MemberErrors["Magazyn"] = "Nie wskazano magazynu.";
                if (d.Konfiguracja.WymagaPodmiotu && d.Podmiot == null) blad.MemberErrors["Podmiot"] = "Nie wskazano kontrahenta.";
                if (d.Pozycje.Count == 0) blad.MemberErrors["Pozycje"] = "Dokument nie zawiera pozycji.";
                if (d is DokumentMMW mmw && mmw.MagazynDocelowy == null) blad.MemberErrors["MagazynDocelowy"] = "Nie wskazano magazynu docelowego.";
                if (d is DokumentMMP mmp && mmp.DokumentMMW != null && mmp.DokumentMMW.Magazyn == null) blad.MemberErrors["DokumentMMW"] = "Nie wskazano magazynu źródłowego.";
                if (blad.HasErrors)
                {
                    bledy.Add(blad);
                    return false;
                }

                if (d is DokumentMMP przyjecie && przyjecie.DokumentMMW != null && przyjecie.DokumentMMW.Id == 0)
                {
                    przyjecie.DokumentMMW.MagazynDocelowy = przyjecie.Magazyn;
                    new PozycjeDokumentu(przyjecie.DokumentMMW).Kopiuj(przyjecie.Pozycje);
                    Dodaj(przyjecie.DokumentMMW);
                    przyjecie.DokumentZrodlowy = przyjecie.DokumentMMW;
                }
                bool nowy = d.Id == 0;
                if (nowy) Dodaj(d);
                if (d.DokumentZrodlowy != null && d.DokumentZrodlowy.DokumentPowiazany == null)
                {
                    d.DokumentZrodlowy.DokumentPowiazany = d;
                    if (d.DokumentZrodlowy is DokumentZK || d.DokumentZrodlowy is DokumentZD)
                        d.DokumentZrodlowy.Zamkniety = true;
                }
                if (!nowy && d is DokumentDS && d.StatusDokumentu == Statusy.Sprzedaz_WydanoWykonano && d.DokumentPowiazany == null)
                {
                    var wz = new DokumentWZ { Konfiguracja = Konfiguracje.WydanieZewnetrzne, Magazyn = d.Magazyn, Podmiot = d.Podmiot, DokumentZrodlowy = d };
                    new PozycjeDokumentu(wz).Kopiuj(d.Pozycje);
                    Dodaj(wz);
                    d.DokumentPowiazany = wz;
                }
                return true;
            }
        }

        internal bool Usun(Dokument d)
        {
            lock (_blokada)
                return Dokumenty.Remove(d);
        }

        internal bool Zapisz(Asortyment a)
        {
            lock (_blokada)
            {
                if (string.IsNullOrWhiteSpace(a.Nazwa) || string.IsNullOrWhiteSpace(a.Symbol) || Asortymenty.Any(x => x.Symbol == a.Symbol))
                    return false;
                a.Id = Asortymenty.Select(x => x.Id).DefaultIfEmpty().Max() + 1;
                Asortymenty.Add(a);
                return true;
            }
        }

        internal string NastepnySymbolAsortymentu()
        {
            lock (_blokada)
            {
                int n = Asortymenty.Count + 1;
                while (Asortymenty.Any(x => x.Symbol == $"TOW{n:D5}")) n++;
                return $"TOW{n:D5}";
            }
        }

        private void Dodaj(Dokument d)
        {
            string symbol = d.Konfiguracja.Symbol;
            int rok = DateTime.Now.Year;
            var wzor = new Regex("^" + Regex.Escape(symbol) + @" (\d+)/" + rok + "$");
            int numer = Dokumenty.Select(x => wzor.Match(x.NumerWewnetrzny.PelnaSygnatura ?? ""))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty().Max() + 1;
            d.Id = ++_ostatnieId;
            d.NumerWewnetrzny.PelnaSygnatura = $"{symbol} {numer}/{rok}";
            // A saved document only joins this in-memory list and is never written back to the SQL
            // database, unlike nexo, which stores the documents it saves in its database.
            Dokumenty.Add(d);
        }
    }
}
