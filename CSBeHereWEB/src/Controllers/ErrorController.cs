/*
 * Renders error and notice pages, and the controller accepts anonymous requests. Three actions set
 * the HTTP status code before returning their own view. NoModules, DashboardAccessMissing and
 * InvalidDbVersion share the Index view, which they fill through ViewBag with an icon class, a
 * heading, text and a button flag.
 */
using System.Net;
using System.Web.Mvc;

namespace CSBeHereWEB.Controllers
{
    [AllowAnonymous]
    public class ErrorController : Controller
    {
        public ActionResult Card(string mess)
        {
            // The message string is passed as the partial's model.
            return PartialView("Card", mess);
        }

        public ActionResult InternalServerError(string ex)
        {            
            ViewData["Message"] = ex;
            Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            return View();
        }

        public ActionResult NotFound()
        {
            Response.StatusCode = (int)HttpStatusCode.NotFound;
            return View();
        }

        public ActionResult Forbidden()
        {
            Response.StatusCode = (int)HttpStatusCode.Forbidden;
            return View();
        }

        public ActionResult NoModules()
        {
            ViewBag.Icon = "bi bi-window-x";
            ViewBag.Head = Sentences.YouHaveNoAccessToAnyModules;
            ViewBag.Text = Sentences.StoredDataOfLoggedUserNotContainAnyModules;
            ViewBag.Button = true;
            return View("Index");
        }

        public ActionResult DashboardAccessMissing()
        {
            ViewBag.Icon = "bi bi-window-x";
            ViewBag.Head = Sentences.ChybiOpravneniProNastenku;
            ViewBag.Text = Sentences.ChybiOpravneniProNastenku;
            ViewBag.Button = true;
            return View("Index");
        }

        public ActionResult InvalidDbVersion()
        {
            ViewBag.Icon = "bi bi-compass-fill";
            ViewBag.Head = Sentences.ApplicationVersionDiffersDatabaseVersion;
            // The text comes from MvcApplication.ErrorMessage. ViewBag.Button is not set here,
            // unlike in the two actions above.
            ViewBag.Text = MvcApplication.ErrorMessage;
            return View("Index");
        }
    }
}
