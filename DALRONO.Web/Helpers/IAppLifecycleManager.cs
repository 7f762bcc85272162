/*
 * Declares heartbeat, client-disconnect and delayed-shutdown hooks for the application lifecycle.
 */
namespace DALRONO.Web.Helpers;

public interface IAppLifecycleManager
{
    void RecordHeartbeat();
    void ClientDisconnected();
    void RequestShutdown(int delayMs = 300);
}
