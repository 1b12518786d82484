/*
 * Pairs a vacation with a day count and formats its start date with a half-day note or an end
 * date.
 */
using CSBeHereEFModel;

namespace MilaLio.Utils;

public class vacationex
{
	public vacation vacation { get; set; } = null!;
	public double daycount { get; set; }

	public string DatePlusDuration
	{
		get
		{
			string str;
			// A nonzero timefrom takes precedence over timeto when choosing the half-day suffix.
			if (vacation.timefrom != 0.0M)
				str = " (druhá polovina)";
			else if (vacation.timeto != 1.0M)
				str = " (první polovina)";
			else
				str = vacation.datefrom.Date != vacation.dateto.Date ? " - " + vacation.dateto.ToShortDateString() : "";

			return vacation.datefrom.ToShortDateString() + str;
		}
	}
}
