/*
 * Holds a link and its title for display, plus a selection flag that reports changes through
 * INotifyPropertyChanged so bound views can update.
 */
using System.ComponentModel;

namespace LANDAVEL
{
	public class LinkInfo : INotifyPropertyChanged
	{
		public string href { get; set; }
		public string anchor { get; set; }
		private bool isSelected;

		public event PropertyChangedEventHandler PropertyChanged;

		public bool selected
		{
			get
			{
				return isSelected;
			}
			set
			{
				// The event fires only on a real change, so setting the same value twice raises
				// nothing.
				if (isSelected != value)
				{
					isSelected = value;
					OnPropertyChanged("selected");
				}
			}
		}

		public LinkInfo(string link, string title)
		{
			href = link;
			anchor = title;
			isSelected = false;
		}

		protected virtual void OnPropertyChanged(string propChanged)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propChanged));
			}
		}
	}
}
