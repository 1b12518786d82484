using System.Web.Mvc;
using CSBeHereWEB.Extensions.CsAuthentication;
using CSBeHereWEB.Models.DailyOverview;
using MilaLio.Const;

namespace CSBeHereWEB.Controllers
{
    [CsAuthorize(ModuleNames.DAY_OVERVIEW)]
    public class DailyOverviewController : Controller
    {
        /// <summary>The presence of the visible people on a day; the filters not given are read from the session.</summary>
        public ActionResult Index(DateTime? date, bool? onlyEmployed, bool? onlyPresent, bool? all, params int[] team)
            => View(new DailyOverviewPresence(Session.UserID().Value, Session, date, onlyEmployed, onlyPresent, all, team));
    }
}
