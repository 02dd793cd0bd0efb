/*
 * Drives the Nexo variant of the program over HTTP; every test shares the one running instance
 * from the Nexo collection fixture and checks exact answers against the seeded data. Reads go
 * through Get, which parses the body as JSON, and Lista, which pulls one field out of every
 * element of a result array. Writes post JSON built by Nowy or Kompletacja and compare only the
 * body text, so refusals are checked by their exact message. Completions that succeed each target
 * a different seeded document, since what they settle stays settled in the shared program.
 */
using Newtonsoft.Json.Linq;

namespace DorsaVex.Tests;

/// <summary>The jobs of the service with PluginName NEXO, over HTTP against one running program.</summary>
[Collection("Nexo")]
public class NexoTesty
{
    private readonly UruchomionyProgram p;
    /// <summary>
    /// Documents created here are numbered in the current year, unlike the seeded ones, whose year
    /// is fixed in the data.
    /// </summary>
    private static readonly string Rok = DateTime.Now.Year.ToString();

    public NexoTesty(ProgramNexo program) => p = program.P;

    private JToken Get(string adres) => JToken.Parse(p.Get(adres));

    /// <summary>
    /// Order is kept, so callers compare lists in the order the program answers; a missing array
    /// makes the test throw.
    /// </summary>
    private static string[] Lista(JToken t, string pole, string wartosc) => t[pole]!.Select(x => (string)x[wartosc]!).ToArray();

    [Fact]
    public void Start_SprawdzaWersjeBazyISdkILogujeOperatora()
    {
        // Wyjscie holds what the program printed, so these checks cover the startup version
        // comparison and the operator login.
        string log = p.Wyjscie;
        Assert.Contains("Nexo: wersja bazy = 55.1.0.7000", log);
        Assert.Contains("Nexo: wersje ZGODNE - SDK=55.1.0.7000, Baza=55.1.0.7000", log);
        Assert.Contains("Nexo: logowanie operatora 'Szef' - OK", log);
    }

