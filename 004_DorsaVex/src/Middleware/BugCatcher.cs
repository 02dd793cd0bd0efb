/*
 * Middleware that wraps the rest of the pipeline and turns escaping exceptions into a response
 * body instead of letting them propagate.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using DorsaVex.Exceptions;

namespace DorsaVex.Middleware
{
    public class BugCatcher : IMiddleware
    {
        public BugCatcher() { }
        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            try
            {
                await next.Invoke(context);
            }
            catch (ForbiddenException ex) 
            {
                // ForbiddenException does not derive from PrivovioException, so it needs its own
                // branch. Only this branch sets a status code. The others write the message as a
                // JSON string with whatever status the response already has.
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync(ex.Message);
            }
            catch (PrivovioException ex)
            {
                await context.Response.WriteAsJsonAsync(ex.Message);
            }
            catch (Exception ex)
            {
                await context.Response.WriteAsJsonAsync(ex.Message);
            }
        }
    }
}
