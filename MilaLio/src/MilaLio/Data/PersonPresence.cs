using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Lantavex.Base;
using Lantavex.Base.Annotations;
using MilaLio.Utils;
using CSBeHereEFModel;
using Csbehere.Utils;

namespace MilaLio.Data
{
	public class PersonPresence : INotifyPropertyChanged, ICloneable
	{

		private activity _activity;
		public activity Activity
		{
			get { return _activity; }
			set { if (_activity != value) { _activity = value; OnPropertyChanged(); } }
		}

		public area Area { get; set; }

		private Interval _interval;
		private IEnumerable<simplefromtoactivity> _pauses;
		private vacation _vacation;
		private roundedpresence _presence;
		private Interval _roundedInterval;

		public bool IsOpen { get; set; }

		/// <summary>
		/// Indicates whether this is authorized by some boss or not and whether is authorizable at all
		/// </summary>
		public AuthState AuthorizationState { get; private set; }

		/// <summary>
		/// Tells the type of this presence
		/// </summary>
		public PresenceType Type { get; private set; }

		public string DecoratedType
		{
			get
			{
				// Shows ✓ for authorized and ! for pending. HW and non-authorizable presences show
				// nothing, and unknown values throw.
				switch (Type)
				{
					case PresenceType.HW:
						return "";
					case PresenceType.SW:
						return "SW";
					case PresenceType.Edited:
					case PresenceType.Block:
					{
						switch (AuthorizationState)
						{
							case AuthState.Authorized:
								return "✓";
							case AuthState.NotAuthorized:
								return "!";
							case AuthState.NotAuthorizable:
								return "";
							default:
								throw new Exception("not expected authorization state!");
						}
						
					}
					default:
						throw new Exception("Neznámý typ");
				}
			}
		}


		/// <summary>
		/// Interval for this presence in the actual time (with seconds, not from the beginning of the shift).
		/// </summary>
		public Interval Interval
		{
			get { return _interval; }
			set
			{
				_interval = value;
				if (RoundedInterval != null)
				{
					// Rebuilds the rounding gaps only when a rounded interval already exists.
					// Example: raw 7:52:30–16:07:10 rounded to 8:00–16:00 gives StartRounding
					// 7:52:30–8:00 and EndRounding 16:00–16:07:10.
					StartRounding = new Interval(_interval.From, RoundedInterval.From);
					EndRounding = new Interval(RoundedInterval.To, Interval.To);
				}
			}
		}

		/// <summary>
		/// Null means that this presence has been authorized as a non-passmode. So it it must be computed as a
		/// full presence. Empty means that it has been traced as a passmode presence but there were no pauses in it.
		/// </summary>
		public IEnumerable<simplefromtoactivity> Pauses
		{
			get { return _pauses; }
			set { _pauses = value; }
		}

		/// <summary>
		/// Denotes the presencemode of this presence. It is used rather than property Activity.presencemode.
		/// </summary>
		public vacation Vacation
		{
			get { return _vacation; }
			set { if (_vacation != value) { _vacation = value; OnPropertyChanged(); } }
		}

		/// <summary>
		/// Denotes the actual presence (of type id.presenceid) in the actual time (with seconds, not rounded to minutes). 
		/// This presence is attached to one of the presencemodes.
		/// </summary>
		public Csbehere.Utils.roundedpresence Presence
		{
			get { return _presence; }
			set { _presence = value; }
		}

		/// <summary>
		/// Only this interval is taken into account.
		/// </summary>
		public Interval RoundedInterval
		{
			get { return _roundedInterval; }
			set
			{
				// Reads _interval, so Interval is expected to be set before this.
				_roundedInterval = value;
				if (RoundedInterval != null)
				{
					StartRounding = new Interval(_interval.From, RoundedInterval.From);
					EndRounding = new Interval(RoundedInterval.To, Interval.To);
				}
			}
		}

		/// <summary>
		/// Denotes the interval to which the start of this presence would be rounded.
		/// </summary>
		public Interval StartRounding { get; private set; }

		/// <summary>
		/// Denotes the interval to which the end of this presence would be rounded.
		/// </summary>
		public Interval EndRounding { get; private set; }

