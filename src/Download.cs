/*
 * Declares two enums: the states a download can be in, and three media kinds.
 */
namespace LANDAVEL
{
	using System.IO.IsolatedStorage;
	using System.Windows;
	using Microsoft.Phone.Net.NetworkInformation;
	using Microsoft.Phone.Tasks;
	

	public enum DownloadState
	{
		/// <summary>
		/// Each state is numbered explicitly, so every member's integer stays fixed even if members
		/// are reordered.
		/// </summary>
		waiting = 0
		, transferring = 1
		, canceled = 2
		, abort = 3
		, error = 4
		, SystemPaused = 5
		, UserPaused = 6
		, complete = 7
		, waiting_for_external_power = 8
		, waiting_for_external_power_due_to_battery_saver_mode = 9
		, waiting_for_non_voice_blocking_network = 10
		, waiting_for_wifi = 11
	}

	public enum RPMediaType
	{
		Image, Audio, Video
	}
}
