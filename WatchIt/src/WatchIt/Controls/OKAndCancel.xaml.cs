/*
 * Provides an OK/Cancel footer for dialogs. Clicking OK first raises OKEvent, then asks PreviewOK,
 * and only if neither vetoes does it set DialogResult to true on the hosting window. Dependency
 * properties expose CanOk, button padding, an error message and whether OK is the default button,
 * for XAML binding. WarningIcon supplies a shared bitmap of the system warning icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WatchIt.Controls
{
	/// <summary>
	/// Interaction logic for OKAndCancel.xaml
	/// </summary>
	public partial class OKAndCancel : UserControl
	{
		public OKAndCancel()
		{
			this.InitializeComponent();
		}

		#region special events

		/// <summary>
		/// A handler returns false to veto closing. With several handlers, only the last handler's
		/// return value counts.
		/// </summary>
		public event Func<bool> PreviewOK;

		public event EventHandler<OKEventArgs> OKEvent;

		#endregion special events

		#region special properties / static property

		private static BitmapSource _warningIcon;

		public static BitmapSource WarningIcon
		{
			// Converted from the GDI icon handle on first access and cached in a static field
			// shared by all instances.
			get { return _warningIcon ?? (_warningIcon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Warning.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions())); }
		}

		#endregion special properties / static property

		#region Dependency Property

		/// <summary>
		/// CanOk defaults to false and OKButtonIsDefault to true. ButtonPadding has no metadata, so
		/// it starts as an all-zero Thickness.
		/// </summary>
		public static readonly DependencyProperty CanOkProperty = DependencyProperty.Register("CanOk", typeof(bool), typeof(OKAndCancel), new PropertyMetadata(false));

		public static readonly DependencyProperty ButtonPaddingProperty = DependencyProperty.Register("ButtonPadding", typeof(Thickness), typeof(OKAndCancel));

		public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register("ErrorMessage", typeof(string), typeof(OKAndCancel), new PropertyMetadata(null));

		public static readonly DependencyProperty OKButtonIsDefaultProperty = DependencyProperty.Register("OKButtonIsDefault", typeof(bool), typeof(OKAndCancel), new PropertyMetadata(true));

		#endregion Dependency Property

		#region normal property

		public bool CanOk
		{
			get { return (bool)this.GetValue(CanOkProperty); }
			set { this.SetValue(CanOkProperty, value); }
		}

		public Thickness ButtonPadding
		{
			get { return (Thickness)this.GetValue(ButtonPaddingProperty); }
			set { this.SetValue(ButtonPaddingProperty, value); }
		}

		public string ErrorMessage
		{
			get { return (string)this.GetValue(ErrorMessageProperty); }
			set { this.SetValue(ErrorMessageProperty, value); }
		}

		public bool OKButtonIsDefault
		{
			get { return (bool)this.GetValue(OKButtonIsDefaultProperty); }
			set { this.SetValue(OKButtonIsDefaultProperty, value); }
		}

		#endregion normal property

		/// <summary>
		/// Setting DialogResult closes the window, but WPF throws InvalidOperationException unless
		/// the window was opened with ShowDialog.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (this.OKEvent != null)
			{
				var args = new OKEventArgs();
				this.OKEvent(this, args);
				// All handlers share one args object, so any handler that sets CanClose to false
				// blocks closing unless a later handler sets it back.
				if (args.CanClose == false)
					return;
			}
			// With no PreviewOK handlers the result is null, which is not equal to false, so
			// closing goes ahead.
			if (this.PreviewOK?.Invoke() == false)
				return;

			Window.GetWindow(this).DialogResult = true;
		}

		public class OKEventArgs : EventArgs
		{
			/// <summary>
			/// Starts as true, so handlers only need to act when they want to keep the dialog open.
			/// </summary>
			public bool CanClose { get; set; } = true;
		}
	}
}
