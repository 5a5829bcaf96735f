using System.Web.Mvc;
using brivotix.Models;

namespace brivotix.Controllers
{
    public partial class ThongTinBaoCaosController : Controller
    {
    }
}
