// Stand-in for the access server's client: the server commands the door devices and is not
// rebuilt. It checks the credentials against the person's login token and records the pass as a
// clock event on the device.
using System.ServiceModel.Description;
using System.Text;
using CSBeHereEFModel;

namespace CSBeHereSrvAccess.CSBeHereAccessReference
{
    public class CSBeHereAccessClient
    {
        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        /// <summary>
        /// Passes the person through the device: leaving when in an activity, else entering the
        /// last activity the person had (at first the first pass activity). False when the
        /// credentials or the device do not fit.
        /// </summary>
        public bool TryPassSWDevice(int entryId, AuthType authtype)
        {
            string nick = Decode(ClientCredentials.UserName.UserName), token = Decode(ClientCredentials.UserName.Password);
            using var ctx = new CsbehereDbContext();
            person p = ctx.persons.SingleOrDefault(x => x.nick == nick);
            authentdevice device = ctx.authentdevices.Find(entryId);
            if (p == null || p.logintoken == null || p.logintoken != token || device == null)
                return false;
            var events = ctx.effauthentications.Where(a => a.personid == p.personid && a.requesttime <= DateTime.Now).OrderByDescending(a => a.requesttime);
            bool inside = events.Select(a => a.activityid).FirstOrDefault() != null;
            int? activityid = inside ? null : events.Where(a => a.activityid != null).Select(a => a.activityid).FirstOrDefault()
                ?? ctx.activities.Where(a => a.passpresence).OrderBy(a => a.normalordering).Select(a => (int?)a.activityid).FirstOrDefault();
            ctx.Add(new authentication { personid = p.personid, requesttime = DateTime.Now, authentdeviceid = entryId, authtype = authtype, toareaid = device.toareaid, activityid = activityid });
            ctx.SaveChanges();
            return true;
        }

        private static string Decode(string base64) => base64 == null ? null : Encoding.Unicode.GetString(Convert.FromBase64String(base64));
    }
}
