// Stand-in for the sign-in service, which is not rebuilt: the user gives a person's nick and that
// person is put in the session. There are no passwords.
using System.Web.Mvc;
using CSBeHereEFModel;

namespace CSBeHereWEB.Controllers
{
    [AllowAnonymous]
    public class AccountController : Controller
    {
        public ActionResult Login(string returnUrl) => View((object)returnUrl);

        [HttpPost]
        public ActionResult Login(string nick, string returnUrl)
        {
            using (var dbctx = new CsbehereDbContext())
            {
                person p = dbctx.persons.SingleOrDefault(x => x.nick == nick);
                if (p == null)
                {
                    ViewBag.Error = "Osoba s touto přezdívkou neexistuje.";
                    return View((object)returnUrl);
                }
                Session["UserID"] = p.personid;
                Session["UserName"] = p.nick;
                Session["HaveSchedule"] = p.personduties.Any(pd => pd.fromdate <= DateTime.Today && (pd.todate == null || pd.todate >= DateTime.Today));
            }
            return Url.IsLocalUrl(returnUrl) ? (ActionResult)Redirect(returnUrl) : RedirectToAction("Attendance", "Attendance");
        }
    }
}
