/*
 * Maps the attendance database onto Entity Framework Core through Npgsql and wraps the schema's
 * functions as typed methods. OnModelCreating binds each entity to its table or view by name and
 * gives views and composite rows their keys. Function results are either queried as keyless sets
 * through FromSqlInterpolated, read as one value through Scalar, or run for their effect through
 * ExecuteSqlInterpolated. Scalar builds its own parameterised command and joins the context's
 * current transaction, so it sees changes made inside BeginTransaction. The helpers at the end
 * decide whose states a person may see or change, and attach one presauth row to a batch of
 * changes.
 */
using System.Configuration;
using System.Data.Common;
using Lantavex.Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CSBeHereEFModel
{
    /// <summary>
    /// The attendance database (PostgreSQL, schema in MilaLio/schema.sql). The connection
    /// string named CsbehereDbContext comes from the application's .config.
    /// </summary>
    public partial class CsbehereDbContext : DbContext
    {
        /// <summary>
        /// Each set is named after its table or view, in the same lower case as the entity classes.
        /// </summary>
        public DbSet<activity> activities { get; set; }
        public DbSet<area> areas { get; set; }
        public DbSet<authentdevice> authentdevices { get; set; }
        public DbSet<authentication> authentications { get; set; }
        public DbSet<effauthentication> effauthentications { get; set; }
        public DbSet<person> persons { get; set; }
        public DbSet<person_allactivities> person_allactivities { get; set; }
        public DbSet<personduty> personduties { get; set; }
        public DbSet<persondutyactivity> persondutyactivities { get; set; }
        public DbSet<persondutymonthactivitysum> persondutymonthactivitysums { get; set; }
        public DbSet<persondutymonthworksum> persondutymonthworksums { get; set; }
        public DbSet<persongroup> persongroups { get; set; }
        public DbSet<personshift> personshifts { get; set; }
        public DbSet<personstate> personstates { get; set; }
        public DbSet<personswdevice> personswdevices { get; set; }
        public DbSet<relatedperson> relatedpersons { get; set; }
        public DbSet<signal> signals { get; set; }
        public DbSet<vacation> vacations { get; set; }
        public DbSet<worktimechange> worktimechanges { get; set; }

        /// <summary>
        /// Options passed in by a caller take precedence. Otherwise the connection string is looked
        /// up by the class name; a missing entry makes the indexer return null, and reading
        /// ConnectionString then throws.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseNpgsql(ConfigurationManager.ConnectionStrings[nameof(CsbehereDbContext)].ConnectionString);
        }

        /// <summary>
        /// EF Core finds a key on its own only for a property named Id or type name plus Id, so
        /// activityid works for activity. Views and link rows that break this pattern get an
        /// explicit HasKey. Mapping with ToView keeps EF from treating a view as a table it owns.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder mb)
        {
            mb.Entity<activity>().ToTable("activity");
            mb.Entity<area>().ToTable("area");
            mb.Entity<authentdevice>().ToTable("authentdevice");
            mb.Entity<authentication>().ToTable("authentication");
            // The view's id column is authenticationid, not effauthenticationid, so the key
            // convention cannot find it.
            mb.Entity<effauthentication>().ToView("effauthentication").HasKey(a => a.authenticationid);
            mb.Entity<person>().ToTable("person");
            mb.Entity<person_allactivities>().ToView("person_allactivities").HasKey(a => new { a.personid, a.activityid });
            // This view has no DbSet; it is reached only through person.person_allroles, which is
            // how CsAuthorizeAttribute gathers the modules of the signed-in user.
            mb.Entity<person_allroles>().ToView("person_allroles").HasKey(r => new { r.personid, r.roleid });
            mb.Entity<person>().HasMany(p => p.person_allroles).WithOne().HasForeignKey(r => r.personid);
            mb.Entity<personduty>().ToTable("personduty");
            mb.Entity<persondutyactivity>().ToTable("persondutyactivity");
            mb.Entity<persondutymonthactivitysum>().ToTable("persondutymonthactivitysum");
            mb.Entity<persondutymonthworksum>().ToTable("persondutymonthworksum");
            mb.Entity<persongroup>().ToTable("persongroup");
            mb.Entity<personkey>().ToTable("personkey");
            mb.Entity<personshift>().ToTable("personshift");
            // Keying on personid means the view must yield at most one row per person, or EF would
            // merge rows that share a key.
            mb.Entity<personstate>().ToView("personstate").HasKey(s => s.personid);
            // WithMany() with no argument gives person no collection back to its states. It still
            // lets queries such as FilterEmployed navigate ps.person, which EF translates into a
            // join.
            mb.Entity<personstate>().HasOne(s => s.person).WithMany().HasForeignKey(s => s.personid);
            mb.Entity<personswdevice>().ToTable("personswdevice").HasKey(d => new { d.personid, d.authentdeviceid });
            mb.Entity<presauth>().ToTable("presauth");
            mb.Entity<relatedperson>().ToTable("relatedperson").HasKey(r => new { r.masterpersonid, r.relatedpersonid, r.relationtype });
            mb.Entity<signal>().ToTable("signal");
            mb.Entity<vacation>().ToTable("vacation");
            // The explicit foreign key binds person1 to madebypersonid, so person1 is the maker of
            // the change and not the person the change is about (personid).
            mb.Entity<worktimechange>().ToTable("worktimechange").HasOne(w => w.person1).WithMany().HasForeignKey(w => w.madebypersonid);
            mb.Entity<worktimerounding>().ToTable("worktimerounding");
            mb.Entity<role>().ToTable("role");
            mb.Entity<personstdactivity>().ToTable("personstdactivity").HasKey(s => new { s.personid, s.actcatid });
            mb.Entity<personrole>().ToTable("personrole").HasKey(r => new { r.personid, r.roleid });
            mb.Entity<rolearea>().ToTable("rolearea").HasKey(r => new { r.roleid, r.areaid });
            mb.Entity<roleactivity>().ToTable("roleactivity").HasKey(r => new { r.roleid, r.activityid });
            // These two types are only result shapes: HasNoKey with ToView(null) maps them to no
            // table. They are read only through the FromSqlInterpolated calls below and, being
            // keyless, are never tracked or saved.
            mb.Entity<computeblockpresence_Result>().HasNoKey().ToView(null);
            mb.Entity<persondutyactivityfundreference>().HasNoKey().ToView(null);
        }

        /// <summary>The activity funds of each duty that are valid on refdate (schema function).</summary>
        public IQueryable<persondutyactivityfundreference> persondutyactivityfundreferences(DateTime refdate)
            => Set<persondutyactivityfundreference>().FromSqlInterpolated($"select * from persondutyactivityfundreferences({refdate}::date)");

        /// <summary>The block presences (vacations) of the persons in [startdate, enddateplus1) as time spans (schema function).</summary>
        public IQueryable<computeblockpresence_Result> computeblockpresence(DateTime startdate, DateTime enddateplus1)
            => Set<computeblockpresence_Result>().FromSqlInterpolated($"select * from computeblockpresence({startdate}::timestamp, {enddateplus1}::timestamp)");

        /// <summary>
        /// Times go in as decimals, in the form vacation keeps its timefrom and timeto. A SQL NULL
        /// comes back as null through Scalar.
        /// </summary>
        public double? vacationlength_days(int persondutyid, DateTime datefrom, DateTime dateto, decimal timefrom, decimal timeto)
            => Scalar<double?>($"select vacationlength_days({persondutyid}, {datefrom}::date, {dateto}::date, {timefrom}, {timeto})");

        public double? vacationlength_hours(int persondutyid, DateTime datefrom, DateTime dateto, decimal timefrom, decimal timeto)
            => Scalar<double?>($"select vacationlength_hours({persondutyid}, {datefrom}::date, {dateto}::date, {timefrom}, {timeto})");

        /// <summary>
        /// The ::int, ::timestamp and ::text casts give each parameter that may be null a type, so
        /// PostgreSQL can still resolve the function's signature when the value sent is NULL.
        /// </summary>
        public void editpresence(int? loggedpersonid, int personid, int? persondutyid, int areaid, int activityid, int? nearestauthbeforeid, bool now, DateTime? otherbeginning,
            int? nearestauthafterid, bool closingnow, DateTime? otherend, short wtctype, int? originalstartauthid, string innerauthenticationids, string note)
            => Database.ExecuteSqlInterpolated($"select editpresence({loggedpersonid}::int, {personid}, {persondutyid}::int, {areaid}, {activityid}, {nearestauthbeforeid}::int, {now}, {otherbeginning}::timestamp, {nearestauthafterid}::int, {closingnow}, {otherend}::timestamp, {wtctype}, {originalstartauthid}::int, {innerauthenticationids}::text, {note}::text)");

        /// <summary>
        /// The enum is sent as short, the numeric type the other procedures receive for wtctype.
        /// </summary>
        public void deletepresence(int? loggedpersonid, int? authenticationid, WorkTimeChangeType wtctype)
            => Database.ExecuteSqlInterpolated($"select deletepresence({loggedpersonid}::int, {authenticationid}::int, {(short)wtctype})");

        /// <summary>
        /// The returned id goes through Scalar, so a SQL NULL gives null instead of throwing.
        /// </summary>
        public int? deletelastworktimechange(int loggedpersonid)
            => Scalar<int?>($"select deletelastworktimechange({loggedpersonid})");

        public void setpresence(int? loggedpersonid, int personid, int? persondutyid, int? areaid, int? activityid, DateTime time, int? authentdeviceid, short wtctype, string note)
            => Database.ExecuteSqlInterpolated($"select setpresence({loggedpersonid}::int, {personid}, {persondutyid}::int, {areaid}::int, {activityid}::int, {time}::timestamp, {authentdeviceid}::int, {wtctype}, {note}::text)");

        /// <summary>
        /// TransactionForNotifications wraps the transaction that Database.BeginTransaction makes
        /// current. That current transaction is the one Scalar attaches its commands to.
        /// </summary>
        public TransactionForNotifications BeginTransaction() => new TransactionForNotifications(Database.BeginTransaction());

        private T Scalar<T>(FormattableString sql)
        {
            DbConnection connection = Database.GetDbConnection();
            // Commands on a closed connection throw, so the connection is opened through the
            // context when it is not already open.
            if (connection.State != System.Data.ConnectionState.Open)
                Database.OpenConnection();
            using DbCommand command = connection.CreateCommand();
            // The command joins the context's current transaction when there is one, so it runs
            // alongside, and sees, the changes of that transaction.
            command.Transaction = Database.CurrentTransaction?.GetDbTransaction();
            object[] args = new object[sql.ArgumentCount];
            for (int i = 0; i < sql.ArgumentCount; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "p" + i;
                // ADO.NET expects DBNull.Value for SQL NULL; a plain null would leave the
                // parameter without a value.
                parameter.Value = sql.GetArgument(i) ?? DBNull.Value;
                command.Parameters.Add(parameter);
                // The placeholder uses the @ form of the parameter name that was set just above.
                args[i] = "@p" + i;
            }
            command.CommandText = string.Format(sql.Format, args);
            object result = command.ExecuteScalar();
            // No row or SQL NULL gives default(T), which is null for the nullable types used here.
            // Otherwise the value is converted to T's underlying type: a numeric 2.5 for double?
            // becomes the double 2.5, and the boxed double then unboxes to double?.
            return result == null || result is DBNull ? default : (T)Convert.ChangeType(result, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        /// <summary>
        /// A manager of the person (relatedperson) may change the person's pass presence; with no
        /// logged person there is nothing to check.
        /// </summary>
        public bool CanPersonChangePassPresenceOfOtherPerson(int? loggedpersonid, int personid)
            => loggedpersonid == null || relatedpersons.Any(rp => rp.masterpersonid == loggedpersonid && rp.relatedpersonid == personid && rp.relationtype == (short)CSEntity.RelationType.manager);

        /// <summary>The states of the people the person may see: himself and the people related to him (all with no person).</summary>
        public IQueryable<personstate> GetVisiblePeople(int? personid)
            => personstates.Where(ps => personid == null || ps.personid == personid || relatedpersons.Any(rp => rp.masterpersonid == personid && rp.relatedpersonid == ps.personid));

        /// <summary>The visible people who are in an activity now.</summary>
        public List<person> GetPresentPeople(int? personid) => GetVisiblePeople(personid).Where(ps => ps.activityid != null).Select(ps => ps.person).ToList();

        /// <summary>The visible people who are in no activity now.</summary>
        public List<person> GetAbsentPeople(int? personid) => GetVisiblePeople(personid).Where(ps => ps.activityid == null).Select(ps => ps.person).ToList();

        /// <summary>Removes the block presence.</summary>
        public void RemoveVacation(vacation vacation, int? loggedpersonid) => vacations.Remove(vacation);

        /// <summary>
        /// Authorizes the worktime changes and vacations by one presence authorization of the
        /// logged person; each of them must exist and not be authorized yet.
        /// </summary>
        public void TestAndAuthorizePresences(int[] worktimechangeids, int[] vacationids, int? loggedpersonid)
        {
            // Contains on the id arrays becomes an SQL IN. An empty array matches no rows, and the
            // count check below still passes for it.
            var wtcs = worktimechanges.Where(w => worktimechangeids.Contains(w.worktimechangeid)).ToList();
            var vacs = vacations.Where(v => vacationids.Contains(v.vacationid)).ToList();
            // Comparing with distinct counts lets duplicate ids through but rejects any id without
            // a row. For example, ids {3, 3, 9} with only row 3 present give 1 row against 2
            // distinct ids, so the method throws before writing anything.
            if (wtcs.Count != worktimechangeids.Distinct().Count() || vacs.Count != vacationids.Distinct().Count())
                throw new InvalidOperationException("presence to authorize not found");
            // This check also runs before the presauth row is added, so a refusal leaves the
            // database unchanged.
            if (wtcs.Any(w => w.presauthid != null) || vacs.Any(v => v.presauthid != null))
                throw new InvalidOperationException("Already authorized!");
            // madeat takes the server's local clock.
            var auth = new presauth { personid = loggedpersonid, madeat = DateTime.Now };
            Add(auth);
            // This first save is needed so the database generates presauthid before the changes
            // and vacations can be pointed at it.
            SaveChanges();
            wtcs.ForEach(w => w.presauthid = auth.presauthid);
            vacs.ForEach(v => v.presauthid = auth.presauthid);
            // Called inside BeginTransaction, both saves commit or roll back together.
            SaveChanges();
        }
    }
}
