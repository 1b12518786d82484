/*
 * Declares the entity classes that CsbehereDbContext maps: one per table, view or function result,
 * named in the schema's lower case. Classes derived from entitybase load their navigations lazily.
 * Each navigation has a private backing field, and its getter passes that field by ref to Lazy,
 * which has the injected ILazyLoader fill it on first read. Foreign keys sit as plain ids beside
 * the navigations, so queries can filter on an id without loading the related row. Classes that do
 * not derive from entitybase have no navigations and are read by their ids or as query results.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace CSBeHereEFModel
{
    /// <summary>
    /// Base of the entities: navigations that are read without Include load through the
    /// ILazyLoader that the context hands in.
    /// </summary>
    public abstract class entitybase
    {
        /// <summary>
        /// The context supplies the loader when it materializes an entity. An entity built with new
        /// has none, and Lazy uses the loader without a null check.
        /// </summary>
        protected ILazyLoader LazyLoader { get; set; }

        /// <summary>
        /// CallerMemberName fills navigation with the calling property's name; reading
        /// vacation.personduty passes "personduty". The loader finds the navigation by that name,
        /// so each property's name must equal its mapped navigation. The field is returned, loaded
        /// if it needed to be.
        /// </summary>
        protected T Lazy<T>(ref T field, [CallerMemberName] string navigation = null) where T : class
            => LazyLoader.Load(this, ref field, navigation);
    }

    /// <summary>
    /// Derives from entitybase but has no navigations, so its loader is never used; the same holds
    /// for area.
    /// </summary>
    public class activity : entitybase
    {
        public int activityid { get; set; }
        public string name { get; set; }
        public PresenceMode presencemode { get; set; }
        public bool dotransfer { get; set; }
        public bool passpresence { get; set; }
        public int normalordering { get; set; }
        public string color { get; set; }
        public bool fundmanagement { get; set; }
        public short? actcatid { get; set; }
        public bool sickleave { get; set; }
    }

    public class area : entitybase
    {
        public int areaid { get; set; }
        public string name { get; set; }
    }

    public class authentdevice : entitybase
    {
        public int authentdeviceid { get; set; }
        public string name { get; set; }
        public AuthType devicetechid { get; set; }
        public int? toareaid { get; set; }
        private area _toarea;
        /// <summary>
        /// Loaded from toareaid on first read; a null toareaid leaves it null.
        /// </summary>
        public area toarea { get => Lazy(ref _toarea); set => _toarea = value; }
    }

    /// <summary>A clock event: a pass at a device, from the web, or made by an edit.</summary>
    public class authentication : entitybase
    {
        public int authenticationid { get; set; }
        public int personid { get; set; }
        public DateTime requesttime { get; set; }
        public int? authentdeviceid { get; set; }
        public AuthType authtype { get; set; }
        public int? toareaid { get; set; }
        public int? activityid { get; set; }
        public int? persondutyid { get; set; }
        public string note { get; set; }
        /// <summary>
        /// An event made by an edit points at the worktime change that created it. An event a
        /// change removed keeps its row here with deletedwtcid set, which is what the
        /// effauthentication view leaves out.
        /// </summary>
        public int? createdwtcid { get; set; }
        public int? deletedwtcid { get; set; }
    }

    /// <summary>The clock events that no worktime change has deleted (view).</summary>
    public class effauthentication : entitybase
    {
        /// <summary>
        /// Same columns as authentication without deletedwtcid. The context keys this view on
        /// authenticationid explicitly.
        /// </summary>
        public int authenticationid { get; set; }
        public int personid { get; set; }
        public DateTime requesttime { get; set; }
        public int? authentdeviceid { get; set; }
        public AuthType authtype { get; set; }
        public int? toareaid { get; set; }
        public int? activityid { get; set; }
        public int? persondutyid { get; set; }
        public string note { get; set; }
        public int? createdwtcid { get; set; }
    }

    public class computeblockpresence_Result
    {
        /// <summary>
        /// Keyless and untracked: several rows may belong to one vacation, and edits to them are
        /// never saved.
        /// </summary>
        public int personid { get; set; }
        public int? persondutyid { get; set; }
        public int vacationid { get; set; }
        /// <summary>
        /// The spans are full date-times, unlike vacation, which keeps dates and decimal times in
        /// separate columns.
        /// </summary>
        public DateTime datetimefrom { get; set; }
        public DateTime datetimeto { get; set; }
    }

    public class persondutyactivityfundreference
    {
        public int persondutyid { get; set; }
        public int activityid { get; set; }
        public DateTime? refdate { get; set; }
        public decimal? refhours { get; set; }
    }

    public partial class person : entitybase
    {
        public int personid { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string nick { get; set; }
        public string logintoken { get; set; }
        public bool caneditownpresence { get; set; }
        public int? persongroupid { get; set; }
        public int? teamid { get; set; }
        public int? worktimeroundingid { get; set; }

        /// <summary>
        /// Computed in memory only, so it cannot be used inside a query sent to the database. A
        /// null part leaves just the space: firstname "A" with lastname null gives "A ".
        /// </summary>
        [NotMapped]
        public string firstnamelastname => firstname + " " + lastname;

        private persongroup _persongroup;
        public persongroup persongroup { get => Lazy(ref _persongroup); set => _persongroup = value; }
        private worktimerounding _worktimerounding;
        public worktimerounding worktimerounding { get => Lazy(ref _worktimerounding); set => _worktimerounding = value; }
        /// <summary>
        /// Collections start as empty lists, so a person made with new can be filled before it is
        /// saved without a null check.
        /// </summary>
        private ICollection<person_allroles> _person_allroles = new List<person_allroles>();
        /// <summary>
        /// A read-only view of the person's roles; CsAuthorizeAttribute collects their modules
        /// through it.
        /// </summary>
        public ICollection<person_allroles> person_allroles { get => Lazy(ref _person_allroles); set => _person_allroles = value; }
        private ICollection<personduty> _personduties = new List<personduty>();
        public ICollection<personduty> personduties { get => Lazy(ref _personduties); set => _personduties = value; }
        private ICollection<signal> _signals = new List<signal>();
        public ICollection<signal> signals { get => Lazy(ref _signals); set => _signals = value; }
    }

    public class person_allactivities
    {
        public int? personid { get; set; }
        public int activityid { get; set; }
    }

    public class person_allroles
    {
        public int personid { get; set; }
        public int roleid { get; set; }
        public string name { get; set; }
        public bool swaccess_www { get; set; }
        /// <summary>
        /// A PostgreSQL text array read as string[]. It may be null, which CsAuthorizeAttribute
        /// treats as no modules.
        /// </summary>
        public string[] modules { get; set; }
    }

    public class personduty : entitybase
    {
        public int persondutyid { get; set; }
        public int personid { get; set; }
        public string name { get; set; }
        public DateTime fromdate { get; set; }
        /// <summary>
        /// A null todate means the duty has no end. FilterEmployed counts a duty as valid today
        /// when fromdate ≤ today and todate is null or ≥ today, so a duty that ended yesterday no
        /// longer counts.
        /// </summary>
        public DateTime? todate { get; set; }
        public ReportingType reportingtype { get; set; }
        public decimal? dayhours { get; set; }
        public decimal? hourlywage { get; set; }
        public decimal? fixedwage { get; set; }
        public decimal? mealticketafterhours { get; set; }
        public TimeSpan? pauseafter { get; set; }
        public TimeSpan? pauselength { get; set; }
        public int? pauseactivityid { get; set; }

        private activity _pauseactivity;
        /// <summary>The activity that the pauses of this duty's working blocks get.</summary>
        public activity pauseactivity { get => Lazy(ref _pauseactivity); set => _pauseactivity = value; }
        private person _person;
        public person person { get => Lazy(ref _person); set => _person = value; }
        private ICollection<persondutymonthworksum> _persondutymonthworksums = new List<persondutymonthworksum>();
        public ICollection<persondutymonthworksum> persondutymonthworksums { get => Lazy(ref _persondutymonthworksums); set => _persondutymonthworksums = value; }
        private ICollection<persondutymonthactivitysum> _persondutymonthactivitysums = new List<persondutymonthactivitysum>();
        public ICollection<persondutymonthactivitysum> persondutymonthactivitysums { get => Lazy(ref _persondutymonthactivitysums); set => _persondutymonthactivitysums = value; }
        private ICollection<persondutyactivity> _persondutyactivities = new List<persondutyactivity>();
        public ICollection<persondutyactivity> persondutyactivities { get => Lazy(ref _persondutyactivities); set => _persondutyactivities = value; }
        private ICollection<vacation> _vacations = new List<vacation>();
        public ICollection<vacation> vacations { get => Lazy(ref _vacations); set => _vacations = value; }
    }

    public class persondutyactivity : entitybase
    {
        public int persondutyactivityid { get; set; }
        public int persondutyid { get; set; }
        public int activityid { get; set; }
        public decimal? firstyearfund { get; set; }
        public decimal? nextyearfund { get; set; }
        private personduty _personduty;
        public personduty personduty { get => Lazy(ref _personduty); set => _personduty = value; }
        private activity _activity;
        public activity activity { get => Lazy(ref _activity); set => _activity = value; }
    }

    public class persondutymonthactivitysum : entitybase
    {
        public int persondutymonthactivitysumid { get; set; }
        public int persondutyid { get; set; }
        public int activityid { get; set; }
        public DateTime month { get; set; }
        public decimal monthstarthours { get; set; }
        /// <summary>
        /// Only the end value is nullable, so a month row can exist with its start hours and no end
        /// hours yet.
        /// </summary>
        public decimal? monthendhours { get; set; }
        private personduty _personduty;
        public personduty personduty { get => Lazy(ref _personduty); set => _personduty = value; }
        private activity _activity;
        public activity activity { get => Lazy(ref _activity); set => _activity = value; }
    }

    public class persondutymonthworksum : entitybase
    {
        public int persondutymonthworksumid { get; set; }
        public int persondutyid { get; set; }
        public DateTime month { get; set; }
        /// <summary>
        /// Work sums are kept in whole minutes, while persondutymonthactivitysum keeps decimal
        /// hours.
        /// </summary>
        public int monthstartminutes { get; set; }
        public int? monthendminutes { get; set; }
        public string note { get; set; }
        private personduty _personduty;
        public personduty personduty { get => Lazy(ref _personduty); set => _personduty = value; }
    }

    public class persongroup
    {
        public int persongroupid { get; set; }
        public string name { get; set; }
    }

    public class personkey
    {
        public int personkeyid { get; set; }
        public int? personid { get; set; }
    }

    public class presauth
    {
        /// <summary>
        /// Written by TestAndAuthorizePresences, which copies the generated presauthid into
        /// worktimechange and vacation rows. A non-null presauthid there marks the row as
        /// authorized.
        /// </summary>
        public int presauthid { get; set; }
        public int? personid { get; set; }
        public DateTime madeat { get; set; }
    }

    /// <summary>Where each person is now: the last clock event (view).</summary>
    public class personstate : entitybase
    {
        /// <summary>
        /// The context keys this view on personid, one row per person.
        /// </summary>
        public int personid { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        /// <summary>
        /// Null means the person is in no activity now. GetPresentPeople, GetAbsentPeople and
        /// FilterPresent all split on this column.
        /// </summary>
        public int? activityid { get; set; }
        public int? areaid { get; set; }
        /// <summary>
        /// When teams are chosen, FilterTeam drops every row whose teamid is null.
        /// </summary>
        public int? teamid { get; set; }
        public int? persongroupid { get; set; }
        public DateTime? fromtime { get; set; }
        private person _person;
        /// <summary>
        /// The context binds this to personid. Inside queries EF translates the navigation into a
        /// join; lazy loading happens only when it is read in memory.
        /// </summary>
        public person person { get => Lazy(ref _person); set => _person = value; }
        private area _area;
        public area area { get => Lazy(ref _area); set => _area = value; }
        private activity _activity;
        public activity activity { get => Lazy(ref _activity); set => _activity = value; }
    }

    public class personswdevice : entitybase
    {
        /// <summary>
        /// The composite key set in the context lets a person be linked to each device only once.
        /// </summary>
        public int personid { get; set; }
        public int authentdeviceid { get; set; }
        private authentdevice _authentdevice;
        public authentdevice authentdevice { get => Lazy(ref _authentdevice); set => _authentdevice = value; }
    }

    public class relatedperson
    {
        /// <summary>
        /// Read as master to related. GetVisiblePeople lets the master see the related person
        /// whatever relationtype is. CanPersonChangePassPresenceOfOtherPerson requires relationtype
        /// manager.
        /// </summary>
        public int masterpersonid { get; set; }
        public int relatedpersonid { get; set; }
        public short relationtype { get; set; }
    }

    public class signal : entitybase
    {
        public int signalid { get; set; }
        public int? personid { get; set; }
        public int? personkeyid { get; set; }
        public DateTime signaltime { get; set; }
        private person _person;
        public person person { get => Lazy(ref _person); set => _person = value; }
        private personkey _personkey;
        public personkey personkey { get => Lazy(ref _personkey); set => _personkey = value; }
    }

    public class vacation : entitybase
    {
        public int vacationid { get; set; }
        public int persondutyid { get; set; }
        public int activityid { get; set; }
        /// <summary>
        /// The day range and the decimal times are passed as they are to vacationlength_days and
        /// vacationlength_hours.
        /// </summary>
        public DateTime datefrom { get; set; }
        public DateTime dateto { get; set; }
        public decimal timefrom { get; set; }
        public decimal timeto { get; set; }
        public string note { get; set; }
        /// <summary>
        /// A non-null value marks the vacation as authorized; TestAndAuthorizePresences refuses to
        /// authorize it again.
        /// </summary>
        public int? presauthid { get; set; }
        private presauth _presauth;
        public presauth presauth { get => Lazy(ref _presauth); set => _presauth = value; }
        private personduty _personduty;
        public personduty personduty { get => Lazy(ref _personduty); set => _personduty = value; }
        private activity _activity;
        public activity activity { get => Lazy(ref _activity); set => _activity = value; }
    }

    public class worktimechange : entitybase
    {
        public int worktimechangeid { get; set; }
        public int personid { get; set; }
        /// <summary>
        /// Nullable and bound to person1 in the context, so person1 is null when no maker is
        /// recorded.
        /// </summary>
        public int? madebypersonid { get; set; }
        public DateTime madeat { get; set; }
        /// <summary>
        /// Also sent as short to deletepresence for the kind of change it records.
        /// </summary>
        public WorkTimeChangeType wtctype { get; set; }
        /// <summary>
        /// Set only by TestAndAuthorizePresences; a change that already has one is refused there.
        /// </summary>
        public int? presauthid { get; set; }
        private person _person1;
        /// <summary>The person who made the change.</summary>
        public person person1 { get => Lazy(ref _person1); set => _person1 = value; }
    }

    public class worktimerounding
    {
        public int worktimeroundingid { get; set; }
        public TimeSpan extratime_enter { get; set; }
        public TimeSpan extratime_leave { get; set; }
        public RoundingUnit roundingunit_enter { get; set; }
        public RoundingUnit roundingunit_leave { get; set; }
        public TimeSpan minimumdelayforenterrounding { get; set; }
        public TimeSpan minimumdelayforleaverounding { get; set; }
    }

    /// <summary>One scheduled shift of a duty: its time span and the hours it requires.</summary>
    public class personshift : entitybase
    {
        public int personshiftid { get; set; }
        public int persondutyid { get; set; }
        /// <summary>
        /// The shift's span and its hours are separate columns, so nothing here ties hours to
        /// shiftto minus shiftfrom.
        /// </summary>
        public DateTime shiftfrom { get; set; }
        public DateTime shiftto { get; set; }
        public decimal hours { get; set; }
        public int? activityid { get; set; }
        private activity _activity;
        public activity activity { get => Lazy(ref _activity); set => _activity = value; }
    }

    /// <summary>Roles give their persons areas and activities (person_allroles, person_allactivities, person.allareas).</summary>
    public class role
    {
        public int roleid { get; set; }
        public string name { get; set; }
        public bool swaccess_www { get; set; }
        /// <summary>The modules (ModuleNames) that the role gives.</summary>
        public string[] modules { get; set; } = new string[0];
    }

    public class personrole
    {
        /// <summary>
        /// The context keys this on personid and roleid, so a person holds each role once; rolearea
        /// and roleactivity are keyed the same way on their pairs.
        /// </summary>
        public int personid { get; set; }
        public int roleid { get; set; }
    }

    public class rolearea
    {
        public int roleid { get; set; }
        public int areaid { get; set; }
    }

    public class roleactivity
    {
        public int roleid { get; set; }
        public int activityid { get; set; }
    }
}
