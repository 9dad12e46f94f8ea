/*
 * Three rating states; unrated is zero, so it is the default value.
 */
namespace LANDAVEL
{
	using System.IO.IsolatedStorage;
	using System.Windows;
	using System.Windows.Controls;
	using Microsoft.Phone.Shell;

	public enum UserRating
	{
		unrated, like, dislike	
	}
}
