/*
 * Exposes a GET endpoint for contractors. It hands the upper-cased request path and the route
 * segments to whichever plugin service is injected as IPluginsServiceManager.
 */
using DorsaVex.Interface;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace DorsaVex.Controllers
{
    [Route("privovio")]
    [ApiController]
    [Authorize]
    public class ContractorController : ControllerBase
    {
        private readonly IPluginsServiceManager plugin;
        public ContractorController(IPluginsServiceManager pluginsmanager)
        {
            plugin = pluginsmanager;
        }

        /// <summary>
        /// Interfejs zwróci dane kontrahentów (dostawców i odbiorców) z systemu zewnętrznego.
        /// </summary>
        /// <param name="key">Route - name, symbol lub nip</param>
        /// <param name="value">Route - wartość w tej zmiennej </param>
        /// <param name="type">Route - opcjonalna zmienna 'type'.</param>
        /// <returns>Obiekt zawierający dane kontrahentów.</returns>
        [HttpGet("contractors/{key?}/{value?}/{type?}")]
        [AllowAnonymous]
        public object GetContractors([FromRoute] string key, string value, string type)
        {
            // [AllowAnonymous] lets this action skip the class-level [Authorize]. Missing route
            // segments become empty strings, so with no key the service receives an unfiltered
            // request. The path is upper-cased, while key, value and type keep the client's case.
            return plugin.GetContractors(Request.Path.ToString().ToUpper(), key ?? "", value ?? "", type ?? "");
        }

    }
}
