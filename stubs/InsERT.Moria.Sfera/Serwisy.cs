// Stand-in for InsERT nexo's Sfera SDK (see README): the services that Uchwyt.PodajObiektTypu
// hands out, working on the in-memory ERP (Baza). Only the members NexoService calls.
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;

namespace InsERT.Moria.Sfera
{
    /// <summary>A set of entities; Wszystkie() answers a snapshot of them.</summary>
    public class Zbior<T>
    {
        private readonly Func<IEnumerable<T>> _zrodlo;
        internal Zbior(Func<IEnumerable<T>> zrodlo) => _zrodlo = zrodlo;
        /// <summary>
        /// Copies the current entities into a list at each call, so any filter then runs in memory
        /// over that copy; in Sfera, Wszystkie() gives a query that the data layer runs against the
        /// database.
        /// </summary>
        public IQueryable<T> Wszystkie() => _zrodlo().ToList().AsQueryable();
    }

    public class PozycjeDokumentu
    {
        private readonly Dokument _dokument;
        internal PozycjeDokumentu(Dokument dokument) => _dokument = dokument;

        /// <summary>Adds a position in the given unit, priced at the assortment's CenaEwidencyjna.</summary>
        public PozycjaDokumentu Dodaj(Asortyment asortyment, decimal ilosc, JednostkaMiaryAsortymentu jednostka)
        {
            var pozycja = new PozycjaDokumentu
            {
                AsortymentAktualny = asortyment,
                JednostkaMiary = jednostka ?? asortyment.JednostkaSprzedazy,
                Ilosc = ilosc,
                CenaEwidencyjna = asortyment.CenaEwidencyjna
            };
            pozycja.Cena.NettoPrzedRabatem = asortyment.CenaEwidencyjna;
            _dokument.Pozycje.Add(pozycja);
            return pozycja;
        }

        /// <summary>Adds copies of the given positions, in their units and at their prices.</summary>
        internal void Kopiuj(IEnumerable<PozycjaDokumentu> pozycje)
        {
            foreach (var p in pozycje)
                Dodaj(p.AsortymentAktualny, p.Ilosc, p.JednostkaMiary).Cena.NettoPrzedRabatem = p.Cena.NettoPrzedRabatem;
        }

        /// <summary>Takes the assortment's current unit and registry price into the position.</summary>
        public void AktualizujAsortyment(PozycjaDokumentu pozycja)
        {
            pozycja.JednostkaMiary ??= pozycja.AsortymentAktualny.JednostkaSprzedazy;
            pozycja.CenaEwidencyjna = pozycja.AsortymentAktualny.CenaEwidencyjna;
        }
    }

    public class Platnosci
    {
        private readonly Dokument _dokument;
        internal Platnosci(Dokument dokument) => _dokument = dokument;

        public void DodajDomyslnaPlatnoscNatychmiastowaNaKwoteDokumentu()
        {
            _dokument.ZaplaconoNatychmiast = _dokument.Pozycje.Sum(p => p.Ilosc * p.Cena.NettoPoRabacie);
        }
    }

    /// <summary>A document being created or edited; Zapisz() stores it in the ERP.</summary>
    public class DokumentBiznesowy<T> : IDisposable where T : Dokument
    {
        private readonly Baza _baza;
        internal DokumentBiznesowy(Baza baza, T dane)
        {
            _baza = baza;
            Dane = dane;
            Pozycje = new PozycjeDokumentu(dane);
            Platnosci = new Platnosci(dane);
        }

        public T Dane { get; }
        public T Dokument => Dane;
        public PozycjeDokumentu Pozycje { get; }
        public Platnosci Platnosci { get; }
        public List<BladWalidacji> Bledy { get; } = new List<BladWalidacji>();

        public bool Zapisz()
        {
            Bledy.Clear();
            return _baza.Zapisz(Dane, Bledy);
        }

        public bool Usun() => _baza.Usun(Dane);

        public void WypelnijNaPodstawie(IObiektPowielalny zrodlo) => Kopiuj((Dokument)zrodlo, ((Dokument)zrodlo).Pozycje);
        public void WypelnijNaPodstawieZD(IEnumerable<PozycjaDokumentu> pozycje, Dokument zamowienie) => Kopiuj(zamowienie, pozycje);
        public void WypelnijNaPodstawieZK(IEnumerable<PozycjaDokumentu> pozycje, Dokument zamowienie) => Kopiuj(zamowienie, pozycje);

        public void WypelnijNaPodstawieMMW(DokumentMMW wydanie)
        {
            Kopiuj(wydanie, wydanie.Pozycje);
            Dane.Magazyn = wydanie.MagazynDocelowy;
        }

        /// <summary>Makes this receipt a one-step move: its issue half is saved together with it.</summary>
        public void UtworzJakoPrzesuniecieJednokrokowe()
        {
            if (Dane is DokumentMMP przyjecie)
                przyjecie.DokumentMMW = new DokumentMMW { Konfiguracja = _baza.Konfiguracje.WydanieMiedzymagazynowe };
        }

