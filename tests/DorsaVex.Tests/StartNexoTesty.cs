/*
 * Each case starts its own program with a single wrong setting, then checks that the console shows
 * every expected cause and never shows the operator login success.
 */
namespace DorsaVex.Tests;

/// <summary>The Nexo start-up check with a wrong setting: each cause is logged and the service still starts.</summary>
public class StartNexoTesty
{
    [Theory]
    [InlineData("ConnectionPluginSettings__UserPassword", "zle",
        "Nexo: BŁĄD logowania operatora 'Szef' - sprawdź UserLogin/UserPassword. BŁĄD: Sfera odmówiła logowania operatora 'Szef'")]
    [InlineData("CustomSettings__NexoSDKPath", "/brak/sdk",
        "Niepoprawne NexoSDKPath, popraw - lub skasuj, SDK wyszuka się automatycznie.|Nexo deployment (auto):")]
    [InlineData("ConnectionPluginSettings__DataBase", "Brak", "Nexo: BŁĄD POŁĄCZENIA Z BAZĄ - przerywam inicjalizację Nexo.")]
    public void Start_ZBlednymUstawieniemLogujePrzyczyne(string klucz, string wartosc, string wpisy)
    {
        using var p = new UruchomionyProgram("NEXO", (klucz, wartosc));
        // The third argument holds one or more expected console entries separated by '|', so the
        // SDK-path case checks both of its entries.
        foreach (var wpis in wpisy.Split('|'))
            Assert.Contains(wpis, p.Wyjscie);
        Assert.DoesNotContain("logowanie operatora 'Szef' - OK", p.Wyjscie);
    }
}
