/*
 * Exposes JSON endpoints under api/system that a client calls to signal that it is still alive,
 * that it has disconnected, or that the server should stop. Each endpoint forwards to the
 * lifecycle manager and returns a small status object.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using DALRONO.Web.Helpers;
using System;

namespace DALRONO.Web.Controllers
{
    [Route("api/system")]
    public class SystemControlController : Controller
    {
        private readonly IAppLifecycleManager _lifecycleManager;

        public SystemControlController(IAppLifecycleManager lifecycleManager)
        {
            _lifecycleManager = lifecycleManager;
        }

        /// <summary>
        /// Both GET and POST are mapped to the same heartbeat action.
        /// </summary>
        [HttpPost("heartbeat")]
        [HttpGet("heartbeat")]
        public IActionResult Heartbeat()
        {
            _lifecycleManager.RecordHeartbeat();
            // The timestamp is server local time, not UTC.
            return Ok(new { status = "alive", timestamp = DateTime.Now });
        }

        [HttpPost("disconnect")]
        public IActionResult Disconnect()
        {
            _lifecycleManager.ClientDisconnected();
            return Ok(new { status = "disconnect_recorded" });
        }

        [HttpPost("exit")]
        public IActionResult ExitApplication()
        {
            // The reply is built only after RequestShutdown returns.
            _lifecycleManager.RequestShutdown(400);
            return Ok(new { status = "shutting_down", message = "Dharamshala application server is shutting down safely." });
        }
    }
}