        private void Kopiuj(Dokument zrodlo, IEnumerable<PozycjaDokumentu> pozycje)
        {
            Dane.DokumentZrodlowy = zrodlo;
            Dane.Magazyn = zrodlo.Magazyn;
            Dane.Podmiot = zrodlo.Podmiot;
            Pozycje.Kopiuj(pozycje);
        }

        public void Dispose() { }
    }

    public class Dokumenty<T> where T : Dokument, new()
    {
        internal readonly Baza _baza;
        internal Dokumenty(Baza baza) => _baza = baza;
        public Zbior<T> Dane => new Zbior<T>(() => _baza.Dokumenty.OfType<T>());
        public DokumentBiznesowy<T> Utworz(Konfiguracja konfiguracja) => new DokumentBiznesowy<T>(_baza, new T { Konfiguracja = konfiguracja });
        public DokumentBiznesowy<T> Znajdz(T dokument) => new DokumentBiznesowy<T>(_baza, dokument);
    }

    public class KonfiguracjeDomyslne
    {
        private static Konfiguracja K(string symbol, bool podmiot) => new Konfiguracja { Symbol = symbol, WymagaPodmiotu = podmiot };
        public Konfiguracja PrzyjecieZewnetrzne { get; } = K("PZ", true);
        public Konfiguracja FakturaZakupuVAT { get; } = K("FZ", true);
        public Konfiguracja FakturaVAT { get; } = K("FS", true);
        public Konfiguracja Paragon { get; } = K("PA", false);
        public Konfiguracja ParagonImienny { get; } = K("PA", true);
        public Konfiguracja WydanieZewnetrzne { get; } = K("WZ", true);
        public Konfiguracja RozchodWewnetrzny { get; } = K("RW", false);
        public Konfiguracja PrzychodWewnetrzny { get; } = K("PW", false);
        public Konfiguracja ZamowienieOdKlienta { get; } = K("ZK", true);
        public Konfiguracja ZamowienieDoDostawcy { get; } = K("ZD", true);
        public Konfiguracja SpisInwentaryzacyjny { get; } = K("INW", false);
        public Konfiguracja WydanieMiedzymagazynowe { get; } = K("MMW", false);
        public Konfiguracja PrzyjecieMiedzymagazynowe { get; } = K("MMP", false);
    }

    public class StatusyDomyslne
    {
        public StatusDokumentu Sprzedaz_OdlozoneWykonanie { get; } = new StatusDokumentu { Nazwa = "Odłożone wykonanie" };
        public StatusDokumentu Sprzedaz_WydanoWykonano { get; } = new StatusDokumentu { Nazwa = "Wydano/wykonano" };
    }

    public class SzablonAsortymentu
    {
        public string Nazwa { get; set; }
        public string JednostkaMiary { get; set; }
    }

    public class SzablonyDomyslne
    {
        public SzablonAsortymentu Towar { get; } = new SzablonAsortymentu { Nazwa = "Towar", JednostkaMiary = "szt." };
    }

    /// <summary>An assortment card being created; Zapisz() stores it in the ERP.</summary>
    public class AsortymentBiznesowy : IDisposable
    {
        private readonly Baza _baza;
        internal AsortymentBiznesowy(Baza baza) => _baza = baza;
        public Asortyment Dane { get; } = new Asortyment();

        public void WypelnijNaPodstawieSzablonu(SzablonAsortymentu szablon)
        {
            var jednostka = new JednostkaMiaryAsortymentu { JednostkaMiary = new JednostkaMiary { Symbol = szablon.JednostkaMiary } };
            Dane.JednostkiMiar.Add(jednostka);
            Dane.PodstawowaJednostkaMiaryAsortymentu = jednostka;
        }

        public void AutoSymbol() => Dane.Symbol = _baza.NastepnySymbolAsortymentu();

        public bool Zapisz() => _baza.Zapisz(Dane);

        public void Dispose() { }
    }
}

namespace InsERT.Moria.Asortymenty
{
    public interface IAsortymenty { Zbior<Asortyment> Dane { get; } AsortymentBiznesowy Utworz(); }
    public interface ISzablonyAsortymentu { SzablonyDomyslne DaneDomyslne { get; } }

    internal class Asortymenty : IAsortymenty, ISzablonyAsortymentu
    {
        private readonly Baza _baza;
        internal Asortymenty(Baza baza) => _baza = baza;
        public Zbior<Asortyment> Dane => new Zbior<Asortyment>(() => _baza.Asortymenty);
        public AsortymentBiznesowy Utworz() => new AsortymentBiznesowy(_baza);
        public SzablonyDomyslne DaneDomyslne { get; } = new SzablonyDomyslne();
    }
}

namespace InsERT.Moria.Klienci
{
    public interface IPodmioty { Zbior<Podmiot> Dane { get; } }

