using System.Globalization;
using System.Net;
using System.Text;
using System.Web.Mvc;
using CSBeHereEFModel;
using MilaLio;
using MilaLio.Data;
using MilaLio.Utils;
using Newtonsoft.Json;

namespace CSBeHereWEB.Extensions
{
    public static class WebExtensions
    {
        /// <summary>A date or time from a form field, or null when it is empty or not one.</summary>
        public static DateTime? ToDateTime(this string s)
            => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) || DateTime.TryParse(s, out d) ? d : (DateTime?)null;

        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key)
            => source.GroupBy(key).Select(g => g.First());

        /// <summary>The identifier of a presence that its views post: its start and its first clock event.</summary>
        public static string PresenceIdentifier(this PersonPresence presence)
            => Convert.ToBase64String(Encoding.UTF8.GetBytes($"{presence.Interval.From.Ticks}:{presence.Presence.basepresence.GetAuthenticationIdForDeleting()}"));

        /// <summary>Finds the person's presence again from its identifier; null when it is no longer there.</summary>
        public static PersonPresence AssignPresence(this string base64, CsbehereDbContext dbc, int presenceUserId)
        {
            string[] parts;
            try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Split(':'); }
            catch (FormatException) { return null; }
            if (parts.Length != 2 || !long.TryParse(parts[0], out long ticks))
                return null;
            DateTime from = new DateTime(ticks);
            var pc = new PresenceComputer(dbc, from.Date, from.Date.AddDays(1), new[] { presenceUserId });
            return pc.FindPresenceAndPauses()[presenceUserId]?.FirstOrDefault(p => p.Interval.From == from && $"{p.Presence.basepresence.GetAuthenticationIdForDeleting()}" == parts[1]);
        }

        /// <summary>Only the people with a duty valid today.</summary>
        public static IQueryable<personstate> FilterEmployed(this IQueryable<personstate> people, bool onlyEmployed)
            => !onlyEmployed ? people : people.Where(ps => ps.person.personduties.Any(pd => pd.fromdate <= DateTime.Today && (pd.todate == null || pd.todate >= DateTime.Today)));

        /// <summary>Only the people who are in an activity now.</summary>
        public static IQueryable<personstate> FilterPresent(this IQueryable<personstate> people, bool onlyPresent)
            => !onlyPresent ? people : people.Where(ps => ps.activityid != null);

        /// <summary>Only the people of the chosen teams, unless all are selected or none is chosen.</summary>
        public static IQueryable<personstate> FilterTeam(this IQueryable<personstate> people, List<int> team, bool selectAll)
            => selectAll || !team.Any() ? people : people.Where(ps => ps.teamid != null && team.Contains(ps.teamid.Value));
    }

    public static class JsonResponse
    {
        public static ActionResult Response(string message, HttpStatusCode status) => new JsonStatusResult(new { message }, status);

        public static ActionResult StringResponse(string message) => new JsonStatusResult(message, HttpStatusCode.OK);

        private class JsonStatusResult : ActionResult
        {
            private readonly object _data;
            private readonly HttpStatusCode _status;

            public JsonStatusResult(object data, HttpStatusCode status)
            {
                _data = data;
                _status = status;
            }

            public override void ExecuteResult(ControllerContext context)
            {
                context.HttpContext.Response.StatusCode = (int)_status;
                context.HttpContext.Response.ContentType = "application/json";
                context.HttpContext.Response.Write(JsonConvert.SerializeObject(_data));
            }
        }
    }

    /// <summary>The model of the MessageBox view: a text with its buttons.</summary>
    public class MessageBox
    {
        public string Kind { get; private set; }
        public string Text { get; private set; }
        public string ConfirmId { get; private set; }
        public string CloseId { get; private set; }

        public static MessageBox Warning(string text) => new MessageBox { Kind = "warning", Text = text };

        public static MessageBox Missing(string text) => new MessageBox { Kind = "missing", Text = text };

        public static MessageBox Info(string text, string closeId) => new MessageBox { Kind = "info", Text = text, CloseId = closeId };

        public static MessageBox Delete(string text, string confirmId, string closeId) => new MessageBox { Kind = "delete", Text = text, ConfirmId = confirmId, CloseId = closeId };
    }
}
