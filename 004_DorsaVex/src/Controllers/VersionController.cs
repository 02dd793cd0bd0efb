/*
 * Reports the running assembly's version at privovio/version or privovio/ver, without
 * authentication.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;

namespace DorsaVex.Controllers
{
    [Route("privovio")]
    [ApiController]
    [Authorize]
    public class VersionController : Controller
    {
        [HttpGet("version")]
        [HttpGet("ver")]
        [AllowAnonymous]
        public IActionResult Version()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Only major, minor and build are shown; a missing version yields "..", since each
            // null part prints as empty.
            return Ok($"{version?.Major}.{version?.Minor}.{version?.Build}");
        }
    }
}
