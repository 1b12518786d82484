/*
 * Checks that the database context writes and reads back a person with a duty. The rows written in
 * one context are found in a new one, the duty's person navigation resolves to the same object,
 * and the person is removed again.
 */
using CSBeHereEFModel;
using Xunit;

namespace Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void ContextWritesAndReadsBackAPerson()
        {
            int id;
            using (var ctx = new CsbehereDbContext())
            {
                // The GUID suffix keeps the nick unique across runs.
                var p = new person { firstname = "Jana", lastname = "Nová", nick = "jnova" + Guid.NewGuid().ToString("N") };
                ctx.persons.Add(p);
                ctx.SaveChanges();
                ctx.personduties.Add(new personduty { personid = p.personid, name = "Úvazek", fromdate = new DateTime(2026, 1, 1) });
                ctx.SaveChanges();
                id = p.personid;
            }
            using (var ctx = new CsbehereDbContext())
            {
                var p = ctx.persons.Find(id);
                Assert.Equal("Nová", p.lastname);
                Assert.Same(p, p.personduties.Single().person);
                ctx.persons.Remove(p);
                ctx.SaveChanges();
            }
        }
    }
}