    [Fact]
    public void Health_OdpowiadaNaObuAdresach()
    {
        // Both the root and /health answer with the health JSON.
        Assert.Equal("healthy", (string)Get("/")["status"]!);
        Assert.Equal("DorsaVex", (string)Get("/health")["service"]!);
        // A foreign site's page may read the answer, but without the browser's credentials.
        var zapytanie = new HttpRequestMessage(HttpMethod.Get, "/health");
        zapytanie.Headers.Add("Origin", "http://obca.example");
        var odp = p.Http.Send(zapytanie);
        Assert.Equal("*", odp.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.False(odp.Headers.Contains("Access-Control-Allow-Credentials"));
    }

    [Fact]
    public void Wersja_PodajeMajorMinorBuild()
    {
        // The version comes back as plain text, not JSON, on both the long and the short route.
        Assert.Equal("1.0.0", p.Get("/privovio/version"));
        Assert.Equal("1.0.0", p.Get("/privovio/ver"));
    }

    [Fact]
    public void TypyDokumentow_TylkoTeKtoreNexoObsluguje()
    {
        // Order matters; Nexo splits the transfer into MMW and MMP, where the Optima variant lists
        // a single MM.
        Assert.Equal(new[] { "PZ", "FZ", "PW", "RW", "INW", "WZ", "FS", "ZK", "ZD", "PA", "MMW", "MMP" },
            Get("/privovio/documenttypes").Select(x => (string)x!).ToArray());
    }

    [Fact]
    public void TestBazy_CzytaLiczbeMagazynow()
    {
        string odp = p.Get("/privovio/test");
        // The count of 3 agrees with the three warehouses listed below, and the password from the
        // settings must not appear in the report.
        Assert.Contains("baza:Nexo_Demo; stan:Open; testowy odczyt ilości magazynów: 3;", odp);
        Assert.DoesNotContain("Demo123!", odp);
    }

    [Fact]
    public void Magazyny_ZBazy()
    {
        var m = Get("/privovio/warehouses");
        Assert.False((bool)m["isError"]!);
        Assert.Equal(new[] { "Magazyn główny", "Sklep", "Hurtownia" }, Lista(m, "privovioWarehouseItems", "name"));
    }

    [Theory]
    [InlineData("NAME/alfa", "Hurtownia Alfa Sp. z o.o.")]
    [InlineData("SYMBOL/AM", "Gamma Dostawy S.A.")]
    [InlineData("NIP/779", "Sklep Beta")]
    [InlineData("", "Hurtownia Alfa Sp. z o.o.|Sklep Beta|Jan Kowalski|Gamma Dostawy S.A.")]
    [InlineData("NAME/a/Dostawcy", "Hurtownia Alfa Sp. z o.o.|Gamma Dostawy S.A.")]
    public void Kontrahenci_PoKluczu(string klucz, string nazwy)
    {
        // The key is a search field and a value joined by '/', or empty for all contractors. A
        // third segment narrows further: NAME/a matches all four seeded names, but with Dostawcy
        // it yields only two.
        var k = Get("/privovio/contractors/" + klucz);
        // A single match still comes back as a list of one.
        Assert.Equal(nazwy.Split('|'), Lista(k, "privovioContractorItems", "name"));
    }

    [Theory]
    [InlineData("FROMNAME/mleko", "5900000000011|5900000000028")]
    [InlineData("LOCATION/chleb", "5900000000035")]
    [InlineData("SYMBOL/KAW", "5900000000042|5900000000059")]
    [InlineData("EAN/5900000000080", "5900000000080")]
    [InlineData("FROMEAN/590000000009", "5900000000097")]
    [InlineData("WAREHOUSE/3", "5900000000066|5900000000097")]
    [InlineData("WAREHOUSE+EAN/1/5900000000035", "5900000000035")]
    [InlineData("WAREHOUSE+FROMEAN/2/5900000000073", "5900000000073")]
    [InlineData("WAREHOUSE+FROMNAME/2/woda", "5900000000073|5900000000080")]
    [InlineData("WAREHOUSE+SYMBOL/1/CUK", "5900000000066")]
    [InlineData("WAREHOUSE+CONTRACTOR+EAN/1/2/5900000000011", "5900000000011")]
    [InlineData("WAREHOUSE+CONTRACTOR+FROMNAME/3/4/herbata", "5900000000097")]
    [InlineData("WAREHOUSE+CONTRACTOR+SYMBOL/2/4/KAWA", "5900000000042|5900000000059")]
    public void Produkty_PoKazdymKluczu(string klucz, string kody)
    {
        // Filters named before the slash take their values in the same order after it. FROMEAN
        // finds by leading digits, so the 12-digit 590000000009 yields the single code
        // 5900000000097. Barcodes are sorted before comparing, so answer order is not tested.
        var pr = Get("/privovio/products/" + klucz);
        Assert.False((bool)pr["isError"]!);
        Assert.Equal(kody.Split('|'), Lista(pr, "privovioProducts", "barcode").Order().ToArray());
    }

    [Fact]
    public void Produkty_CenaWedlugTypuDokumentuAPozaTypamiTekstJson()
    {
        // The first route segment picks the price for the same product: FS answers 6.49 with
        // whatPrices CenySprz.Brutto, and PZ answers 4.10 with CenyEw.
        var fs = Get("/FS/products/SYMBOL/CHLEB")["privovioProducts"]![0]!;
        Assert.Equal(6.49m, (decimal)fs["price"]!);
        Assert.Equal("CenySprz.Brutto", (string)fs["whatPrices"]!);
        var pz = Get("/PZ/products/SYMBOL/CHLEB")["privovioProducts"]![0]!;
        Assert.Equal(4.10m, (decimal)pz["price"]!);
        Assert.Equal("CenyEw.", (string)pz["whatPrices"]!);
        // Neither a document type nor PRIVOVIO: the plugin answers the JSON made of the XML itself.
        var tekst = Get("/sklep/products/SYMBOL/CHLEB");
        // With no isError field and property names cased as in the XML, the answer is the plain
        // conversion rather than the usual response object.
        Assert.Null(tekst["isError"]);
        Assert.Equal("CHLEB", (string)tekst["PrivovioProducts"]!["Symbol"]!);
    }

    [Theory]
    [InlineData("1", "ZK 1/2026|PZ 1/2026|WZ 2/2026|FS 1/2026")]
    [InlineData("anynumber/1/FS", "FS 1/2026")]
    [InlineData("anynumberoryg/1/WZ/777", "PZ 1/2026")]
    [InlineData("contractor/1/beta", "WZ 2/2026|FS 1/2026")]
    [InlineData("date/2/20261201", "ZD 1/2026")]
    public void Dokumenty_Wyszukiwanie(string adres, string numery)
    {
        // Results are compared in order; the date segment is written as year, month and day
        // digits.
        var d = Get("/privovio/documents/" + adres);
        Assert.Equal(numery.Split('|'), Lista(d, "privovioDocumentItems", "number"));
    }

    [Theory]
    [InlineData("show")]
    [InlineData("showic")]
    [InlineData("number")]
    [InlineData("supernumber")]
    public void Dokument_ZPozycjamiScalonymiPoKodach(string klucz)
    {
        // The document number, with its space and slashes, follows the warehouse id in the route,
        // and all four keys must give the same document. Positions are merged by product: the
        // first holds 5900000000011 followed by ', *', with both of its codes listed in
        // description.
        var d = Get($"/privovio/documents/{klucz}/1/FS 1/2026");
        Assert.Equal("FS 1/2026", (string)d["number"]!);
        var poz = d["privovioProducts"]!;
        Assert.Equal(2, poz.Count());
        Assert.Equal("5900000000011, *", (string)poz[0]!["barcode"]!);
        Assert.Equal("5900000000011|5900000000028", (string)poz[0]!["description"]!);
        Assert.Equal("5900000000035", (string)poz[1]!["barcode"]!);
        // One position: the document still answers it as a list of one.
        var jedna = Get($"/privovio/documents/{klucz}/1/WZ 2/2026")["privovioProducts"]!.Single();
        Assert.Equal("CUKIER", (string)jedna["symbol"]!);
        Assert.Equal(3.00m, (decimal)jedna["quantity"]!);
    }

    [Theory]
    [InlineData("show/1", "Route error.")]
    [InlineData("foo/1/x", "Błędny argument url")]
    [InlineData("show/x/FS 1/2026", "Błędny argument url")]
    public void Dokumenty_BlednyAdres(string adres, string blad)
    {
        // show/1 lacks the number and is a route error; an unknown key or a non-numeric warehouse
        // id is a bad argument.
        var d = Get("/privovio/documents/" + adres);
        Assert.True((bool)d["isError"]!);
        Assert.Contains(blad, (string)d["error"]!);
    }

    /// <summary>
    /// Only the body is kept; these tests do not check the status code.
    /// </summary>
    private string Dokument(string tresc) => p.Post("/privovio/documents", tresc).Tresc;

    /// <summary>
    /// kontrahent is pasted in raw, so callers pass a JSON literal: a number, null or a quoted
    /// string. The default position asks for 2 szt. of CUKIER.
    /// </summary>
    private static string Nowy(string typ, int magazyn, string kontrahent, string pozycje = "{\"Symbol\":\"CUKIER\",\"Jm\":\"szt.\",\"Quantity\":2}") =>
        $"{{\"ContentDocType\":\"NEW\",\"DocType\":\"{typ}\",\"WarehouseId\":{magazyn},\"ContractorId\":{kontrahent},\"Uwagi\":\"test\",\"PrivovioProducts\":[{pozycje}]}}";

    [Theory]
    [InlineData("PZ", "4", "PZ")]
    [InlineData("FZ", "4", "FZ")]
    [InlineData("PW", "null", "PW")]
    [InlineData("RW", "1", "RW")]
    [InlineData("INW", "null", "INW")]
    [InlineData("WZ", "2", "WZ")]
    [InlineData("FS", "2", "FS")]
    [InlineData("PA", "null", "PA")]
    [InlineData("PA", "\"3\"", "PA")]
    [InlineData("ZK", "1", "ZK")]
    [InlineData("ZD", "4", "ZD")]
    [InlineData("MMW", "\"2\"", "MMW")]
    [InlineData("MMP", "\"3\"", "MMP")]
    public void Tworzenie_KazdegoTypu(string typ, string kontrahent, string symbol)
    {
        // For MMW and MMP the ContractorId carries the other warehouse, which is why they pass
        // quoted warehouse ids; PA also goes through with no contractor.
        Assert.Matches($"^Utworzono dokument {symbol} \\d+/{Rok}$", Dokument(Nowy(typ, 1, kontrahent)));
    }

    [Fact]
    public void Tworzenie_PrzyjecieZTowaremSpozaKartoteki()
    {
        // The position carries the symbol, name, barcode and price of a product absent from the
        // seeded list, and PZ still accepts it.
        string nowy = "{\"Symbol\":\"NOWY-1\",\"Name\":\"Nowy towar\",\"Barcode\":\"2000000000017\",\"Quantity\":1,\"Price\":9.99}";
        Assert.Matches($"^Utworzono dokument PZ \\d+/{Rok}$", Dokument(Nowy("PZ", 2, "4", nowy)));
    }

    [Theory]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"FS\",\"WarehouseId\":1,\"ContractorId\":\"2\",\"PrivovioProducts\":[]}", "dokument nie zawiera pozycji.")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"FS\",\"WarehouseId\":0,\"ContractorId\":\"2\",\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\",\"Quantity\":1}]}", "dokument nie zawiera magazynu docelowego.")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"FS\",\"WarehouseId\":9,\"ContractorId\":\"2\",\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\",\"Quantity\":1}]}", "Nie znaleziono w Nexo magazynu: 9")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"MMW\",\"WarehouseId\":1,\"ContractorId\":\"x\",\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\",\"Quantity\":1}]}", "Błąd odczytu magazynu docelowego z SubiektNexo dla dokumentu typu MM.")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"MMP\",\"WarehouseId\":1,\"ContractorId\":\"9\",\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\",\"Quantity\":1}]}", "Nie znaleziono w Nexo magazynu docelowego: 9")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"WZ\",\"WarehouseId\":1,\"ContractorId\":\"abc\",\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\",\"Quantity\":1}]}", "Błąd odczytu Id kontrahenta:abc-(nie jest wartością numeryczną)")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"ZK\",\"WarehouseId\":1,\"ContractorId\":\"99\",\"ContractorNIP\":\"1\",\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\",\"Quantity\":1}]}", "Brak w Nexo kontrahenta o Id:99 (NIP:1)")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"PC\",\"WarehouseId\":1,\"Number\":\"X\",\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\",\"Quantity\":1}]}", "Brak implementacji typu dokumentu PC dla X")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"RW\",\"WarehouseId\":1,\"ContractorId\":\"1\",\"PrivovioProducts\":[{\"Symbol\":\"BRAK\",\"Quantity\":1}]}", "Błąd w tworzeniu dokumentu: Pozycje")]
    public void Tworzenie_Odmowy(string tresc, string blad)
    {
        // Each body breaks one rule: empty positions, a missing or unknown warehouse, a
        // non-numeric or absent contractor, an unsupported type PC, or an unknown symbol BRAK that
        // fails only when positions are saved. The full message must match.
        Assert.Equal(blad, Dokument(tresc));
    }

    /// <summary>
    /// rodzaj is COMPLETE or INCOMPLETE; every position carries the same fixed barcode next to the
    /// chosen symbol.
    /// </summary>
    private static string Kompletacja(string typ, string numer, string rodzaj, int magazyn = 1, string symbol = "CUKIER") =>
        $"{{\"ContentDocType\":\"{rodzaj}\",\"DocType\":\"{typ}\",\"Number\":\"{numer}\",\"WarehouseId\":{magazyn},\"PrivovioProducts\":[{{\"Symbol\":\"{symbol}\",\"Barcode\":\"5900000000073\",\"Quantity\":1}}]}}";

    [Theory]
    [InlineData("ZK", "ZK 1/2026", "COMPLETE", "^Rozliczono dokumentem WZ \\d+/")]
    [InlineData("ZD", "ZD 1/2026", "INCOMPLETE", "^Rozliczono dokumentem PZ: PZ \\d+/")]
    [InlineData("PZ", "PZ 1/2026", "COMPLETE", "^Rozliczono dokumentem FZ \\d+/")]
    [InlineData("WZ", "WZ 2/2026", "COMPLETE", "^Rozliczono dokumentem FS \\d+/")]
    [InlineData("FS", "FS 1/2026", "INCOMPLETE", "^Sprzedaz_WydanoWykonano - Rozliczono dokumentem: WZ$")]
    [InlineData("PW", "PW 1/2026", "COMPLETE", "^Rozliczono dokumentem PW 1/2026$")]
    public void Kompletacja_RozliczaOtwartyDokument(string typ, string numer, string rodzaj, string wynik)
    {
        // Each open document is settled by its follow-up: ZK by WZ, ZD by PZ, PZ by FZ, WZ by FS
        // and FS by WZ, while PW names itself.
        Assert.Matches(wynik, Dokument(Kompletacja(typ, numer, rodzaj)));
    }

    [Fact]
    public void Kompletacja_DrugiRazOdmowiona()
    {
        // The first completion of FZ 1 in warehouse 2 succeeds, and the repeat is refused because
        // the linked document now exists. ZK 2 and FS 2 are refused from the seeded state alone.
        Assert.Matches("^Rozliczono dokumentem PZ \\d+/", Dokument(Kompletacja("FZ", "FZ 1/2026", "COMPLETE", 2)));
        Assert.Equal("Błąd kompletacji dokumentu FZ 1/2026: wystawiono już dokument powiązany.", Dokument(Kompletacja("FZ", "FZ 1/2026", "COMPLETE", 2)));
        Assert.Equal("Błąd kompletacji dokumentu ZK 2/2026: dokument jest już zamkniety.", Dokument(Kompletacja("ZK", "ZK 2/2026", "COMPLETE")));
        Assert.Equal("Błąd kompletacji dokumentu FS 2/2026: wystawiono już dokument powiązany.", Dokument(Kompletacja("FS", "FS 2/2026", "COMPLETE")));
        // A faktura that cannot be saved leaves its PZ or WZ in place, so the next try finds it again.
        foreach (var (typ, numer) in new[] { ("PZ", "PZ 2/2026"), ("WZ", "WZ 3/2026") })
            for (int i = 0; i < 2; i++)
                Assert.Equal("Błąd w rozliczeniu dokumentu: Pozycje", Dokument(Kompletacja(typ, numer, "COMPLETE")));
    }

    [Theory]
    [InlineData("{\"ContentDocType\":\"COMPLETE\",\"DocType\":\"ZK\",\"Number\":\"ZK 1/2026\",\"WarehouseId\":1}", "dokument nie zawiera pozycji.")]
    [InlineData("{\"ContentDocType\":\"COMPLETE\",\"DocType\":\"ZK\",\"Number\":\"ZK 1/2026\",\"WarehouseId\":-1,\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\"}]}", "Brak Id magazynu.")]
    [InlineData("{\"ContentDocType\":\"COMPLETE\",\"DocType\":\"RW\",\"Number\":\"RW 1/2026\",\"WarehouseId\":1,\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\"}]}", "WelneVan-Brak implementacji typu dokumentu RW 1/2026")]
    [InlineData("{\"ContentDocType\":\"INCOMPLETE\",\"DocType\":\"WZ\",\"Number\":\"WZ 9/2026\",\"WarehouseId\":1,\"PrivovioProducts\":[{\"Symbol\":\"CUKIER\"}]}", "Błąd kompletacji dokumentu WZ 9/2026: brak dokumentu.")]
    public void Kompletacja_Odmowy(string tresc, string blad)
    {
        // Completion is refused with no positions, a warehouse id of -1, a type such as RW that
        // cannot be completed, or a number not in the data.
        Assert.Equal(blad, Dokument(tresc));
    }
}
