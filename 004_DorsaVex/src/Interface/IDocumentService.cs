/*
 * Declares an asynchronous document creation whose string result may be null.
 */
namespace DorsaVex.Interface
{
    public interface IDocumentService
    {
        Task<string?> CreateNewDocumentAsync();
    }
}