    internal class Podmioty : IPodmioty
    {
        private readonly Baza _baza;
        internal Podmioty(Baza baza) => _baza = baza;
        public Zbior<Podmiot> Dane => new Zbior<Podmiot>(() => _baza.Podmioty);
    }
}

namespace InsERT.Moria.ModelOrganizacyjny
{
    public interface IMagazyny { Zbior<Magazyn> Dane { get; } }

    internal class Magazyny : IMagazyny
    {
        private readonly Baza _baza;
        internal Magazyny(Baza baza) => _baza = baza;
        public Zbior<Magazyn> Dane => new Zbior<Magazyn>(() => _baza.Magazyny);
    }
}

namespace InsERT.Moria.Inwentaryzacja
{
    public interface ISpisyInwentaryzacyjne { DokumentBiznesowy<SpisInwentaryzacyjny> Utworz(Konfiguracja konfiguracja); }
    internal class SpisyInwentaryzacyjne : Dokumenty<SpisInwentaryzacyjny>, ISpisyInwentaryzacyjne { internal SpisyInwentaryzacyjne(Baza b) : base(b) { } }
}

namespace InsERT.Moria.Dokumenty.Logistyka
{
    public interface IDokumenty<T> where T : Dokument
    {
        Zbior<T> Dane { get; }
        DokumentBiznesowy<T> Utworz(Konfiguracja konfiguracja);
        DokumentBiznesowy<T> Znajdz(T dokument);
    }

    public interface IDokumentySprzedazy : IDokumenty<DokumentDS> { }
    public interface IDokumentyZakupu : IDokumenty<DokumentDZ> { }
    public interface IPrzyjeciaZewnetrzne : IDokumenty<DokumentPZ> { }
    public interface IWydaniaZewnetrzne : IDokumenty<DokumentWZ> { }
    public interface IPrzychodyWewnetrzne : IDokumenty<DokumentPW> { }
    public interface IRozchodyWewnetrzne : IDokumenty<DokumentRW> { }
    public interface IZamowieniaOdKlientow : IDokumenty<DokumentZK> { }
    public interface IZamowieniaDoDostawcow : IDokumenty<DokumentZD> { }
    public interface IWydaniaMiedzymagazynowe : IDokumenty<DokumentMMW> { }
    public interface IPrzyjeciaMiedzymagazynowe : IDokumenty<DokumentMMP> { }
    public interface IKonfiguracje { KonfiguracjeDomyslne DaneDomyslne { get; } }
    public interface IStatusyDokumentow { StatusyDomyslne DaneDomyslne { get; } }

    internal class DokumentySprzedazy : Dokumenty<DokumentDS>, IDokumentySprzedazy { internal DokumentySprzedazy(Baza b) : base(b) { } }
    internal class DokumentyZakupu : Dokumenty<DokumentDZ>, IDokumentyZakupu { internal DokumentyZakupu(Baza b) : base(b) { } }
    internal class PrzyjeciaZewnetrzne : Dokumenty<DokumentPZ>, IPrzyjeciaZewnetrzne { internal PrzyjeciaZewnetrzne(Baza b) : base(b) { } }
    internal class WydaniaZewnetrzne : Dokumenty<DokumentWZ>, IWydaniaZewnetrzne { internal WydaniaZewnetrzne(Baza b) : base(b) { } }
    internal class PrzychodyWewnetrzne : Dokumenty<DokumentPW>, IPrzychodyWewnetrzne { internal PrzychodyWewnetrzne(Baza b) : base(b) { } }
    internal class RozchodyWewnetrzne : Dokumenty<DokumentRW>, IRozchodyWewnetrzne { internal RozchodyWewnetrzne(Baza b) : base(b) { } }
    internal class ZamowieniaOdKlientow : Dokumenty<DokumentZK>, IZamowieniaOdKlientow { internal ZamowieniaOdKlientow(Baza b) : base(b) { } }
    internal class ZamowieniaDoDostawcow : Dokumenty<DokumentZD>, IZamowieniaDoDostawcow { internal ZamowieniaDoDostawcow(Baza b) : base(b) { } }
    internal class WydaniaMiedzymagazynowe : Dokumenty<DokumentMMW>, IWydaniaMiedzymagazynowe { internal WydaniaMiedzymagazynowe(Baza b) : base(b) { } }
    internal class PrzyjeciaMiedzymagazynowe : Dokumenty<DokumentMMP>, IPrzyjeciaMiedzymagazynowe { internal PrzyjeciaMiedzymagazynowe(Baza b) : base(b) { } }

    internal class Slowniki : IKonfiguracje, IStatusyDokumentow
    {
        private readonly Baza _baza;
        internal Slowniki(Baza baza) => _baza = baza;
        KonfiguracjeDomyslne IKonfiguracje.DaneDomyslne => _baza.Konfiguracje;
        StatusyDomyslne IStatusyDokumentow.DaneDomyslne => _baza.Statusy;
    }
}
