namespace MilaLio.PresenceXForms
{
    /// <summary>A scheduled shift of a person's duty as a time span.</summary>
    public class shiftinstance : MilaLio.Utils.IInterval
    {
        public DateTime From { get; }
        public DateTime To { get; }

        public shiftinstance(DateTime from, DateTime to)
        {
            From = from;
            To = to;
        }
    }
}
