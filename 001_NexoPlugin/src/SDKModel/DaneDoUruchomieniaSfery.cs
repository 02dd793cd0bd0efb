namespace NexoPlugin.SDKModel
{
    /// <summary>
    /// Plain settings holder for opening a Sfera handle: the SQL server and database with their
    /// login, the nexo operator and the product the operator logs in to.
    /// </summary>
    public class DaneDoUruchomieniaSfery
    {
        public string Serwer { get; set; } = "";
        public string Baza { get; set; } = "";
        public string LoginSql { get; set; } = "";
        public string HasloSql { get; set; } = "";
        public string LoginNexo { get; set; } = "";
        public string HasloNexo { get; set; } = "";
        public InsERT.Mox.Product.ProductId Produkt { get; set; }
    }
}
