/*
 * Pairs a person entity with its list of presence records.
 */
using CSBeHereEFModel;

namespace MilaLio.Data
{
    public class PersonAndPersence
    {
        public person Person { get; set; }
        public List<PersonPresence> Presence { get; set; }
    }
}