		private bool isHighlighted;
		public bool IsHighlighted
		{
			get { return isHighlighted; }
			set { if (isHighlighted != value) {isHighlighted = value; OnPropertyChanged(nameof(IsHighlighted));}}
		}

		public PersonPresence()
		{
			Type = PresenceType.Edited;
		}

		public PersonPresence(AuthState authstate, PresenceType presencetype)
		{
			AuthorizationState = authstate;
			Type = presencetype;
		}

		/// <summary>
		/// A null vacation cannot be authorized. Otherwise it counts as authorized exactly when
		/// presauthid is set.
		/// </summary>
		public PersonPresence(vacation vacation)
		{
			Type = PresenceType.Block;
			if (vacation == null)
				AuthorizationState = AuthState.NotAuthorizable;
			else if (vacation.presauthid == null)
					AuthorizationState = AuthState.NotAuthorized;
			else
				AuthorizationState = AuthState.Authorized;

			Vacation = vacation;
			Pauses = Enumerable.Empty<simplefromtoactivity>();
		}


		public string Note
		{
			get
			{
				// Blocks take their note from the vacation, and other presences from the
				// underlying presence.
				if (Type == PresenceType.Block)
				{
					return Vacation?.note;
				}

				return Presence?.basepresence.note;
			}
		}

		
		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public object Clone()
		{
			// MemberwiseClone shares Activity, Pauses, Vacation, Presence and PropertyChanged
			// subscribers with the original. Only the intervals get new instances.
			var result = (PersonPresence)MemberwiseClone();
			if (Interval != null)
				result.Interval = new Interval(Interval.From, Interval.To);
			if (RoundedInterval != null)
				result.RoundedInterval = new Interval(RoundedInterval.From, RoundedInterval.To);
			return result;
		}



		public bool IsPassPresenceAuthorizable()
		{
			return !IsOpen && Type == PresenceType.Edited && AuthorizationState == AuthState.NotAuthorized;
		}


		/// <summary>
		/// Throws unless the presence is closed, Edited and NotAuthorized.
		/// </summary>
		public IEnumerable<int> GetWorkTimeChangeIdsToAuthorize()
		{
			if (!IsPassPresenceAuthorizable())
				throw new InvalidOperationException("presence is not authorizable");

			return Presence.basepresence.GetWtcidsToReallyAuthorize();
		}


		/// <summary>
		/// With no logged person, editing is always allowed. Otherwise it needs either rights over
		/// this person's presences, or the presence must be one's own and not authorized, with
		/// caneditownpresence set.
		/// </summary>
		public bool CanByEditedBy(int? logedPersonId)
		{
			if (!logedPersonId.HasValue)
				return true;

			// Opens a new context on every call.
			using (var mcx = new CsbehereDbContext())
			{
				return mcx.CanPersonChangePassPresenceOfOtherPerson(logedPersonId.Value, Presence.personid)
				       || (AuthorizationState != AuthState.Authorized && Presence.personid == logedPersonId &&
				           mcx.persons.Find(logedPersonId).caneditownpresence);
			}
		}


		public TimeSpan GetNetIncludedLengthInInterval(Interval i)
		{
			if (Activity != null && Activity.presencemode.ToBeIncluded())
			{
				var result = RoundedInterval.Intersect(i).Length;
				// Null Pauses subtract nothing, so the whole rounded span counts. Example: rounded
				// 8:00–16:00, i 12:00–18:00, pause 12:00–12:30 gives 4h − 0.5h = 3.5h.
				result -= Pauses?.Sum(p => p.Intersect(i).Length) ?? TimeSpan.Zero;
				return result;
			}

			return TimeSpan.Zero;
		}

		public TimeSpan GetNetProcessedLengthInInterval(Interval i)
		{
			if (Activity != null && Activity.presencemode.ToBeProcessed())
			{
				var result = RoundedInterval.Intersect(i).Length;
				result -= Pauses?.Sum(p => p.Intersect(i).Length) ?? TimeSpan.Zero;
				return result;
			}

			return TimeSpan.Zero;
		}
	}
}
