namespace LANDAVEL
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Animation;
	using Microsoft.Phone.Controls;
	using Microsoft.Phone.Shell;
	using Microsoft.Phone.Tasks;
	using System.IO.IsolatedStorage;
	using LANDAVEL;
	using Microsoft.Live;

	

}
