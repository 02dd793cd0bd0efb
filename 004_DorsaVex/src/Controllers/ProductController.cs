/*
 * Serves anonymous product lookups under any first path segment. It rejoins up to four trailing
 * segments into one value and hands the uppercased request path, key and value to the plugin
 * manager.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using DorsaVex.Interface;

namespace DorsaVex.Controllers
{
    [ApiController]
    [Authorize]
    public class ProductController : ControllerBase
    {
        private readonly IPluginsServiceManager plugin;
        public ProductController(IPluginsServiceManager pluginsmanager) 
        {
            plugin = pluginsmanager;
        }

        /// <summary>
        /// The controller has no route prefix, so {prefix} matches any first segment; it is not
        /// bound to a parameter and reaches the plugin only as part of the path.
        /// </summary>
        [HttpGet("{prefix}/products/{key?}/{value?}/{extra1?}/{extra2?}/{extra3?}")]
        [AllowAnonymous]
        public object GetProducts(
            [FromRoute] string key,
            string? value,
            string? extra1, string? extra2, string? extra3)
        {
            // Rejoins the split segments: /shop/products/sku/a/b/c gives key "sku" and value
            // "a/b/c".
            if (extra1 != null)
                value = value + "/" + extra1;
            if (extra2 != null)
                value = value + "/" + extra2;
            if (extra3 != null)
                value = value + "/" + extra3;

            string url = Request.Path.ToString();
            // Segment values carry no slashes, so a trailing slash in the path is put back onto
            // the value, e.g. "a/b/c/"; an empty value gets none.
            if (url[url.Length - 1] == '/' && !string.IsNullOrEmpty(value))
                value += "/";
            

            // A missing key or value is passed as an empty string.
            return plugin.GetProducts(Request.Path.ToString().ToUpper(), key ?? "", value ?? "");
        }
    }
}
