/*
 * Exposes an anonymous GET endpoint that returns the document type codes the active plugin
 * accepts, as reported by GetAllowDocumentTypes.
 */
using DorsaVex.Interface;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace DorsaVex.Controllers
{
    [Route("privovio")]
    [ApiController]
    [Authorize]
    public class DocumentTypesController : ControllerBase
    {
        private readonly IPluginsServiceManager plugin;
        public DocumentTypesController(IPluginsServiceManager pluginsmanager)
        {
            plugin = pluginsmanager;
        }



        /// <summary>
        /// Wyszukiwanie dokumentów typu WZ, FV, PZ (te występujące w module InsERT GT)
        /// </summary>
        /// <returns>Lista dokumentów</returns>
        [HttpGet("documenttypes")]
        [AllowAnonymous]
        public object GetDocumentTypes()
        {
            // No request input is used, so the answer depends only on the plugin selected at
            // startup.
            return plugin.GetAllowDocumentTypes();
        }

    }
}
