// Stand-in for InsERT nexo's Sfera SDK (see README): the handle that opens the in-memory ERP on
// a Nexo database and logs an operator in. Only the members the plugin calls.
using System.Reflection;
using InsERT.Mox.Product;
using Microsoft.Data.SqlClient;

namespace InsERT.Moria.Sfera
{
    public sealed class Uchwyt : IDisposable
    {
        private readonly Baza _baza;
        private readonly IProgress<string> _postep;
        private bool _zalogowany;

        /// <summary>
        /// Opens the database with the SQL login (a wrong one throws the SqlException); the ERP's
        /// data is read from it on the first opening in the process and kept afterwards.
        /// </summary>
        public Uchwyt(string serwer, string baza, string loginSql, string hasloSql, IProgress<string> postep = null)
        {
            _postep = postep;
            _postep?.Report($"otwieranie bazy '{baza}' na serwerze '{serwer}'");
            string cs = new SqlConnectionStringBuilder
            {
                DataSource = serwer ?? "", InitialCatalog = baza ?? "", UserID = loginSql ?? "", Password = hasloSql ?? "",
                Encrypt = false, TrustServerCertificate = true
            }.ConnectionString;
            _baza = Baza.Otworz(cs, (serwer + "|" + baza).ToUpperInvariant(), _postep);
        }

        /// <summary>Logs the operator in for the product; a wrong login or password throws.</summary>
        public void ZalogujOperatora(ProductId produkt, string login, string haslo)
        {
            if (!_baza.Operatorzy.Any(o => string.Equals(o.Login, login, StringComparison.OrdinalIgnoreCase) && o.Haslo == (haslo ?? "")))
                throw new UnauthorizedAccessException($"Sfera odmówiła logowania operatora '{login}' do {produkt}: błędny login lub hasło.");
            _zalogowany = true;
            _postep?.Report($"zalogowano operatora '{login}' do {produkt}");
        }

        /// <summary>Hands out the service that implements T, working on this handle's ERP.</summary>
        public T PodajObiektTypu<T>() where T : class
        {
            if (!_zalogowany)
                throw new InvalidOperationException("Uchwyt Sfery nie ma zalogowanego operatora.");
            Type typ = typeof(Uchwyt).Assembly.GetTypes().First(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t));
            return (T)Activator.CreateInstance(typ, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { _baza }, null);
        }

        public void Dispose() => _zalogowany = false;
    }
}
