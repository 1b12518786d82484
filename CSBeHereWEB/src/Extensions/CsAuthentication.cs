using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using CSBeHereEFModel;
using MilaLio.Const;

namespace CSBeHereWEB.Extensions.CsAuthentication
{
    public static class Role
    {
        /// <summary>Any signed-in user, whatever modules the roles give.</summary>
        public const string Everyone = "Everyone";
    }

    /// <summary>The modules that roles give (role.modules), named as in ModuleNames.</summary>
    public enum Priveleges
    {
        Druzina,
        Roles,
        Dashboard,
        DayOverview,
        Persons,
    }

    /// <summary>
    /// Lets in a signed-in user whose roles give the module; a user not signed in goes to
    /// sign-in, one without the module to the matching error page. An action marked Everyone is
    /// open to every signed-in user whatever its controller asks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CsAuthorizeAttribute : AuthorizeAttribute
    {
        public string Module { get; }

        public CsAuthorizeAttribute(string module) => Module = module;

        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            int? userid = filterContext.HttpContext.Session.UserID();
            if (userid == null)
            {
                filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary { { "controller", "Account" }, { "action", "Login" }, { "returnUrl", filterContext.HttpContext.Request.RawUrl } });
                return;
            }
            if (Module == Role.Everyone || filterContext.ActionDescriptor.GetCustomAttributes(typeof(CsAuthorizeAttribute), true).Cast<CsAuthorizeAttribute>().Any(a => a.Module == Role.Everyone))
                return;

            List<string> modules;
            using (var dbctx = new CsbehereDbContext())
                modules = dbctx.persons.Find(userid).person_allroles.SelectMany(r => r.modules ?? new string[0]).Distinct().ToList();
            if (modules.Contains(Module))
                return;
            string action = Module == ModuleNames.DASHBOARD ? "DashboardAccessMissing" : !modules.Any() ? "NoModules" : "Forbidden";
            filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary { { "controller", "Error" }, { "action", action } });
        }
    }

    /// <summary>The signed-in user and the remembered choices of the pages, in the session.</summary>
    public static class SessionExtension
    {
        public static int? UserID(this HttpSessionStateBase session) => session["UserID"] as int?;

        public static string UserName(this HttpSessionStateBase session) => session["UserName"] as string;

        /// <summary>Whether the user has a duty (a work schedule) on which blocks can be taken.</summary>
        public static bool HaveSchedule(this HttpSessionStateBase session) => session["HaveSchedule"] as bool? ?? false;

        public static DateTime TryGetMonth(this HttpSessionStateBase session, string key, DateTime? value, DateTime defaultValue) => TryGet(session, key, value, defaultValue);

        public static DateTime TryGetDate(this HttpSessionStateBase session, string key, DateTime? value, DateTime defaultValue) => TryGet(session, key, value, defaultValue);

        public static bool TryGetBool(this HttpSessionStateBase session, string key, bool? value, bool defaultValue) => TryGet(session, key, value, defaultValue);

        public static IEnumerable<int> TryGetIntArray(this HttpSessionStateBase session, string key, int[] value, int[] defaultValue)
        {
            if (value != null && value.Length > 0)
                session[key] = value;
            return session[key] as int[] ?? defaultValue;
        }

        /// <summary>A given value is kept in the session; without one the kept value, else the default, is read.</summary>
        private static T TryGet<T>(HttpSessionStateBase session, string key, T? value, T defaultValue) where T : struct
        {
            if (value.HasValue)
                session[key] = value.Value;
            return session[key] as T? ?? defaultValue;
        }
    }
}
