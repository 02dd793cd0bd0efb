/*
 * Turns a SqlException and the connection string that caused it into a short Polish title and a
 * longer Polish message. ZdiagnozujSqlBlad sorts ex.Number into four groups: unreachable instance,
 * missing database, rejected login, or anything else. Depending on the group, it adds the locally
 * registered instances, the databases visible through master, or the result of a test login to
 * master. Those helpers open their own connections with a five-second timeout and turn every
 * exception into message text.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace WelneVanShared.Helper;

public static class SqlHelper
{
  public static (string Temat, string Info) ZdiagnozujSqlBlad(SqlException ex, string connectionString)
  {
    // Parsing the failing string again lets each message name the exact server, database and login
    // used. A string the builder cannot parse throws here, before any diagnosis.
    var b = new SqlConnectionStringBuilder(connectionString);
    string serwer = b.DataSource;
    string bazaDane = b.InitialCatalog;
    string login = b.UserID;

    switch (ex.Number)
    {
      // instancja/host nie odpowiada
      case 2:
      case 40:    // could not open a connection to SQL Server
      case 53:
      case 87:
      case -2:
      case -1:
      case 10060:
      case 10061:
      case 11001:
      case 1231:
        // The instance list comes from the registry of the machine running this code, not from the
        // target server.
        return ("Błąd SQL (instancja niedostępna)", $"BŁĄD SqlServer -> nie można połączyć się z serwerem '{serwer}'. " + $"Wybrany serwer: '{serwer}'. Dostępne lokalne instancje: {WypiszLokalneInstancje()}. " + $"Sprawdź nazwę instancji, usługę SQL, SQL Browser, firewall. (SQL nr {ex.Number}: {ex.Message})");

      // baza nie istnieje lub nie można jej otworzyć
      case 4060:  // cannot open database requested
      case 911:   // baza nie istnieje
        return ("Błąd SQL (baza niedostępna)",
          $"BŁĄD DataBase -> nie można otworzyć bazy '{bazaDane}' na '{serwer}'. " +
          $"Dostępne bazy: {WypiszDostepneBazy(serwer, login, b.Password)}. (SQL nr {ex.Number})");

      // połączenie nawiązane, ale logowanie odrzucone
      case 18456: // login odrzucony
      case 233:   // connection closed
      case 18452:
        // Retrying the same credentials against master separates the two causes. If master opens,
        // the login is valid and only the requested database is refused. Otherwise the login or
        // password is treated as wrong, and the test's own error is added to the message.
        var (master, blad) = TestujLoginNaMaster(serwer, login, b.Password);
        if (master)
        {
          return ("Błąd SQL (baza niedostępna)",
            $"BŁĄD DataBase -> login '{login}' poprawny, ale nie można otworzyć bazy '{bazaDane}'. " +
            $"Dostępne bazy: {WypiszDostepneBazy(serwer, login, b.Password)}. (pierwotny SQL nr {ex.Number})");
        }
        return ("Błąd SQL (login/hasło)",
          $"BŁĄD SqlLogin/SqlPassword -> logowanie odrzucone dla '{login}' na '{serwer}'. " +
          $"Instancja poprawna, ale login lub hasło błędne. (SQL nr {ex.Number}; test master: {blad})");

      default:
        return ("Błąd SQL (połączenie)", $"BŁĄD SQL (nr {ex.Number}): {ex.Message}. Serwer='{serwer}', Baza='{bazaDane}', SqlLogin='{login}'.");
    }
  }

  /// <summary>
  /// Queries sys.databases in master with the given login and returns the names sorted and
  /// comma-joined, for example "master, model, tempdb". An empty result gives a placeholder, and a
  /// failure gives the exception message instead of throwing.
  /// </summary>
  public static string WypiszDostepneBazy(string serwer, string login, string? pass)
  {
    try
    {
      string cs = new SqlConnectionStringBuilder
      {
        DataSource = serwer ?? "", UserID = login ?? "", Password = pass ?? "",
        InitialCatalog = "master", Encrypt = false, TrustServerCertificate = true, ConnectTimeout = 5
      }.ConnectionString;
      using var cn = new SqlConnection(cs);
      cn.Open();
      using var cmd = new SqlCommand("select name from sys.databases order by name", cn);
      using var r = cmd.ExecuteReader();
      var lista = new List<string>();
      while (r.Read()) lista.Add(r.GetString(0));
      return lista.Count > 0 ? string.Join(", ", lista) : "(brak / brak uprawnień)";
    }
    catch (Exception ex)
    {
      return "(nie udało się pobrać listy baz: " + ex.Message + ")";
    }
  }

  public static string WypiszLokalneInstancje()
  {
    try
    {
      // Each value name under this key is an instance name. MSSQLSERVER is shown as the bare
      // machine name and any other name as machine\name, so on PC1 the values MSSQLSERVER and
      // SQLEXPRESS give "PC1, PC1\SQLEXPRESS".
      using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
      if (key is null) return "(brak lokalnych instancji w rejestrze)";
      var nazwy = key.GetValueNames();
      if (nazwy.Length == 0) return "(brak)";
      string maszyna = Environment.MachineName;
      return string.Join(", ", nazwy.Select(n => n == "MSSQLSERVER" ? maszyna : maszyna + "\\" + n));
    }
    catch (Exception ex)
    {
      return "(nie udało się odczytać rejestru: " + ex.Message + ")";
    }
  }

  /// <summary>
  /// Reports whether master opened with these credentials. A SqlException yields "nr
  /// &lt;number&gt;: &lt;message&gt;", and any other exception yields only its message.
  /// </summary>
  private static (bool Ok, string Blad) TestujLoginNaMaster(string serwer, string login, string? pass)
  {
    try
    {
      string cs = new SqlConnectionStringBuilder
      {
        DataSource = serwer ?? "", UserID = login ?? "", Password = pass ?? "",
        InitialCatalog = "master", Encrypt = false, TrustServerCertificate = true, ConnectTimeout = 5
      }.ConnectionString;
      using var cn = new SqlConnection(cs);
      cn.Open();
      return (cn.State == System.Data.ConnectionState.Open, "");
    }
    catch (SqlException ex)
    {
      return (false, $"nr {ex.Number}: {ex.Message}");
    }
    catch (Exception ex)
    {
      return (false, ex.Message);
    }
  }
}
