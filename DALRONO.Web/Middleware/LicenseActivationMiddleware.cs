/*
 * Gates requests on terminal activation when LicenseClient:EnforceStrictGate is true. If the
 * setting is false or missing, every request passes straight through. Otherwise, activation pages,
 * the system API, static asset folders and the favicon skip the check. Any other request goes on
 * only if the local activation state reports authorized, and is otherwise redirected to
 * /Activation/Index.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using DALRONO.Services.Licensing;
using System;
using System.Threading.Tasks;

namespace DALRONO.Web.Middleware
{
    public class LicenseActivationMiddleware
    {
        private readonly RequestDelegate _next;

        public LicenseActivationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context, IOnlineActivationService activationService, IConfiguration config)
        {
            bool strictGate = config.GetValue<bool>("LicenseClient:EnforceStrictGate", false);
            
            // If strict gating is disabled, pass through to normal page operation
            if (!strictGate)
            {
                await _next(context);
                return;
            }

            // A null path becomes empty, matches none of the exemptions below, and so goes through
            // the activation check.
            string path = context.Request.Path.Value ?? string.Empty;

            // Always pass through activation screen and static files/resources
            if (path.StartsWith("/Activation", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/api/system", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/lib/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/css/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/js/", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            // Check if terminal is activated
            var checkResult = await activationService.CheckLocalActivationStateAsync();
            if (!checkResult.IsAuthorized)
            {
                // Returning without calling _next skips the rest of the pipeline for this request.
                context.Response.Redirect("/Activation/Index");
                return;
            }

            await _next(context);
        }
    }
}
