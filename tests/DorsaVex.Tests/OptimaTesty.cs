/*
 * Drives the Optima variant of the program over HTTP through the one instance shared by the Optima
 * collection. Reads are checked against seeded data, with document numbers written with slashes
 * and contractors named by code. Creating or completing a valid document can only get as far as
 * logging in over COM, because the COM object is not registered, so those tests check that
 * refusal. Bodies that break a rule are refused earlier with their own messages, and an unreadable
 * body gives HTTP 500.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace DorsaVex.Tests;

/// <summary>The jobs of the service with PluginName OPTIMA, over HTTP against one running program.</summary>
[Collection("Optima")]
public class OptimaTesty
{
    private readonly UruchomionyProgram p;

    public OptimaTesty(ProgramOptima program) => p = program.P;

    private JToken Get(string adres) => JToken.Parse(p.Get(adres));

    private static string[] Lista(JToken t, string pole, string wartosc) => t[pole]!.Select(x => (string)x[wartosc]!).ToArray();

    [Fact]
    public void Start_LogujeDoKonsoliIPlikuIWybieraPluginZUstawien()
    {
        // Log checks look at the console output and at any log*.log file under the program
        // folder's Logs directory; one file holding the marker is enough.
        p.Get("/privovio/test");
        Assert.Contains(">>> WERSJA Z DIAGNOSTYKĄ", p.Wyjscie);
        Assert.Contains($"Optima Initialize OK. Server='{UruchomionyProgram.SqlServer}', Baza='Demo'", p.Wyjscie);
        var pliki = Directory.GetFiles(Path.Combine(UruchomionyProgram.Folder, "Logs"), "log*.log");
        Assert.Contains(pliki, plik => File.ReadAllText(plik).Contains(">>> WERSJA Z DIAGNOSTYKĄ"));
    }

    [Fact]
    public void TypyDokumentow_TeKtoreOptimaObsluguje()
    {
        // Order matters; unlike the Nexo variant, this lists MM once and adds PWP, PPR, INI, WPS
        // and WWU.
        Assert.Equal(new[] { "PZ", "FZ", "PW", "RW", "INW", "WZ", "FS", "ZK", "ZD", "PA", "MM", "PWP", "PPR", "INI", "WPS", "WWU" },
            Get("/privovio/documenttypes").Select(x => (string)x!).ToArray());
    }

    [Fact]
    public void TestBazy_PolaczenieIWersjaSerwera()
    {
        Assert.Contains("Optima: połączenie OK. SqlServerStandIn", p.Get("/privovio/test"));
    }

    [Fact]
    public void Magazyny_ZBazy()
    {
        Assert.Equal(new[] { "MAGAZYN", "SKLEP" }, Lista(Get("/privovio/warehouses"), "privovioWarehouseItems", "name"));
    }

    [Theory]
    [InlineData("NAME/alfa", "ALFA")]
    [InlineData("SYMBOL/AM", "GAMMA")]
    [InlineData("NIP/779", "BETA")]
    public void Kontrahenci_PoKluczu(string klucz, string kod)
    {
        // Each search must find exactly one contractor, identified by its code rather than by a
        // number.
        Assert.Equal(new[] { kod }, Lista(Get("/privovio/contractors/" + klucz), "privovioContractorItems", "contractorIdInWarehouse"));
    }

    [Theory]
    [InlineData("FROMNAME/mleko", "5900000000011|5900000000028")]
    [InlineData("SYMBOL/KAW", "5900000000042|5900000000059")]
    [InlineData("EAN/5900000000080", "5900000000080")]
    [InlineData("FROMEAN/590000000009", "5900000000097")]
    [InlineData("WAREHOUSE/2", "5900000000042|5900000000059|5900000000066|5900000000073|5900000000080")]
    [InlineData("WAREHOUSE+FROMEAN/1/590000000003", "5900000000035")]
    [InlineData("WAREHOUSE+FROMNAME/2/woda", "5900000000073|5900000000080")]
    [InlineData("WAREHOUSE+CONTRACTOR+SYMBOL/1/BETA/HERB", "5900000000097")]
    public void Produkty_PoKluczu(string klucz, string kody)
    {
        // Barcodes are sorted before comparing; the contractor segment takes a code such as BETA.
        Assert.Equal(kody.Split('|'), Lista(Get("/privovio/products/" + klucz), "privovioProducts", "barcode").Order().ToArray());
    }

    [Fact]
    public void Produkty_CenaWedlugTypuDokumentuIUwagiZMagazynow()
    {
        var fs = Get("/FS/products/SYMBOL/CHLEB")["privovioProducts"]![0]!;
        Assert.Equal(6.49m, (decimal)fs["price"]!);
        Assert.Equal("CenySprz.brutto", (string)fs["whatPrices"]!);
        // Each note line holds a warehouse name, '|', the quantity padded to a fixed width, and
        // the unit. CHLEB has one such line, while the milk read for PZ has two.
        Assert.Equal(new[] { "MAGAZYN|     35.00 SZT" }, fs["info"]![0]!["note"]!.Select(n => (string)n!).ToArray());
        var pz = Get("/PZ/products/EAN/5900000000011")["privovioProducts"]![0]!;
        Assert.Equal(2.80m, (decimal)pz["price"]!);
        Assert.Equal(2, pz["info"]![0]!["note"]!.Count());
    }

    [Theory]
    [InlineData("1", "PZ/1/2026|FS/1/2026|ZK/1/2026")]
    [InlineData("anynumber/1/FS", "FS/1/2026")]
    [InlineData("anynumberoryg/1/ZK", "ZK/1/2026")]
    [InlineData("contractor/2/gamma", "ZD/1/2026")]
    [InlineData("date/1/20261201", "FS/1/2026|ZK/1/2026")]
    public void Dokumenty_Wyszukiwanie(string adres, string numery)
    {
        // Document numbers keep their slashes, and results are compared in order.
        Assert.Equal(numery.Split('|'), Lista(Get("/privovio/documents/" + adres), "privovioDocumentItems", "number"));
    }

    [Fact]
    public void Dokument_PozycjeScalonePoKodachIIlosciach()
    {
        // The document number takes the last three route segments after warehouse 1. MLEKO1's
        // lines are merged into one position of quantity 5 at 12.00, with ', *' after its first
        // code and all its codes listed in description.
        var d = Get("/privovio/documents/show/1/FS/1/2026");
        Assert.Equal(2, (int)d["productsCount"]!);
        var mleko = d["privovioProducts"]!.Single(x => (string)x["symbol"]! == "MLEKO1");
        Assert.Equal(5.00m, (decimal)mleko["quantity"]!);
        Assert.Equal(12.00m, (decimal)mleko["price"]!);
        Assert.Equal("5900000000011, *", (string)mleko["barcode"]!);
        Assert.Equal("5900000000011|5900000000028", (string)mleko["description"]!);
        // One position: the document still answers it as a list of one.
        var cukier = Get("/privovio/documents/number/1/PZ/1/2026")["privovioProducts"]!.Single();
        Assert.Equal("CUKIER", (string)cukier["symbol"]!);
        Assert.Equal(10.00m, (decimal)cukier["quantity"]!);
        var woda = Get("/privovio/documents/showic/2/WZ/1/2026")["privovioProducts"]!.Single();
        Assert.Equal("5900000000073|5900000000080", (string)woda["description"]!);
    }

    [Fact]
    public void Dokument_NiepelnyPomniejszonyOWydane()
    {
        // An incomplete ZK answers what is still to be issued: MLEKO1 is expected at 6 and CHLEB
        // at 5.
        var poz = Get("/privovio/documents/number/1/ZK/1/2026")["privovioProducts"]!;
        Assert.Equal(6.00m, (decimal)poz.Single(x => (string)x["symbol"]! == "MLEKO1")["quantity"]!);
        Assert.Equal(5.00m, (decimal)poz.Single(x => (string)x["symbol"]! == "CHLEB")["quantity"]!);
    }

    [Theory]
    [InlineData("show/1", "Route error.")]
    [InlineData("foo/1/x", "Błędny argument url")]
    [InlineData("show/2/FS/1/2026", "Brak danych.")]
    public void Dokumenty_BlednyAdresLubBrak(string adres, string blad)
    {
        // That FS document belongs to warehouse 1, so asking for it in warehouse 2 finds no data.
        var d = Get("/privovio/documents/" + adres);
        Assert.True((bool)d["isError"]!);
        Assert.Contains(blad, (string)d["error"]!);
    }

    /// <summary>
    /// The expected start of every answer that gets as far as the COM login.
    /// </summary>
    private const string BrakCom = "ERP Optima: Błąd logowania. BŁĄD OptimaApiPath/COM -> obiekt COM 'CDNBase.Application' nie jest zarejestrowany.";

    [Fact]
    public void Tworzenie_DochodziDoLogowaniaCom()
    {
        // ContractorId is given as the code BETA, and the body passes every check made before
        // login.
        string odp = p.Post("/privovio/documents", "{\"ContentDocType\":\"NEW\",\"DocType\":\"FS\",\"WarehouseId\":1,\"ContractorId\":\"BETA\"," +
            "\"PrivovioProducts\":[{\"Symbol\":\"CHLEB\",\"Quantity\":2,\"Price\":6.49}]}").Tresc;
        Assert.StartsWith(BrakCom, odp);
    }

    [Fact]
    public void Kompletacja_DochodziDoLogowaniaCom()
    {
        // The barcode is given in the merged form that the show route answers.
        string odp = p.Post("/privovio/documents", "{\"ContentDocType\":\"INCOMPLETE\",\"DocType\":\"ZK\",\"Number\":\"ZK/1/2026\",\"WarehouseId\":1," +
            "\"PrivovioProducts\":[{\"Symbol\":\"MLEKO1\",\"Barcode\":\"5900000000011, *\",\"Quantity\":6}]}").Tresc;
        Assert.StartsWith(BrakCom, odp);
    }

    [Theory]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"FS\",\"Number\":\"X1\",\"WarehouseId\":1,\"PrivovioProducts\":[{\"Symbol\":\"CHLEB\",\"Quantity\":1}]}", "ERP Optima: dokument X1 nie zawiera kontrahenta.")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"MM\",\"Number\":\"X1\",\"WarehouseId\":1,\"ContractorId\":\"-1\",\"PrivovioProducts\":[{\"Symbol\":\"CHLEB\",\"Quantity\":1}]}", "ERP Optima: dokument X1 nie zawiera magazynu docelowego.")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"INW\",\"WarehouseId\":1,\"PrivovioProducts\":[]}", "ERP Optima: dokument nie zawiera pozycji.")]
    [InlineData("{\"ContentDocType\":\"NEW\",\"DocType\":\"WZ\",\"ContractorId\":\"BETA\",\"WarehouseId\":0,\"PrivovioProducts\":[{\"Symbol\":\"CHLEB\",\"Quantity\":1}]}", "ERP Optima: brak Id magazynu.")]
    [InlineData("{\"ContentDocType\":\"COMPLETE\",\"DocType\":\"ZK\",\"Number\":\"ZK/1/2026\",\"WarehouseId\":0,\"PrivovioProducts\":[{\"Symbol\":\"CHLEB\",\"Quantity\":1}]}", "ERP Optima: brak Id magazynu.")]
    [InlineData("{\"ContentDocType\":\"EDIT\",\"DocType\":\"ZK\"}", "Nieznany błąd.")]
    public void Dokument_Odmowy(string tresc, string blad)
    {
        // Each body is refused before login: no contractor, an MM whose ContractorId of -1 stands
        // for its target warehouse, no positions, warehouse 0 for a new or a completed document,
        // and EDIT, which gets only a general message.
        Assert.Equal(blad, p.Post("/privovio/documents", tresc).Tresc);
    }

    [Theory]
    [InlineData("", "Błąd: Błąd mapowania obiektu PrivovioDocument.")]
    [InlineData("{\"ContentDocType\":\"NONE\",\"DocType\":\"FS\"}", "Błąd: Błąd typu dokumentu (NONE).")]
    public void Dokument_BlednaTresc(string tresc, string blad)
    {
        // Unlike the refusals above, these are answered with status 500: an empty body cannot be
        // mapped, and NONE is not an accepted content type.
        var (status, odp) = p.Post("/privovio/documents", tresc);
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal(blad, odp);
    }
}
