/*
 * Static string, path and storage helpers: classifying links by file extension, mapping between
 * extensions and MIME types, resolving relative links, cutting file names and query strings out of
 * URLs, decoding HTML character references and formatting byte counts. The static constructor
 * fills two lookup tables once, and GetExtByContentType reads the MIME-to-extension one. Each
 * storage helper opens the application's isolated store for a single call and disposes it, so no
 * store handle is shared between calls. GetSyncString blocks its calling thread until a WebClient
 * download completes.
 */
namespace LANDAVEL
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using Microsoft.Phone.Controls;
	using Microsoft.Phone.Shell;
	using Microsoft.Phone.Tasks;
	using Microsoft.Xna.Framework.Media;
	using System.IO.IsolatedStorage;
	using Microsoft.Phone.Net.NetworkInformation;

	public static class Helper
	{
		public const string DropBoxApiKey = "YOUR_DROPBOX_APP_KEY";
		public const string DropBoxApiSecret = "YOUR_DROPBOX_APP_SECRET";
		public const string DropBoxSaveDir = "/GetThemAll";
		public const string SkyDriveSaveDir = "GetThemAll";
		public const string EnterIP = "Enter ip address here";
		public const string EnterPass = "Enter passcode here";

		/// <summary>
		/// Binary units, each 1024 times the one before; BytesToString picks a unit by comparing a
		/// size against these bounds.
		/// </summary>
		private const long KB = 1024;
		private const long MB = 1048576;//1024 * 1024;
		private const long GB = 1073741824;//1024 * 1024 * 1024;
		/// <summary>
		/// Bytes and kilobytes print as whole numbers, megabytes and gigabytes with up to two
		/// decimals, so 1.5 MB prints as "1.5 MB", not "1.50 MB".
		/// </summary>
		private const string BFormatPattern = "{0} b";
		private const string KBFormatPattern = "{0:0} KB";
		private const string MBFormatPattern = "{0:0.##} MB";
		private const string GBFormatPattern = "{0:0.##} GB";

		/// <summary>
		/// Each list is one comma-joined lowercase string searched with string.Contains, which is
		/// why the is* checks lower the extension first; a new type is added by appending ",.ext"
		/// to the right list.
		/// </summary>
		private const string AudioFiles = ".aif,.iff,.m3u,.m4a,.mid,.mp3,.mpa,.ra,.wav,.wma";
		private const string VideoFiles = ".flv,.m4v,.mms,.mov,.mp4,.mpeg,.swf,.mpg,.wmv,.rm,.3g2,.3gp,.asf,.avi,.vob";
		private const string ImageFiles = ".bmp,.jpg,.jpeg,.png";
		private const string DocsFiles = ".doc,.docx,.log,.msg,.odt,.pages,.rtf,.tex,.txt,.pdf,.text";
		private const string ArchFiles = ".7z,.zip,.gzip,.gz,.rar,.deb,.pkg,.rpm,.sit,.sitx,.tar.gz,.zipx";
		private const string ExeFiles = ".app,.bat,.cgi,.com,.exe,.gadget,.jar,.vb,.wsf";
		private const string HtmlFiles = ".htm,.html,.php";

		/// <summary>
		/// Forward table from a dotted lowercase extension to its MIME type; Dictionary lookups are
		/// case-sensitive by default, so keys must keep the leading dot and lower case.
		/// </summary>
		public static Dictionary<string, string> MimeTypeDictionary;

		/// <summary>
		/// Runs once, before Helper is first used. Dictionary.Add throws on a repeated key, and an
		/// exception here makes every later use of Helper throw TypeInitializationException, so
		/// each key in both tables must stay unique.
		/// </summary>
		static Helper()
		{
			MimeTypeDictionary = new Dictionary<string, string>();
			MimeTypeDictionary.Add(".ai", "application/postscript");
			MimeTypeDictionary.Add(".aif", "audio/x-aiff");
			MimeTypeDictionary.Add(".aifc", "audio/x-aiff");
			MimeTypeDictionary.Add(".aiff", "audio/x-aiff");
			MimeTypeDictionary.Add(".asc", "text/plain");
			MimeTypeDictionary.Add(".atom", "application/atom+xml");
			MimeTypeDictionary.Add(".au", "audio/basic");
			MimeTypeDictionary.Add(".avi", "video/x-msvideo");
			MimeTypeDictionary.Add(".bcpio", "application/x-bcpio");
			MimeTypeDictionary.Add(".bin", "application/octet-stream");
			MimeTypeDictionary.Add(".bmp", "image/bmp");
			MimeTypeDictionary.Add(".cdf", "application/x-netcdf");
			MimeTypeDictionary.Add(".cgm", "image/cgm");
			MimeTypeDictionary.Add(".class", "application/octet-stream");
			MimeTypeDictionary.Add(".cpio", "application/x-cpio");
			MimeTypeDictionary.Add(".cpt", "application/mac-compactpro");
			MimeTypeDictionary.Add(".csh", "application/x-csh");
			MimeTypeDictionary.Add(".css", "text/css");
			MimeTypeDictionary.Add(".dcr", "application/x-director");
			MimeTypeDictionary.Add(".dif", "video/x-dv");
			MimeTypeDictionary.Add(".dir", "application/x-director");
			MimeTypeDictionary.Add(".djv", "image/vnd.djvu");
			MimeTypeDictionary.Add(".djvu", "image/vnd.djvu");
			MimeTypeDictionary.Add(".dll", "application/octet-stream");
			MimeTypeDictionary.Add(".dmg", "application/octet-stream");
			MimeTypeDictionary.Add(".dms", "application/octet-stream");
			MimeTypeDictionary.Add(".doc", "application/msword");
			MimeTypeDictionary.Add(".dtd", "application/xml-dtd");
			MimeTypeDictionary.Add(".dv", "video/x-dv");
			MimeTypeDictionary.Add(".dvi", "application/x-dvi");
			MimeTypeDictionary.Add(".dxr", "application/x-director");
			MimeTypeDictionary.Add(".eps", "application/postscript");
			MimeTypeDictionary.Add(".etx", "text/x-setext");
			MimeTypeDictionary.Add(".exe", "application/octet-stream");
			MimeTypeDictionary.Add(".ez", "application/andrew-inset");
			MimeTypeDictionary.Add(".gif", "image/gif");
			MimeTypeDictionary.Add(".gram", "application/srgs");
			MimeTypeDictionary.Add(".grxml", "application/srgs+xml");
			MimeTypeDictionary.Add(".gtar", "application/x-gtar");
			MimeTypeDictionary.Add(".hdf", "application/x-hdf");
			MimeTypeDictionary.Add(".hqx", "application/mac-binhex40");
			MimeTypeDictionary.Add(".htm", "text/html");
			MimeTypeDictionary.Add(".html", "text/html");
			MimeTypeDictionary.Add(".ice", "x-conference/x-cooltalk");
			MimeTypeDictionary.Add(".ico", "image/x-icon");
			MimeTypeDictionary.Add(".ics", "text/calendar");
			MimeTypeDictionary.Add(".ief", "image/ief");
			MimeTypeDictionary.Add(".ifb", "text/calendar");
			MimeTypeDictionary.Add(".iges", "model/iges");
			MimeTypeDictionary.Add(".igs", "model/iges");
			MimeTypeDictionary.Add(".jnlp", "application/x-java-jnlp-file");
			MimeTypeDictionary.Add(".jp2", "image/jp2");
			MimeTypeDictionary.Add(".jpe", "image/jpeg");
			MimeTypeDictionary.Add(".jpeg", "image/jpeg");
			MimeTypeDictionary.Add(".jpg", "image/jpeg");
			MimeTypeDictionary.Add(".js", "application/x-javascript");
			MimeTypeDictionary.Add(".kar", "audio/midi");
			MimeTypeDictionary.Add(".latex", "application/x-latex");
			MimeTypeDictionary.Add(".lha", "application/octet-stream");
			MimeTypeDictionary.Add(".lzh", "application/octet-stream");
			MimeTypeDictionary.Add(".m3u", "audio/x-mpegurl");
			MimeTypeDictionary.Add(".m4a", "audio/mp4a-latm");
			MimeTypeDictionary.Add(".m4b", "audio/mp4a-latm");
			MimeTypeDictionary.Add(".m4p", "audio/mp4a-latm");
			MimeTypeDictionary.Add(".m4u", "video/vnd.mpegurl");
			MimeTypeDictionary.Add(".m4v", "video/x-m4v");
			MimeTypeDictionary.Add(".mac", "image/x-macpaint");
			MimeTypeDictionary.Add(".man", "application/x-troff-man");
			MimeTypeDictionary.Add(".mathml", "application/mathml+xml");
			MimeTypeDictionary.Add(".me", "application/x-troff-me");
			MimeTypeDictionary.Add(".mesh", "model/mesh");
			MimeTypeDictionary.Add(".mid", "audio/midi");
			MimeTypeDictionary.Add(".midi", "audio/midi");
			MimeTypeDictionary.Add(".mif", "application/vnd.mif");
			MimeTypeDictionary.Add(".mov", "video/quicktime");
			MimeTypeDictionary.Add(".movie", "video/x-sgi-movie");
			MimeTypeDictionary.Add(".mp2", "audio/mpeg");
			MimeTypeDictionary.Add(".mp3", "audio/mpeg");
			MimeTypeDictionary.Add(".mp4", "video/mp4");
			MimeTypeDictionary.Add(".mpe", "video/mpeg");
			MimeTypeDictionary.Add(".mpeg", "video/mpeg");
			MimeTypeDictionary.Add(".mpg", "video/mpeg");
			MimeTypeDictionary.Add(".mpga", "audio/mpeg");
			MimeTypeDictionary.Add(".ms", "application/x-troff-ms");
			MimeTypeDictionary.Add(".msh", "model/mesh");
			MimeTypeDictionary.Add(".mxu", "video/vnd.mpegurl");
			MimeTypeDictionary.Add(".nc", "application/x-netcdf");
			MimeTypeDictionary.Add(".oda", "application/oda");
			MimeTypeDictionary.Add(".ogg", "application/ogg");
			MimeTypeDictionary.Add(".pbm", "image/x-portable-bitmap");
			MimeTypeDictionary.Add(".pct", "image/pict");
			MimeTypeDictionary.Add(".pdb", "chemical/x-pdb");
			MimeTypeDictionary.Add(".pdf", "application/pdf");
			MimeTypeDictionary.Add(".pgm", "image/x-portable-graymap");
			MimeTypeDictionary.Add(".pgn", "application/x-chess-pgn");
			MimeTypeDictionary.Add(".pic", "image/pict");
			MimeTypeDictionary.Add(".pict", "image/pict");
			MimeTypeDictionary.Add(".png", "image/png");
			MimeTypeDictionary.Add(".pnm", "image/x-portable-anymap");
			MimeTypeDictionary.Add(".pnt", "image/x-macpaint");
			MimeTypeDictionary.Add(".pntg", "image/x-macpaint");
			MimeTypeDictionary.Add(".ppm", "image/x-portable-pixmap");
			MimeTypeDictionary.Add(".ppt", "application/vnd.ms-powerpoint");
			MimeTypeDictionary.Add(".ps", "application/postscript");
			MimeTypeDictionary.Add(".qt", "video/quicktime");
			MimeTypeDictionary.Add(".qti", "image/x-quicktime");
			MimeTypeDictionary.Add(".qtif", "image/x-quicktime");
			MimeTypeDictionary.Add(".ra", "audio/x-pn-realaudio");
			MimeTypeDictionary.Add(".ram", "audio/x-pn-realaudio");
			MimeTypeDictionary.Add(".ras", "image/x-cmu-raster");
			MimeTypeDictionary.Add(".rdf", "application/rdf+xml");
			MimeTypeDictionary.Add(".rgb", "image/x-rgb");
			MimeTypeDictionary.Add(".rm", "application/vnd.rn-realmedia");
			MimeTypeDictionary.Add(".roff", "application/x-troff");
			MimeTypeDictionary.Add(".rtf", "text/rtf");
			MimeTypeDictionary.Add(".rtx", "text/richtext");
			MimeTypeDictionary.Add(".sgm", "text/sgml");
			MimeTypeDictionary.Add(".sgml", "text/sgml");
			MimeTypeDictionary.Add(".sh", "application/x-sh");
			MimeTypeDictionary.Add(".shar", "application/x-shar");
			MimeTypeDictionary.Add(".silo", "model/mesh");
			MimeTypeDictionary.Add(".sit", "application/x-stuffit");
			MimeTypeDictionary.Add(".skd", "application/x-koan");
			MimeTypeDictionary.Add(".skm", "application/x-koan");
			MimeTypeDictionary.Add(".skp", "application/x-koan");
			MimeTypeDictionary.Add(".skt", "application/x-koan");
			MimeTypeDictionary.Add(".smi", "application/smil");
			MimeTypeDictionary.Add(".smil", "application/smil");
			MimeTypeDictionary.Add(".snd", "audio/basic");
			MimeTypeDictionary.Add(".so", "application/octet-stream");
			MimeTypeDictionary.Add(".spl", "application/x-futuresplash");
			MimeTypeDictionary.Add(".src", "application/x-wais-source");
			MimeTypeDictionary.Add(".sv4cpio", "application/x-sv4cpio");
			MimeTypeDictionary.Add(".sv4crc", "application/x-sv4crc");
			MimeTypeDictionary.Add(".svg", "image/svg+xml");
			MimeTypeDictionary.Add(".swf", "application/x-shockwave-flash");
			MimeTypeDictionary.Add(".t", "application/x-troff");
			MimeTypeDictionary.Add(".tar", "application/x-tar");
			MimeTypeDictionary.Add(".tcl", "application/x-tcl");
			MimeTypeDictionary.Add(".tex", "application/x-tex");
			MimeTypeDictionary.Add(".texi", "application/x-texinfo");
			MimeTypeDictionary.Add(".texinfo", "application/x-texinfo");
			MimeTypeDictionary.Add(".tif", "image/tiff");
			MimeTypeDictionary.Add(".tiff", "image/tiff");
			MimeTypeDictionary.Add(".tr", "application/x-troff");
			MimeTypeDictionary.Add(".tsv", "text/tab-separated-values");
			MimeTypeDictionary.Add(".txt", "text/plain");
			MimeTypeDictionary.Add(".ustar", "application/x-ustar");
			MimeTypeDictionary.Add(".vcd", "application/x-cdlink");
			MimeTypeDictionary.Add(".vrml", "model/vrml");
			MimeTypeDictionary.Add(".vxml", "application/voicexml+xml");
			MimeTypeDictionary.Add(".wav", "audio/x-wav");
			MimeTypeDictionary.Add(".wbmp", "image/vnd.wap.wbmp");
			MimeTypeDictionary.Add(".wbmxl", "application/vnd.wap.wbxml");
			MimeTypeDictionary.Add(".wml", "text/vnd.wap.wml");
			MimeTypeDictionary.Add(".wmlc", "application/vnd.wap.wmlc");
			MimeTypeDictionary.Add(".wmls", "text/vnd.wap.wmlscript");
			MimeTypeDictionary.Add(".wmlsc", "application/vnd.wap.wmlscriptc");
			MimeTypeDictionary.Add(".wrl", "model/vrml");
			MimeTypeDictionary.Add(".xbm", "image/x-xbitmap");
			MimeTypeDictionary.Add(".xht", "application/xhtml+xml");
			MimeTypeDictionary.Add(".xhtml", "application/xhtml+xml");
			MimeTypeDictionary.Add(".xls", "application/vnd.ms-excel");
			MimeTypeDictionary.Add(".xml", "application/xml");
			MimeTypeDictionary.Add(".xpm", "image/x-xpixmap");
			MimeTypeDictionary.Add(".xsl", "application/xml");
			MimeTypeDictionary.Add(".xslt", "application/xslt+xml");
			MimeTypeDictionary.Add(".xul", "application/vnd.mozilla.xul+xml");
			MimeTypeDictionary.Add(".xwd", "image/x-xwindowdump");
			MimeTypeDictionary.Add(".xyz", "chemical/x-xyz");
			MimeTypeDictionary.Add(".zip", "application/zip");

			// Reverse table from MIME type to a single extension; where several extensions share a
			// type, only one is kept, e.g. "image/jpeg" gives ".jpeg" although ".jpg" and ".jpe"
			// map forward to it.
			mimeTypes = new Dictionary<string, string>();
			mimeTypes.Add("application/andrew-inset", ".ez");
			mimeTypes.Add("application/atom+xml", ".atom");
			mimeTypes.Add("application/mac-binhex40", ".hqx");
			mimeTypes.Add("application/mac-compactpro", ".cpt");
			mimeTypes.Add("application/mathml+xml", ".mathml");
			mimeTypes.Add("application/msword", ".doc");
			mimeTypes.Add("application/octet-stream", ".bin");
			mimeTypes.Add("application/oda", ".oda");
			mimeTypes.Add("application/ogg", ".ogg");
			mimeTypes.Add("application/pdf", ".pdf");
			mimeTypes.Add("application/postscript", ".ps");
			mimeTypes.Add("application/rdf+xml", ".rdf");
			mimeTypes.Add("application/rtf", ".rtf");
			mimeTypes.Add("application/smil", ".smil");
			mimeTypes.Add("application/srgs", ".gram");
			mimeTypes.Add("application/srgs+xml", ".grxml");
			mimeTypes.Add("application/vnd.mif", ".mif");
			mimeTypes.Add("application/vnd.mozilla.xul+xml", ".xul");
			mimeTypes.Add("application/vnd.ms-excel", ".xls");
			mimeTypes.Add("application/vnd.ms-powerpoint", ".ppt");
			mimeTypes.Add("application/vnd.rn-realmedia", ".rm");
			mimeTypes.Add("application/vnd.wap.wbxml", ".wbmxl");
			mimeTypes.Add("application/vnd.wap.wmlc", ".wmlc");
			mimeTypes.Add("application/vnd.wap.wmlscriptc", ".wmlsc");
			mimeTypes.Add("application/voicexml+xml", ".vxml");
			mimeTypes.Add("application/x-bcpio", ".bcpio");
			mimeTypes.Add("application/x-cdlink", ".vcd");
			mimeTypes.Add("application/x-chess-pgn", ".pgn");
			mimeTypes.Add("application/x-cpio", ".cpio");
			mimeTypes.Add("application/x-csh", ".csh");
			mimeTypes.Add("application/x-director", ".dxr");
			mimeTypes.Add("application/x-dvi", ".dvi");
			mimeTypes.Add("application/x-futuresplash", ".spl");
			mimeTypes.Add("application/x-gtar", ".gtar");
			mimeTypes.Add("application/x-hdf", ".hdf");
			mimeTypes.Add("application/xhtml+xml", ".xhtml");
			mimeTypes.Add("application/x-java-jnlp-file", ".jnlp");
			mimeTypes.Add("application/x-javascript", ".js");
			mimeTypes.Add("application/x-koan", ".skd");
			mimeTypes.Add("application/x-latex", ".latex");
			mimeTypes.Add("application/xml", ".xml");
			mimeTypes.Add("application/xml-dtd", ".dtd");
			mimeTypes.Add("application/x-netcdf", ".cdf");
			mimeTypes.Add("application/x-sh", ".sh");
			mimeTypes.Add("application/x-shar", ".shar");
			mimeTypes.Add("application/x-shockwave-flash", ".swf");
			mimeTypes.Add("application/xslt+xml", ".xslt");
			mimeTypes.Add("application/x-stuffit", ".sit");
			mimeTypes.Add("application/x-sv4cpio", ".sv4cpio");
			mimeTypes.Add("application/x-sv4crc", ".sv4crc");
			mimeTypes.Add("application/x-tar", ".tar");
			mimeTypes.Add("application/x-tcl", ".tcl");
			mimeTypes.Add("application/x-tex", ".tex");
			mimeTypes.Add("application/x-texinfo", ".texinfo");
			mimeTypes.Add("application/x-troff", ".roff");
			mimeTypes.Add("application/x-troff-man", ".man");
			mimeTypes.Add("application/x-troff-me", ".me");
			mimeTypes.Add("application/x-troff-ms", ".ms");
			mimeTypes.Add("application/x-ustar", ".ustar");
			mimeTypes.Add("application/x-wais-source", ".src");
			mimeTypes.Add("application/x-wav", ".wav");
			mimeTypes.Add("application/zip", ".zip");
			mimeTypes.Add("audio/basic", ".au");
			mimeTypes.Add("audio/midi", ".midi");
			mimeTypes.Add("audio/mp4a-latm", ".m4a");
			mimeTypes.Add("audio/mpeg", ".mp3");
			mimeTypes.Add("audio/x-aiff", ".aiff");
			mimeTypes.Add("audio/x-mpegurl", ".m3u");
			mimeTypes.Add("audio/x-pn-realaudio", ".ra");
			mimeTypes.Add("audio/x-wav", ".wav");
			mimeTypes.Add("chemical/x-pdb", ".pdb");
			mimeTypes.Add("chemical/x-xyz", ".xyz");
			mimeTypes.Add("image/bmp", ".bmp");
			mimeTypes.Add("image/cgm", ".cgm");
			mimeTypes.Add("image/gif", ".gif");
			mimeTypes.Add("image/ief", ".ief");
			mimeTypes.Add("image/jp2", ".jp2");
			mimeTypes.Add("image/jpeg", ".jpeg");
			mimeTypes.Add("image/pict", ".pict");
			mimeTypes.Add("image/png", ".png");
			mimeTypes.Add("image/svg+xml", ".svg");
			mimeTypes.Add("image/tiff", ".tiff");
			mimeTypes.Add("image/vnd.djvu", ".djvu");
			mimeTypes.Add("image/vnd.wap.wbmp", ".wbmp");
			mimeTypes.Add("image/x-cmu-raster", ".ras");
			mimeTypes.Add("image/x-icon", ".ico");
			mimeTypes.Add("image/x-macpaint", ".pnt");
			mimeTypes.Add("image/x-portable-anymap", ".pnm");
			mimeTypes.Add("image/x-portable-bitmap", ".pbm");
			mimeTypes.Add("image/x-portable-graymap", ".pgm");
			mimeTypes.Add("image/x-portable-pixmap", ".ppm");
			mimeTypes.Add("image/x-quicktime", ".qti");
			mimeTypes.Add("image/x-rgb", ".rgb");
			mimeTypes.Add("image/x-xbitmap", ".xbm");
			mimeTypes.Add("image/x-xwindowdump", ".xwd");
			mimeTypes.Add("model/iges", ".iges");
			mimeTypes.Add("model/mesh", ".mesh");
			mimeTypes.Add("model/vrml", ".vrml");
			mimeTypes.Add("text/calendar", ".ics");
			mimeTypes.Add("text/css", ".css");
			mimeTypes.Add("text/html", ".html");
			mimeTypes.Add("text/plain", ".txt");
			mimeTypes.Add("text/richtext", ".rtf");
			mimeTypes.Add("text/rtf", ".rtf");
			mimeTypes.Add("text/sgml", ".sgml");
			mimeTypes.Add("text/tab-separated-values", ".tsv");
			mimeTypes.Add("text/vnd.wap.wml", ".wml");
			mimeTypes.Add("text/vnd.wap.wmlscript", ".wmls");
			mimeTypes.Add("text/x-setext", ".etx");
			mimeTypes.Add("video/3gpp", ".3gp");
			mimeTypes.Add("video/mp4", ".mp4");
			mimeTypes.Add("video/mpeg", ".mpeg");
			mimeTypes.Add("video/quicktime", ".mov");
			mimeTypes.Add("video/vnd.mpegurl", ".m4u");
			mimeTypes.Add("video/webm", ".webm");
			mimeTypes.Add("video/x-dv", ".dv");
			mimeTypes.Add("video/x-flv", ".flv");
			mimeTypes.Add("video/x-m4v", ".m4v");
			mimeTypes.Add("video/x-msvideo", ".avi");
			mimeTypes.Add("video/x-sgi-movie", ".movie");
			mimeTypes.Add("x-conference/x-cooltalk", ".ice");
		}

		/// <summary>
		/// Assigned by the static constructor above rather than by an initializer; keys are bare
		/// MIME types with no parameters, since GetExtByContentType strips those before the lookup.
		/// </summary>
		public static Dictionary<string, string> mimeTypes;

		/// <summary>
		/// Example: "song.MP3" gives ".MP3" from GetFileExt, lowered to ".mp3", which the audio
		/// list contains. The empty check is needed because every string contains "", so a link
		/// without an extension would otherwise count as audio.
		/// </summary>
		public static bool isAudio(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && AudioFiles.Contains(ext);
		}

		/// <summary>
		/// Same test against the HTML list, in which ".php" also counts as HTML.
		/// </summary>
		public static bool isHtml(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && HtmlFiles.Contains(ext);
		}

		public static bool isDoc(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && DocsFiles.Contains(ext);
		}

		/// <summary>
		/// GetFileExt returns only the last extension, so "a.tar.gz" is tested as ".gz", which the
		/// archive list also holds.
		/// </summary>
		public static bool isArch(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && ArchFiles.Contains(ext);
		}

		public static bool isExe(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && ExeFiles.Contains(ext);
		}

		public static bool isVideo(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && VideoFiles.Contains(ext);
		}

		/// <summary>
		/// Only .bmp, .jpg, .jpeg and .png count here; ".gif" appears in the MIME tables but not in
		/// this list.
		/// </summary>
		public static bool isImage(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && ImageFiles.Contains(ext);
		}

		/// <summary>
		/// True when the extension is in the audio, video or image list; one GetFileExt call serves
		/// all three tests.
		/// </summary>
		public static bool isMedia(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && (AudioFiles.Contains(ext) || VideoFiles.Contains(ext) || ImageFiles.Contains(ext));
		}

		/// <summary>
		/// Media, archives and documents qualify; HTML pages and executables do not, so "page.html"
		/// or "setup.exe" gives false.
		/// </summary>
		public static bool isDownloadable(string file)
		{
			return isMedia(file) || isArch(file) || isDoc(file);
		}

		/// <summary>
		/// Returns the text between the first sfrom and the first sto after it, both markers
		/// excluded, or "" when either marker is missing. Example: "a[b]c" with "[" and "]" gives i
		/// = 1, j = 3 and Substring(2, 1) = "b".
		/// </summary>
		public static string ExtractBtw(string text, string sfrom, string sto)
		{
			string s = "";
			var i = text.IndexOf(sfrom);
			if (i != -1)
			{
				// The search for sto starts past the whole of sfrom, so when both markers are a
				// quote, the closing one is the next quote after the opening quote.
				var j = text.IndexOf(sto, i + sfrom.Length);
				if (j != -1)
				{
					s = text.Substring(i + sfrom.Length, j - i - sfrom.Length);
				}
			}
			return s;
		}

		/// <summary>
		/// Same as ExtractBtw, except the search for sfrom begins at start, so repeated markers can
		/// be stepped through by passing an index past the previous match; a start beyond
		/// text.Length makes IndexOf throw.
		/// </summary>
		public static string ExtractStr(string text, string sfrom, string sto, int start = 0)
		{
			string s = "";
			var i = text.IndexOf(sfrom, start);
			if (i != -1)
			{
				var j = text.IndexOf(sto, i + sfrom.Length);
				if (j != -1)
				{
					s = text.Substring(i + sfrom.Length, j - i - sfrom.Length);
				}
			}
			return s;
		}

		/// <summary>
		/// The extension keeps its dot and original case and is cut at the first ';', '&amp;' or
		/// '?', so an extension read as ".mp3;x=1" becomes ".mp3". Any exception, including the one
		/// a null link causes at IndexOfAny, yields "".
		/// </summary>
		public static string GetFileExt(string link)
		{
			try
			{
				string ext = System.IO.Path.GetExtension(link);
				var s = ext;
				var i = ext.IndexOfAny(new char[] { ';', '&', '?' });
				if (i != -1)
				{
					s = ext.Substring(0, i);
				}
				return s;
			}
			catch { return ""; }
		}

		/// <summary>
		/// Drops parameters after ';' and looks up the bare type: "text/html; charset=utf-8"
		/// becomes "text/html" and gives ".html". The match is exact and case-sensitive, and an
		/// unknown type gives null, because TryGetValue sets e to null on a miss; an empty type
		/// gives "". A null ct throws at IndexOf, which sits outside the try.
		/// </summary>
		public static string GetExtByContentType(string ct)
		{
			string e = "";
			var i = ct.IndexOf(";");
			if (i != -1)
			{
				ct = ct.Substring(0, i);
			}
			if (!string.IsNullOrEmpty(ct))
			{
				try
				{
					mimeTypes.TryGetValue(ct, out e);
				}
				catch{}
			}
			return e;
		}

		/// <summary>
		/// GetUniqueFileName uses this to rebuild numbered sibling names in the same directory.
		/// </summary>
		public static string GetFileDirectory(string file)
		{
			return Path.GetDirectoryName(file);
		}

		/// <summary>
		/// Replaces everything from the last dot with ext, or appends ext when there is no
		/// extension; ext must carry its own dot. Example: "clip.flv" with ".mp4" gives "clip.mp4",
		/// and "clip" gives "clip.mp4".
		/// </summary>
		public static string SetFileExt(string filename, string ext)
		{
			string s = string.Empty;
			if (Path.HasExtension(filename))
			{
				// Path.HasExtension has already confirmed a dot in the last segment, so
				// LastIndexOf cannot return -1 here.
				var i = filename.LastIndexOf(".");
				s = filename.Substring(0, i) + ext;
			}
			else
			{
				s = filename + ext;
			}
			return s;
		}

		/// <summary>
		/// Resolves link u2 against the page address u1, returning u2 unchanged when it is
		/// absolute; u1 must be an absolute URI, since new Uri(u1) throws otherwise.
		/// </summary>
		public static string GetFullLink(string u1, string u2)
		{
			string s = "";
			// "://" counts only before any '/', '?' or '#', so "/go?u=http://x" is still relative.
			if (!u2.Contains("://") || u2.IndexOf("://") > u2.IndexOfAny(new char[] { '/', '?', '#' }))
			{
				var u1s = GetShortUrl(u1);
				var uri = new Uri(u1);
				var mu = uri.Scheme + "://" + uri.Authority;
				if (u2.StartsWith("//"))
				{
					s = uri.Scheme + ":" + u2;
				}
				else if (u2.IndexOf("/") != 0)
				{
					s = u1s + "/" + u2;
				}
				else
				{
					s = mu + u2;
				}
			}
			else
			{
				s = u2;
			}
			return s;
		}

		public static string GetFullPath(string link)
		{
			string s = link;
			var i = link.LastIndexOf("?");
			if (i != -1)
			{
				s = link.Substring(0, i);
			}
			return s;
		}

		public static string GetShortUrl(string link){
			string s = link;
			var i = link.LastIndexOf("/");
			if( i > link.IndexOf("://") + 2 )
			{
				s = link.Substring(0, i);
			}
			return s;
		}

		public static string GetFileNameFromLink(string link)
		{
			string s = "";
			try
			{
				// Unescaping runs before the split, so an encoded %2F or %3F inside the name acts
				// as a separator or a query start.
				var nameEsc = System.Uri.UnescapeDataString(link);
				var i = nameEsc.LastIndexOfAny(new char[] { '/', '\\' });
				if (i != -1 && i != nameEsc.Length)
				{
					s = nameEsc.Substring(i + 1, nameEsc.Length - i - 1);
				}
				i = s.IndexOfAny(new char[] { '&', '?' });
				if (i != -1)
				{
					s = s.Substring(0, i);
				}
				if( s.Contains(":"))
				{
					s = "";
				}
			}
			catch { }
			return s;
		}

		/// <summary>
		/// -1 marks an unknown size and prints ". . ."; other negatives fall into the byte branch.
		/// Example: 500 gives "500 b", 2048 gives "2 KB", and 1500000 / 1048576 ≈ 1.43 gives "1.43
		/// MB".
		/// </summary>
		public static string BytesToString(long size)
		{
			if (size == -1)
			{
				return ". . .";
			}
			if (size < KB)
			{
				return String.Format(BFormatPattern, size);
			}
			if (size >= KB && size < MB)
			{
				return String.Format(KBFormatPattern, size / (float)KB);
			}
			if (size >= MB && size < GB)
			{
				return String.Format(MBFormatPattern, size / (float)MB);
			}
			// Everything from 1 GB up stays in gigabytes, as there is no larger unit, so 5 TB
			// prints as "5120 GB".
			return String.Format(GBFormatPattern, size / (float)GB);
		}

		/// <summary>
		/// Names here and in the other storage helpers are paths inside the application's isolated
		/// store, not device file-system paths.
		/// </summary>
		public static bool FileExists(string fileName)
		{
			bool result = false;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				result = ff.FileExists(fileName);
			}
			return result;
		}

		public static bool DirectoryExists(string dirName)
		{
			bool b = false;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				b = ff.DirectoryExists(dirName);
			}
			return b;
		}

		/// <summary>
		/// Reports success by checking for the directory after creating it; errors from
		/// CreateDirectory propagate, unlike Helper.CreateDirectory, which catches them.
		/// </summary>
		public static bool MakeDir(string dirName)
		{
			bool b = false;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				ff.CreateDirectory(dirName);
				b = ff.DirectoryExists(dirName);
			}
			return b;
		}

		/// <summary>
		/// Keeps fname's base name, drops its extension and appends ext, which needs its own dot.
		/// If that path is taken, _(1), _(2) and so on are tried: when "song.mp3" already exists in
		/// "dl", the result is "song_(1).mp3" inside "dl".
		/// </summary>
		public static string GetUniqueFileName(string dir, string fname, string ext)
		{
			string name = Path.GetFileNameWithoutExtension(fname);
			string uniname = BuildPath(dir, name + ext);
			var i = 0;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				if (ff.FileExists(uniname))
				{
					// The counter is raised before each retry, so numbering starts at 1 and climbs
					// until a free name turns up; the name is only checked, nothing reserves it.
					do
					{
						i++;
						uniname = BuildPath(dir, name + string.Format("_({0})", i) + ext);
					}
					while (ff.FileExists(uniname));
				}
			}
			return uniname;
		}

		/// <summary>
		/// Same numbering, but directory and extension come from filename itself, and a free
		/// filename comes back unchanged; GetFileExt cuts that extension at ';', '&amp;' or '?'.
		/// </summary>
		public static string GetUniqueFileName(string filename)
		{
			var newname = filename;
			var i = 0;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				if (ff.FileExists(filename))
				{
					string ext = GetFileExt(filename);
					string dir = GetFileDirectory(filename);

					var name = Path.GetFileNameWithoutExtension(filename);
					do
					{
						i++;
						newname = BuildPath(dir, name + string.Format("_({0})", i) + ext);
					}
					while (ff.FileExists(newname));
				}
			}
			return newname;
		}

		/// <summary>
		/// Creates the directory only when it is missing. A failure is not thrown: it is shown in a
		/// message box and, when the app's sendreport flag is set, passed to App.Report along with
		/// the directory name.
		/// </summary>
		public static void CreateDirectory(string dirName)
		{
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				try
				{
					if (!ff.DirectoryExists(dirName))
					{
						ff.CreateDirectory(dirName);
					}
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message);
					if ((Application.Current as App).sendreport)
					{
						(Application.Current as App).Report("Helper.CreateDirectory", e.Message, dirName);
					}
				}
			}
		}

		/// <summary>
		/// Bytes available to the application's isolated store, read from a store opened just for
		/// this call.
		/// </summary>
		public static long GetAvailableFreeSpace()
		{
			long fs = 0;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				fs = ff.AvailableFreeSpace;
			}
			return fs;
		}

		/// <summary>
		/// Path.Combine drops dir when file is rooted, so BuildPath("dl", "\x.mp3") gives "\x.mp3".
		/// </summary>
		public static string BuildPath(string dir, string file)
		{
			string s =  Path.Combine(dir, file);
			return s;
		}

		/// <summary>
		/// The caller's thread blocks on the wait handle until the download event fires; a failed
		/// download gives "".
		/// </summary>
		public static string GetSyncString(string url)
		{
			if (string.IsNullOrEmpty(url)) return "";
			string s = "";
			// A fresh WebClient and event per call, so concurrent calls share no handlers or
			// results.
			var wc = new System.Net.WebClient();
			// Starts unsignaled; the handler sets it only after writing s, so s holds the
			// downloaded text by the time WaitOne returns.
			AutoResetEvent mre = new AutoResetEvent(false);
			wc.DownloadStringCompleted += (sender, e) =>
			{
				if (e.Error == null) s = e.Result;
				mre.Set();
			};
			// Started from a pool thread, so the completion is not posted to a caller's blocked UI thread.
			ThreadPool.QueueUserWorkItem(o => wc.DownloadStringAsync((Uri)o), new Uri(url));
			// WaitOne has no timeout, so the call lasts as long as the request takes to complete
			// or fail.
			mre.WaitOne();
			return s;
		}

		/// <summary>
		/// Handles "&amp;amp;" and decimal references such as "&amp;#65;"; named forms like
		/// "&amp;lt;" and hex forms like "&amp;#x41;" stay as they are, because hex digits fail
		/// int.TryParse.
		/// </summary>
		public static string DecodeChars(string src)
		{
			// "&amp;" is decoded first, so "&amp;#65;" also turns into "A".
			string s = src.Replace("&amp;", "&");
			int n, i, j;
			string s1, s2;

			i = s.IndexOf("&#");
			while( i != -1 )
			{
				j = s.IndexOf(";", i + 2);
				if( j != -1 )
				{
					s1 = s.Substring(i + 2, j - i - 2);
					// Replace swaps every identical reference at once. Example: "a&#65;b" has i =
					// 1 and j = 5, and "&#65;" has length 5, so j becomes 1, the index where "A"
					// now sits, and the next search starts there.
					if( int.TryParse(s1, out n))
					{
						s2 = "";
						s2 += (char)n;
						s1 = "&#" + s1 + ";";
						var l = s1.Length;
						s = s.Replace(s1, s2);
						j -= l - 1;
					}
					
				}
				// When a reference is not numeric, j stays on its ';' and the search resumes from
				// there; with no ';' after "&#", j is -1 and the loop ends, leaving any later
				// references undecoded.
				if (j > -1 && j < s.Length)
				{
					i = s.IndexOf("&#", j);
				}
				else
				{
					i = -1;
				}
			}
			return s;
		}

		/// <summary>
		/// Copies the string's UTF-16 code units as raw memory, two bytes per char, in the
		/// machine's own char byte order.
		/// </summary>
		public static byte[] StringToBytesArray(string str)
		{
			byte[] bytes = new byte[str.Length * 2];
			Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);

			return bytes;
		}

		/// <summary>
		/// Builds the same two-bytes-per-char layout explicitly with the low byte first, so the
		/// output is UTF-16 little-endian on any machine: 'A' (0x41) gives 0x41, 0x00.
		/// </summary>
		public static byte[] StringToBytes(string str)
        {
            byte[] bytes = new byte[str.Length * 2];
            for (int i = 0; i < str.Length; i++)
            {
                char lowByte = (char)(str[i] & 0xff);
                char highByte = (char)((str[i] & 0xff00) >> 8);
                bytes[i * 2] = (byte)lowByte;
                bytes[i * 2 + 1] = (byte)highByte;
            }

            return bytes;
        }

		/// <summary>
		/// Saves the stored file to the device media library under its file name and returns true
		/// once SavePicture completes; a missing file or a failed save surfaces as an exception,
		/// not as false.
		/// </summary>
		public static bool ImageToMediaLibrary(string filename)
		{
			bool b = false;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				using (var stream = ff.OpenFile(filename, FileMode.Open, FileAccess.Read))
				{
					var md = new Microsoft.Xna.Framework.Media.MediaLibrary();
					md.SavePicture(Path.GetFileName(filename), stream);
					b = true;
					stream.Close();
				}
			}
			return b;
		}

		/// <summary>
		/// Like ExtractBtw, but a missing end marker returns everything after start: "a=1&amp;b=2"
		/// with "b=" and "&amp;" gives "2". A missing start gives "".
		/// </summary>
		public static string TryGetSubstr(string src, string start, string end)
		{
			string s = string.Empty;
			var i = src.IndexOf(start);
			if (i != -1)
			{
				var j = src.IndexOf(end, i+start.Length);
				if (j == -1)
				{
					s = src.Substring(i + start.Length);
				}
				else
				{
					s = src.Substring(i + start.Length, j - i - start.Length);
				}
			}
			return s;
		}

		/// <summary>
		/// Whole seconds since the Unix epoch in UTC, as a decimal string; Convert.ToInt64 rounds
		/// the fractional seconds to the nearest whole number instead of truncating.
		/// </summary>
		public static string TimeStamp()
		{
			return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
		}

	}
}
