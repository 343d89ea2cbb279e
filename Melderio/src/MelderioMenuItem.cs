/*
 * Holds one side-menu entry: its title, icon and destination page type, plus the colours and badge
 * state that its list cell binds to.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace Melderio
{
    public class MelderioMenuItem : INotifyPropertyChanged
    {
		public string Title { get; set; }
		public string Icon {get;set;}
		public Type TargetType { get; set; }
		/// <summary>
		/// Only the three setters below raise this event. Changes to Title, Icon or TargetType are
		/// not announced, so a bound cell keeps their old values.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		private Xamarin.Forms.Color highlightColor;
		public Xamarin.Forms.Color HighlightColor {
			get { return this.highlightColor; }
			set {
				this.highlightColor = value;
				if (this.PropertyChanged != null) {
					this.PropertyChanged (this, new PropertyChangedEventArgs ("HighlightColor"));
				}
			}
		}
		private Xamarin.Forms.Color backgroundColor;
		public Xamarin.Forms.Color BackgroundColor {
			get { return this.backgroundColor; }
			set { 
				this.backgroundColor = value;
				if (this.PropertyChanged != null) {
					this.PropertyChanged(this, new PropertyChangedEventArgs("BackgroundColor"));
				}
			}
		}
		/// <summary>
		/// Writing this field directly skips the change notification; only the property updates the
		/// cell.
		/// </summary>
		public bool updatePending = false;
		public bool UpdatePending{
			get { return updatePending; }
			set {
				updatePending = value;
				if (this.PropertyChanged != null){
					this.PropertyChanged (this, new PropertyChangedEventArgs ("UpdatePending"));
				}
			}
		}
	}
}
