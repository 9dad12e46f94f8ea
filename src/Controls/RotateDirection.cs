/*
 * Three-value direction choice: none, go to next, or go to previous.
 */
using System.Windows;
using System.Windows.Controls;

namespace LANDAVEL.Controls
{
	public enum RotateDirection
	{
		rdNone,
		rdGoNext,
		rdGoPrev
	}
}
