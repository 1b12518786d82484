/*
 * Registers the error filter and routes, then checks once whether the database's schema version
 * matches DatabaseVersion. The result stays in the static ErrorMessage, and while it is set, every
 * request outside /Error/ is redirected to the invalid-version page.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using CSBeHereEFModel;
using Microsoft.EntityFrameworkCore;

namespace CSBeHereWEB
{
    public class MvcApplication : HttpApplication
    {
        /// <summary>The version of the schema (table dbversion) that this application works with.</summary>
        public const int DatabaseVersion = 1;

        /// <summary>Why the database cannot be used by this application, or null when it can.</summary>
        public static string ErrorMessage { get; private set; }

        protected void Application_Start()
        {
            GlobalFilters.Filters.Add(new HandleErrorAttribute());
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Attendance", action = "Attendance", id = UrlParameter.Optional });
            // Set only here at start, so a database that becomes usable later is seen only after a
            // restart.
            ErrorMessage = CheckDatabase();
        }

        /// <summary>While the database cannot be used, every page shows why.</summary>
        protected void Application_BeginRequest()
        {
            // Letting /Error/ paths through stops the redirect target from redirecting to itself
            // endlessly.
            if (ErrorMessage != null && !Request.Path.StartsWith("/Error/", StringComparison.OrdinalIgnoreCase))
                Response.Redirect("~/Error/InvalidDbVersion");
        }

        private static string CheckDatabase()
        {
            try
            {
                using var ctx = new CsbehereDbContext();
                var connection = ctx.Database.GetDbConnection();
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "select version from dbversion";
                // An empty dbversion table gives a null scalar, which Convert.ToInt32 turns into
                // 0, a mismatch.
                int version = Convert.ToInt32(command.ExecuteScalar());
                return version == DatabaseVersion ? null : $"Databáze má verzi {version}, aplikace potřebuje verzi {DatabaseVersion}.";
            }
            catch (Exception e)
            {
                // Any failure becomes the message, so start-up itself does not throw.
                return "Databázi nelze použít: " + e.Message;
            }
        }
    }
}
