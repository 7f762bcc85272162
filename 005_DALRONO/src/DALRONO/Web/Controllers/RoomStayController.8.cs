using Microsoft.AspNetCore.Mvc;

namespace DALRONO.Web.Controllers
{
    public partial class RoomStayController : Controller
    {
    }
}
