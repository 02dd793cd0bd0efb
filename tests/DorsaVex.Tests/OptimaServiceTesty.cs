/*
 * Calls OptimaService directly with an Optima folder that does not exist, and checks that creating
 * an INW document stops at login, with the reason naming that folder under the result's ERROR key.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OptimaPlugin.Services;
using WelneVanShared.Models;

namespace DorsaVex.Tests;

public class OptimaServiceTesty
{
    [Fact]
    public void Tworzenie_BezKataloguOptimyOdmowioneZPrzyczyna()
    {
        var s = new OptimaService(NullLogger<OptimaService>.Instance);
        s.Initialize($"data source={UruchomionyProgram.SqlServer};user id=sa;password=Demo123!;initial catalog=Demo;Encrypt=False",
            "ADMIN", "", "Demo", "/brak/optimy", "", "", "", "", "", "11111", true, false, false, 2);
        var r = s.CreateDocument(new PrivovioDocument
        {
            ContentDocType = ContentDocumentType.NEW, DocType = DocumentTypes.INW, WarehouseId = 1,
            PrivovioProducts = new List<Product> { new Product { Symbol = "CHLEB", Quantity = 3 } }
        });
        // StartsWith lets further detail follow the reason.
        Assert.StartsWith("ERP Optima: Błąd logowania. BŁĄD ComPath -> katalog Optimy nie istnieje: '/brak/optimy'.", r["ERROR"]);
    }
}
