/*
 * Serves the employee list: a page action, three search actions that each render the same
 * EmployeesTable partial from a different source of persons, and a post action that stores a
 * checkbox state. The only-employed flag lives in session. It is reset to true on each page load
 * and then changed by OnlyEmployedCheck. Each search opens its own database context for that one
 * request.
 */
using System.Linq;
using System.Web.Mvc;
using CSBeHereEFModel;
using CSBeHereWEB.Extensions.CsAuthentication;

namespace CSBeHereWEB.Controllers
{
    /// <summary>
    /// Every action here is behind CsAuthorize, which is given the Persons privilege name.
    /// </summary>
    [CsAuthorize(nameof(Priveleges.Persons))]
    public class EmployeesController : Controller
    {

        public ActionResult Employees()
        {
            Session["OnlyEmployedEmployees"] = true;
            return View();
        }

        public ActionResult SearchAll(string val)
        {
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                // Null or empty text returns all persons. Otherwise the match on first name, last
                // name or nick runs inside the query, and no case folding is done here.
                if (string.IsNullOrEmpty(val))
                    return PartialView("EmployeesTable", dbc.persons.ToList());
                else
                    return PartialView("EmployeesTable", dbc.persons.Where(x => x.firstname.Contains(val) || x.lastname.Contains(val) || x.nick.Contains(val)).ToList());
            }
        }
        public ActionResult SearchPresent(string val)
        {
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                var user = dbc.persons.Find(Session.UserID());
                var users = dbc.GetPresentPeople(user.personid);

                if (string.IsNullOrEmpty(val))
                    return PartialView("EmployeesTable", users);
                else
                {
                    // The search text and each name are both lowercased, so "ANNA" and "anna"
                    // match alike. The filter runs over the result of GetPresentPeople.
                    val = val.ToLower();
                    return PartialView("EmployeesTable", users.Where(x => x.firstname.ToLower().Contains(val) || x.lastname.ToLower().Contains(val) || x.nick.ToLower().Contains(val)));
                }
            }
        }
        public ActionResult SearchAbsent(string val)
        {
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                if (string.IsNullOrEmpty(val))
                    return PartialView("EmployeesTable", dbc.GetAbsentPeople(Session.UserID()));
                else
                {
                    val = val.ToLower();
                    return PartialView("EmployeesTable", dbc.GetAbsentPeople(Session.UserID()).Where(x => x.firstname.ToLower().Contains(val) || x.lastname.ToLower().Contains(val) || x.nick.ToLower().Contains(val)));
                }
            }
        }

        [HttpPost]
        public void OnlyEmployedCheck(bool check)
        {
            Session["OnlyEmployedEmployees"] = check;
        }

        [HttpPost]
        public ActionResult CreatePerson()
        {
            return View();
        }
    }
}
