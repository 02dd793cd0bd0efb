/*
 * Exposes document creation and lookup over HTTP. The POST action passes the raw JSON body to the
 * plugin's ProcessDocument. The GET action folds up to seven route segments into a key and a
 * slash-joined value for the plugin's GetDocuments. Both actions carry [AllowAnonymous], which
 * overrides the class-level [Authorize].
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorsaVex.Interface;

namespace DorsaVex.Controllers
{
    [Route("privovio")]
    [ApiController]
    [Authorize]
    public class DocumentController : ControllerBase
    {
        private readonly IPluginsServiceManager plugin;
        private readonly ILogger<DocumentController> _log;
        public DocumentController(IPluginsServiceManager pluginsmanager, ILogger<DocumentController> log)
        {
            plugin = pluginsmanager;
            _log = log;
        }

        /// <summary>
        /// Tworzenie dokumentu
        /// </summary>
        /// <remarks>
        /// Sample request:
        ///
        ///     POST /privovio/documents
        ///     
        /// </remarks>
        /// <returns>Odpowiedź - OK. Jeżeli nastąpił błąd w treści komunikatu pojawi się napis ERROR</returns>
        [HttpPost("documents")]
        [AllowAnonymous]
        public async Task<IActionResult> ExecuteDocumentOperation()
        {
            // Exceptions from reading or processing the body are caught here. They are logged with
            // type, message and inner exception, then answered with status 500, so they never
            // reach the BugCatcher middleware.
            try
            {
                using (var reader = new StreamReader(Request.Body))
                {
                    var requestBody = await reader.ReadToEndAsync();
                    var result = plugin.ProcessDocument(requestBody);
                    // The plugin reports business failures as returned text rather than as
                    // exceptions. An ERROR message from it therefore still goes out as plain
                    // content with status 200.
                    return Content(result);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "ExecuteDocumentOperation: catch documents. Type={Type}, Msg={Msg}, Inner={Inner}",
                    ex.GetType().FullName, ex.Message, ex.InnerException?.ToString() ?? "(brak)");
                return StatusCode(500, "Błąd: " + ex.Message);
            }
        }

        /// <summary>
        /// Wyszukiwanie dokumentów
        /// </summary>
        /// <param name="key">Route - AnyNumber,Document,Date,Contractor</param>
        /// <param name="value">Route - w tej zmiennej podajemy szukany numer w zależnosci od key </param>
        /// <param name="extra1">Route  - w tej zmiennej po /</param>
        /// <param name="extra2">Route  - w tej zmiennej po //</param>
        /// <param name="extra3">Route  - w tej zmiennej po ///</param>
        /// <param name="extra4">Route  - w tej zmiennej po ////</param>
        /// <param name="extra5">Route  - w tej zmiennej po /////</param>
        /// <remarks>
        /// Sample request:
        /// 
        ///     /privovio/documents - pobiera wszystkie dokumenty do aktualnej daty
        ///     /privovio/documents/anynumber/PRIVOVIO/SU/1 - wyszukuje dokumenty (pierwszy) po numerze dokumentu w dowolnym rejestrze
        ///     /privovio/documents/show/PRIVOVIO/SU/1 - szuka pierwsze wystąpienie w rejestrze PRIVOVIO
        ///     /privovio/documents/document/PRIVOVIO/SU/1 - wyszukuje pierwsze wystąpienie na złą datę drukowania dokumentu
        ///     /privovio/documents/document/FA/FA/WS/3/1 - dokument z numerem FAKTURA FA WS 3/1 
        ///     /privovio/documents/document/SU/SU/DZ/1 - dokument z numerem  SU DZ 1    
        ///     /privovio/documents/date/PRIVOVIO/SU/2021-01-01 - szuka pierwsze wystąpienie w rejestrze PRIVOVIO
        ///     /privovio/documents/date/2021-01-01 - szuka pierwsze wystąpienie w rejestrze PRIVOVIO      
        /// </remarks>
        /// <returns>Dokument JSON</returns>
        [HttpGet("documents/{key?}/{value?}/{extra1?}/{extra2?}/{extra3?}/{extra4?}/{extra5?}")]
        [AllowAnonymous]
        public object GetDocuments([FromRoute] string key, string value, string extra1, string extra2, string extra3, string extra4, string extra5)
        {
            var url = Request.Path;
            // Extra segments are appended in route order, each after a slash. Example:
            // /privovio/documents/document/FA/FA/WS/3/1 gives key document and value FA/FA/WS/3/1.
            // The service later splits off FA, the part before the first slash, as the register.
            if (extra1 != null) { value += "/" + extra1; }
            if (extra2 != null) { value += "/" + extra2; }
            if (extra3 != null) { value += "/" + extra3; }
            if (extra4 != null) { value += "/" + extra4; }
            if (extra5 != null) { value += "/" + extra5; }

            
            // A trailing slash in the URL is kept as a trailing slash on value. For example,
            // /privovio/documents/anynumber/PRIVOVIO/ yields value PRIVOVIO/, so the service still
            // finds its register separator. Nothing is added when value is empty.
            string lastChar = url.ToString();
            if (lastChar[lastChar.Length - 1] == '/' && !string.IsNullOrEmpty(value))
            {
                value += "/";
            }

            // Null key or value become empty strings before the call. The path is upper-cased so
            // the service can match route prefixes without regard to case.
            return plugin.GetDocuments(Request.Path.ToString().ToUpper(), key ?? "", value ?? "");
        }
    }
}
