/*
 * Checks that SqlHelper.ZdiagnozujSqlBlad turns a SqlException from a failed open or statement
 * into a subject and a detail text. There is one case each for a wrong password, a missing
 * database, a login with no access to its database, and any other SQL error. The last test shows
 * NexoService and OptimaService answering that subject in an error element instead of data. Every
 * case connects to UruchomionyProgram.SqlServer with logins and databases the server is seeded
 * with.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using NexoPlugin.Services;
using OptimaPlugin.Services;
using WelneVanShared.Helper;

namespace DorsaVex.Tests;

/// <summary>SqlHelper's diagnosis of a database that cannot be opened, and how the plugins report it.</summary>
public class DiagnozaBazyTesty
{
    /// <summary>
    /// Encryption is off and the timeout is five seconds, so an open that cannot complete gives up
    /// quickly.
    /// </summary>
    private static string Polaczenie(string serwer, string baza, string login, string haslo) =>
        $"data source={serwer};user id={login};password={haslo};initial catalog={baza};Encrypt=False;Connect Timeout=5";

    /// <summary>
    /// With no statement, the SqlException must come from Open. A statement is only run once the
    /// open succeeds, and its error is diagnosed the same way.
    /// </summary>
    private static (string Temat, string Info) Diagnoza(string cs, string sql = null)
    {
        try
        {
            using var c = new SqlConnection(cs);
            c.Open();
            new SqlCommand(sql, c).ExecuteNonQuery();
        }
        catch (SqlException ex)
        {
            return SqlHelper.ZdiagnozujSqlBlad(ex, cs);
        }
        // Reached only when nothing threw, so a case the server unexpectedly accepts fails the
        // test.
        throw new InvalidOperationException("Brak błędu SQL.");
    }

    [Fact]
    public void BledneHaslo_LoginOdrzuconyTakzeNaMaster()
    {
        var (temat, info) = Diagnoza(Polaczenie(UruchomionyProgram.SqlServer, "Demo", "sa", "zle"));
        Assert.Equal("Błąd SQL (login/hasło)", temat);
        Assert.Contains("test master: nr 18456", info);
    }

    [Fact]
    public void BrakBazy_ZListaDostepnych()
    {
        var (temat, info) = Diagnoza(Polaczenie(UruchomionyProgram.SqlServer, "Nexo_Brak", "sa", "Demo123!"));
        Assert.Equal("Błąd SQL (baza niedostępna)", temat);
        Assert.Contains("nie można otworzyć bazy 'Nexo_Brak'", info);
        Assert.Contains("Dostępne bazy: Demo, Nexo_Demo.", info);
    }

    [Fact]
    public void LoginBezDostepuDoBazy_PoprawnyNaMaster()
    {
        var (temat, info) = Diagnoza(Polaczenie(UruchomionyProgram.SqlServer, "Demo", "serwis", "Serwis1"));
        Assert.Equal("Błąd SQL (baza niedostępna)", temat);
        Assert.Contains("login 'serwis' poprawny, ale nie można otworzyć bazy 'Demo'", info);
    }

    [Fact]
    public void InnyBlad_ZNumerem()
    {
        var (temat, info) = Diagnoza(Polaczenie(UruchomionyProgram.SqlServer, "Demo", "sa", "Demo123!"), "select x from CDN.Brak");
        Assert.Equal("Błąd SQL (połączenie)", temat);
        Assert.StartsWith("BŁĄD SQL (nr 208)", info);
    }

    [Fact]
    public void Pluginy_ZwracajaDiagnozeZamiastDanych()
    {
        var nexo = new NexoService(NullLogger<NexoService>.Instance);
        nexo.Initialize(UruchomionyProgram.SqlServer, "Demo", "sa", "zle", "Szef", "robocze", "Podstawowy", "", "", "");
        Assert.Equal("<error>Błąd SQL (login/hasło)</error>", nexo.GetWarehouses("").OuterXml);
        // DbTest's report must not repeat the password given to Initialize.
        Assert.DoesNotContain("zle", nexo.DbTest());
        var optima = new OptimaService(NullLogger<OptimaService>.Instance);
        optima.Initialize(Polaczenie(UruchomionyProgram.SqlServer, "Brak", "sa", "Demo123!"), "ADMIN", "", "Demo", "", "", "", "", "", "", "11111", true, false, false, 1);
        Assert.Equal("<error>Błąd SQL (baza niedostępna)</error>", optima.GetContractors("NAME", "a").OuterXml);
    }
}
