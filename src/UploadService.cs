namespace LANDAVEL
{
	using System.IO.IsolatedStorage;
	using System.Json;
	/// <summary>
	/// Upload progress moves from pending to process and ends as complete, error or abort.
	/// </summary>
	public enum eUploadStatus
{
	usPending, usProcess, usComplete, usError, usAbort
}

/// <summary>
/// Upload targets: cloud storage, or a PC reached by address and passcode.
/// </summary>
public enum eUploadService
{
	SkyDrive, DropBox, PCUpload
}
}
