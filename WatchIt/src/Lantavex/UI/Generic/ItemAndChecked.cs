/*
 * Pairs one item with a shared collection so that a bound check box can toggle whether the
 * collection holds it. Checked reports membership, and setting it adds or removes the item, then
 * raises change notifications. Assigning Item or InnerSet re-reads membership. ChangedFlag turns
 * true after a toggle and is only cleared by assigning it.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Lantavex.UI.Generic
{
	public class ItemAndChecked<T> : INotifyPropertyChanged
	{
		private ICollection<T> _innerSet;

		public ICollection<T> InnerSet
		{
			get => _innerSet;
			set
			{
				_innerSet = value;
				if (value != null)
				{
					// Membership is re-read from the new collection; assigning null skips this and
					// leaves the previous Checked value as it was.
					this._contains = InnerSet.Contains(_item);
					this.RaisePropertyChanged(nameof(Checked));
				}
			}
		}

		private T _item;

		public T Item
		{
			get => _item;
			set
			{
				_item = value;
				if (InnerSet != null)
				{
					this._contains = InnerSet.Contains(_item);
					this.RaisePropertyChanged(nameof(Checked));
				}
			}
		}

		public ItemAndChecked()
		{ }

		/// <summary>
		/// Item is set while InnerSet is still null, so membership is computed once, when the
		/// collection is assigned.
		/// </summary>
		public ItemAndChecked(T item, System.Collections.Generic.ICollection<T> InnerSet)
		{
			Item = item;
			this.InnerSet = InnerSet;
		}

		private bool _contains;

		public bool Checked
		{
			get { return this._contains; }
			set
			{
				// Only a real change touches the collection, so setting the same value twice never
				// adds or removes the item twice.
				if (_contains != value)
				{
					_contains = value;
					if (value)
					{
						// InnerSet must be non-null here, or this throws a NullReferenceException.
						InnerSet.Add(Item);
					}
					else
					{
						InnerSet.Remove(Item);
					}
					RaisePropertyChanged(nameof(Checked));
					this.ChangedFlag = true;
				}
			}
		}

		private bool _changedFlag;

		public bool ChangedFlag
		{
			get { return this._changedFlag; }
			set
			{
				if (value != this._changedFlag)
				{
					this._changedFlag = value;
					RaisePropertyChanged(nameof(ChangedFlag));
				}
			}
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion //INotifyPropertyChanged Members
	}
}
