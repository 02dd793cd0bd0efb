/*
 * Passes anonymous warehouse lookups at privovio/warehouses, with an optional id, to the plugin
 * manager.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorsaVex.Interface;

namespace DorsaVex.Controllers
{
    [Route("privovio")]
    [ApiController]
    [Authorize]
    public class WarehousesController : ControllerBase
    {
        private readonly IPluginsServiceManager plugin;
        public WarehousesController(IPluginsServiceManager pluginsmanager)
        {
            plugin = pluginsmanager;
        }

        [HttpGet("warehouses/{id?}")]
        [AllowAnonymous]        
        public object GetWarehouse([FromRoute] string? id)
        {
            // The uppercased path goes along with the id: /privovio/warehouses gives
            // "/PRIVOVIO/WAREHOUSES" and an empty id.
            return plugin.GetWarehouses(Request.Path.ToString().ToUpper(), id ?? "");
        }

    }
}
