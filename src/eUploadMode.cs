/*
 * Two upload modes; Rename is zero, so it is the default value.
 */
namespace LANDAVEL
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Animation;
	using Microsoft.Phone.Controls;

	public enum eUploadMode
	{
		Rename, Overwrite
	}
}
