/*
 * Wraps the rest of the request pipeline. An unhandled exception from a later component is logged
 * with the user name and request method and path, and is then rethrown unchanged.
 */
using Microsoft.AspNetCore.Http;
using DALRONO.Core.Interfaces;
using System;
using System.Threading.Tasks;

namespace DALRONO.Web.Middleware
{
    public class GlobalExceptionMiddleware
    {
        private readonly RequestDelegate _next;

        public GlobalExceptionMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// The logger is a method parameter, so ASP.NET Core resolves it for each request, while
        /// the middleware instance itself is built once.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, ISystemErrorLogger errorLogger)
        {
            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                // capture username and request path for logging
                string? username = context.User?.Identity?.Name ?? "Anonymous";
                // For example, "POST /Rooms/CheckIn".
                string requestPath = $"{context.Request.Method} {context.Request.Path}";

                // log the exception
                await errorLogger.LogErrorAsync(ex, "WebUI_Middleware", requestPath, username);

                // Re-throw to preserve standard ASP.NET Core error handling
                throw;
            }
        }
    }
}
