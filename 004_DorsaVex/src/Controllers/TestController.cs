/*
 * Exposes an anonymous GET at privovio/test that returns whatever text the plugin manager's
 * database test produces.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorsaVex.Interface;

namespace DorsaVex.Controllers
{
    [Route("privovio")]
    [ApiController]
    [Authorize]
    public class TestController : ControllerBase
    {
        private readonly IPluginsServiceManager plugin;
        public TestController(IPluginsServiceManager pluginsmanager)
        {
            plugin = pluginsmanager;
        }

        [HttpGet("test")]
        [AllowAnonymous]
        public IActionResult Test() 
        {
            string? result = plugin.TestDb(); 
            // A null result becomes an empty string, so the response still carries a 200 body.
            return Ok(result ?? "");
        }
    }
}
