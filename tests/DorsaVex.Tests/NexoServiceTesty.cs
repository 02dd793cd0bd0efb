/*
 * Calls NexoService directly and checks that a contractor search by NIP marks its result with
 * IsFiltrIdx2 set to True when Initialize's last argument names groups.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NexoPlugin.Services;

namespace DorsaVex.Tests;

public class NexoServiceTesty
{
    [Fact]
    public void Kontrahenci_ZFiltramiGrupZUstawienKlienciGrupy()
    {
        var n = new NexoService(NullLogger<NexoService>.Instance);
        n.Initialize(UruchomionyProgram.SqlServer, "Demo", "sa", "Demo123!", "Szef", "robocze", "Podstawowy", "", "", "firmy,wszyscy");
        var k = n.GetContractors("NIP", "779");
        Assert.Equal("True", k.SelectSingleNode("//PrivovioContractorItems/IsFiltrIdx2")?.InnerText);
    }
}
