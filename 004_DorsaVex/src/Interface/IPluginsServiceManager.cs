/*
 * Contract through which the controllers reach plugin-backed data; the shown callers pass the
 * uppercased request path as url, together with the route values.
 */
namespace DorsaVex.Interface
{
    public interface IPluginsServiceManager
    {
        string ProcessDocument(string contentBody);
        object GetProducts(string url, string key, string value);
        object GetDocuments(string url, string key, string value);
        object GetContractors(string url, string key, string value, string type);
        object GetWarehouses(string url, string id);
        string TestDb();
        List<string> GetAllowDocumentTypes();
    }
}
