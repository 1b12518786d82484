/*
 * Describes a time span by its start and end; shiftinstance implements it.
 */
namespace MilaLio.Utils
{
    public interface IInterval
    {
        DateTime From { get; }
        DateTime To { get; }
    }
}
