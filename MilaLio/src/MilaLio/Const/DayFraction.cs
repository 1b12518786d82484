/*
 * Splits a day into a whole day or either half; DayPart allows only the two halves.
 */
namespace MilaLio.Const
{
    public enum DayFraction
    {
        FullDay,
        FirstHalf,
        SecondHalf
    }

    public enum DayPart
    {
        FirstHalf,
        SecondHalf
    }
}
