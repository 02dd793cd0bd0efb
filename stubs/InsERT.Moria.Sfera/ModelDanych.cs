// Stand-in for InsERT nexo's Sfera SDK (see README): the data model of the in-memory ERP,
// only the members that NexoService and the plugin's helpers use.
namespace InsERT.Moria
{
    /// <summary>A document that another one can be filled from (WypelnijNaPodstawie).</summary>
    public interface IObiektPowielalny { }
}

namespace InsERT.Mox.Product
{
    public enum ProductId { Nexo, Subiekt }
}

namespace InsERT.Moria.ModelDanych
{
    /// <summary>Settings of one document kind: its symbol and whether it needs a contractor.</summary>
    public class Konfiguracja
    {
        public string Symbol { get; set; }
        public bool WymagaPodmiotu { get; set; }
    }

    public class Magazyn
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
    }

    public class Podmiot
    {
        public int Id { get; set; }
        public string NazwaSkrocona { get; set; }
        public string NIP { get; set; }
        public string Sygnatura { get; set; }
    }

    public class JednostkaMiary
    {
        public string Symbol { get; set; }
    }

    public class KodKreskowy
    {
        public string Kod { get; set; }
    }

    public class JednostkaMiaryAsortymentu
    {
        public JednostkaMiary JednostkaMiary { get; set; }
        public ICollection<KodKreskowy> KodyKreskowe { get; } = new List<KodKreskowy>();
        public KodKreskowy PodstawowyKodKreskowy { get; set; }
    }

    public class Asortyment
    {
        public int Id { get; set; }
        public string Symbol { get; set; }
        public string Nazwa { get; set; }
        public decimal CenaEwidencyjna { get; set; }
        public List<JednostkaMiaryAsortymentu> JednostkiMiar { get; } = new List<JednostkaMiaryAsortymentu>();
        public JednostkaMiaryAsortymentu PodstawowaJednostkaMiaryAsortymentu { get; set; }
        public JednostkaMiaryAsortymentu JednostkaSprzedazy => PodstawowaJednostkaMiaryAsortymentu;
    }

    public class Cena
    {
        public decimal NettoPrzedRabatem { get; set; }
        public decimal BruttoPrzedRabatem { get; set; }
        /// <summary>The stand-in gives no discounts, so the price after discount is the one before.</summary>
        public decimal NettoPoRabacie => NettoPrzedRabatem;
    }

    public class PozycjaDokumentu
    {
        public Asortyment AsortymentAktualny { get; set; }
        public JednostkaMiaryAsortymentu JednostkaMiary { get; set; }
        public decimal Ilosc { get; set; }
        public decimal CenaEwidencyjna { get; set; }
        public Cena Cena { get; } = new Cena();
    }

    public class Sygnatura
    {
        public string PelnaSygnatura { get; set; }
    }

    public class StatusDokumentu
    {
        public string Nazwa { get; set; }
    }

    public class Dokument : IObiektPowielalny
    {
        public int Id { get; set; }
        public Konfiguracja Konfiguracja { get; set; }
        public Sygnatura NumerWewnetrzny { get; } = new Sygnatura();
        public string NumerZewnetrzny { get; set; }
        public Magazyn Magazyn { get; set; }
        public Podmiot Podmiot { get; set; }
        public StatusDokumentu StatusDokumentu { get; set; }
        public string Uwagi { get; set; }
        public string Odebral { get; set; }
        public decimal ZaplaconoNatychmiast { get; set; }
        public List<PozycjaDokumentu> Pozycje { get; } = new List<PozycjaDokumentu>();
        /// <summary>The document that settled this one (a PZ for an FZ, a WZ for an FS…).</summary>
        public Dokument DokumentPowiazany { get; set; }
        /// <summary>The document this one was filled from; linked to it when this one is saved.</summary>
        public Dokument DokumentZrodlowy { get; set; }
        public bool Zamkniety { get; set; }
    }

    public class DokumentDS : Dokument { }
    public class DokumentDZ : Dokument { }
    public class DokumentPZ : Dokument { }
    public class DokumentWZ : Dokument { }
    public class DokumentPW : Dokument { }
    public class DokumentRW : Dokument { }
    public class DokumentZK : Dokument { }
    public class DokumentZD : Dokument { }
    public class DokumentMMW : Dokument
    {
        public Magazyn MagazynDocelowy { get; set; }
    }
    public class DokumentMMP : Dokument
    {
        /// <summary>The issue half of a one-step move (UtworzJakoPrzesuniecieJednokrokowe).</summary>
        public DokumentMMW DokumentMMW { get; set; }
    }
    public class SpisInwentaryzacyjny : Dokument
    {
        public Sygnatura NumerSpisu => NumerWewnetrzny;
    }

    /// <summary>One validation failure: the names of the members that failed.</summary>
    public class BladWalidacji
    {
        public Dictionary<string, string> MemberErrors { get; } = new Dictionary<string, string>();
        public bool HasErrors => MemberErrors.Count > 0;
    }
}
