/*
 * Builds test rows through one shared database context and saves each row as soon as it is added,
 * so its generated key can be used by the next row. Every helper returns the saved entity, which
 * lets a test chain them: a person, then a duty for that person, then shifts, events or vacations
 * that point at the duty's key. Disposing the object disposes the context.
 */
using CSBeHereEFModel;

namespace Tests
{
    /// <summary>Writes small data for one test into the database; every test has its own person.</summary>
    public class TestData : IDisposable
    {
        public readonly CsbehereDbContext Ctx = new CsbehereDbContext();

        public activity Activity(string name, PresenceMode mode = PresenceMode.Working, bool fund = false)
            => Add(new activity { name = name, presencemode = mode, passpresence = true, fundmanagement = fund });

        /// <summary>
        /// A fresh GUID as nick keeps every created person distinct, so a test can make as many
        /// people as it needs.
        /// </summary>
        public person Person(worktimerounding rounding = null, bool caneditownpresence = false)
            => Add(new person { firstname = "Test", lastname = "Osoba", nick = Guid.NewGuid().ToString("N"), worktimerounding = rounding, caneditownpresence = caneditownpresence });

        /// <summary>
        /// With a pause activity, the duty gets a 30-minute pause after 6 hours; without one, both
        /// pause fields stay null.
        /// </summary>
        public personduty Duty(person p, DateTime from, activity pause = null, decimal dayhours = 8)
            => Add(new personduty { person = p, name = "Úvazek", fromdate = from, dayhours = dayhours, reportingtype = ReportingType.HOURS, pauseafter = pause == null ? (TimeSpan?)null : TimeSpan.FromHours(6), pauselength = pause == null ? (TimeSpan?)null : TimeSpan.FromMinutes(30), pauseactivity = pause });

        public personshift Shift(personduty d, DateTime from, decimal hours)
            => Add(new personshift { persondutyid = d.persondutyid, shiftfrom = from, shiftto = from.AddHours((double)hours), hours = hours });

        /// <summary>A clock event at a door device into the activity (null: leaving).</summary>
        public authentication Event(person p, DateTime time, activity act, personduty duty, int? createdwtcid = null)
            => Add(new authentication { personid = p.personid, requesttime = time, activityid = act?.activityid, persondutyid = act == null ? null : duty?.persondutyid, authtype = createdwtcid == null ? AuthType.DigEntry : AuthType.Manual, authentdeviceid = createdwtcid == null ? Device().authentdeviceid : (int?)null, createdwtcid = createdwtcid });

        public vacation Vacation(personduty d, activity act, DateTime from, DateTime to, decimal timefrom = 0, decimal timeto = 1)
            => Add(new vacation { persondutyid = d.persondutyid, activityid = act.activityid, datefrom = from, dateto = to, timefrom = timefrom, timeto = timeto });

        private authentdevice device;
        /// <summary>
        /// Created at most once per TestData and reused by every door event.
        /// </summary>
        public authentdevice Device() => device ??= Add(new authentdevice { name = "Vchod", devicetechid = AuthType.DigEntry });

        public T Add<T>(T entity) where T : class
        {
            Ctx.Add(entity);
            // Saving here rather than at the end fills in database-generated keys, such as
            // persondutyid, which later helpers read.
            Ctx.SaveChanges();
            return entity;
        }

        public void Dispose() => Ctx.Dispose();
    }
}
