/*
 * Error page model; the id shows only when RequestId is non-empty.
 */
namespace DALRONO.Web.Models;

public class ErrorViewModel
{
    public string? RequestId { get; set; }

    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
}
