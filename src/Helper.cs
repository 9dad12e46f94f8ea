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
		/// <summary>
		/// Template values; Dropbox calls cannot authenticate until a real app key and secret
		/// replace them.
		/// </summary>
		public const string DropBoxApiKey = "YOUR_DROPBOX_APP_KEY";
		public const string DropBoxApiSecret = "YOUR_DROPBOX_APP_SECRET";
		public const string DropBoxSaveDir = "/GetThemAll";
		public const string SkyDriveSaveDir = "GetThemAll";
		public const string EnterIP = "Enter ip address here";
		public const string EnterPass = "Enter passcode here";

		private const long KB = 1024;
		/// <summary>
		/// Sizes are binary multiples, so BytesToString treats 1 KB as 1024 bytes.
		/// </summary>
		private const long MB = 1048576;//1024 * 1024;
		private const long GB = 1073741824;//1024 * 1024 * 1024;
		private const string BFormatPattern = "{0} b";
		private const string KBFormatPattern = "{0:0} KB";
		private const string MBFormatPattern = "{0:0.##} MB";
		private const string GBFormatPattern = "{0:0.##} GB";

		/// <summary>
		/// Extension lists are searched with string.Contains, so a partial extension such as ".mp"
		/// also matches because it occurs inside ".mp3".
		/// </summary>
		private const string AudioFiles = ".aif,.iff,.m3u,.m4a,.mid,.mp3,.mpa,.ra,.wav,.wma";
		private const string VideoFiles = ".flv,.m4v,.mms,.mov,.mp4,.mpeg,.swf,.mpg,.wmv,.rm,.3g2,.3gp,.asf,.avi,.vob";
		private const string ImageFiles = ".bmp,.jpg,.jpeg,.png";
		private const string DocsFiles = ".doc,.docx,.log,.msg,.odt,.pages,.rtf,.tex,.txt,.pdf,.text";
		private const string ArchFiles = ".7z,.zip,.gzip,.gz,.rar,.deb,.pkg,.rpm,.sit,.sitx,.tar.gz,.zipx";
		private const string ExeFiles = ".app,.bat,.cgi,.com,.exe,.gadget,.jar,.vb,.wsf";
		private const string HtmlFiles = ".htm,.html,.php";

		/// <summary>
		/// Maps a lower-case dotted extension to a content type. Lookups are case-sensitive, so
		/// callers must lower-case the key first.
		/// </summary>
		public static Dictionary<string, string> MimeTypeDictionary;

		/// <summary>
		/// The static constructor fills both tables before any member of Helper is first used.
		/// </summary>
		static Helper()
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			dictionary.Add(".ai", "application/postscript");
			dictionary.Add(".aif", "audio/x-aiff");
			dictionary.Add(".aifc", "audio/x-aiff");
			dictionary.Add(".aiff", "audio/x-aiff");
			dictionary.Add(".asc", "text/plain");
			dictionary.Add(".atom", "application/atom+xml");
			dictionary.Add(".au", "audio/basic");
			dictionary.Add(".avi", "video/x-msvideo");
			dictionary.Add(".bcpio", "application/x-bcpio");
			dictionary.Add(".bin", "application/octet-stream");
			dictionary.Add(".bmp", "image/bmp");
			dictionary.Add(".cdf", "application/x-netcdf");
			dictionary.Add(".cgm", "image/cgm");
			dictionary.Add(".class", "application/octet-stream");
			dictionary.Add(".cpio", "application/x-cpio");
			dictionary.Add(".cpt", "application/mac-compactpro");
			dictionary.Add(".csh", "application/x-csh");
			dictionary.Add(".css", "text/css");
			dictionary.Add(".dcr", "application/x-director");
			dictionary.Add(".dif", "video/x-dv");
			dictionary.Add(".dir", "application/x-director");
			dictionary.Add(".djv", "image/vnd.djvu");
			dictionary.Add(".djvu", "image/vnd.djvu");
			dictionary.Add(".dll", "application/octet-stream");
			dictionary.Add(".dmg", "application/octet-stream");
			dictionary.Add(".dms", "application/octet-stream");
			dictionary.Add(".doc", "application/msword");
			dictionary.Add(".dtd", "application/xml-dtd");
			dictionary.Add(".dv", "video/x-dv");
			dictionary.Add(".dvi", "application/x-dvi");
			dictionary.Add(".dxr", "application/x-director");
			dictionary.Add(".eps", "application/postscript");
			dictionary.Add(".etx", "text/x-setext");
			dictionary.Add(".exe", "application/octet-stream");
			dictionary.Add(".ez", "application/andrew-inset");
			dictionary.Add(".gif", "image/gif");
			dictionary.Add(".gram", "application/srgs");
			dictionary.Add(".grxml", "application/srgs+xml");
			dictionary.Add(".gtar", "application/x-gtar");
			dictionary.Add(".hdf", "application/x-hdf");
			dictionary.Add(".hqx", "application/mac-binhex40");
			dictionary.Add(".htm", "text/html");
			dictionary.Add(".html", "text/html");
			dictionary.Add(".ice", "x-conference/x-cooltalk");
			dictionary.Add(".ico", "image/x-icon");
			dictionary.Add(".ics", "text/calendar");
			dictionary.Add(".ief", "image/ief");
			dictionary.Add(".ifb", "text/calendar");
			dictionary.Add(".iges", "model/iges");
			dictionary.Add(".igs", "model/iges");
			dictionary.Add(".jnlp", "application/x-java-jnlp-file");
			dictionary.Add(".jp2", "image/jp2");
			dictionary.Add(".jpe", "image/jpeg");
			dictionary.Add(".jpeg", "image/jpeg");
			dictionary.Add(".jpg", "image/jpeg");
			dictionary.Add(".js", "application/x-javascript");
			dictionary.Add(".kar", "audio/midi");
			dictionary.Add(".latex", "application/x-latex");
			dictionary.Add(".lha", "application/octet-stream");
			dictionary.Add(".lzh", "application/octet-stream");
			dictionary.Add(".m3u", "audio/x-mpegurl");
			dictionary.Add(".m4a", "audio/mp4a-latm");
			dictionary.Add(".m4b", "audio/mp4a-latm");
			dictionary.Add(".m4p", "audio/mp4a-latm");
			dictionary.Add(".m4u", "video/vnd.mpegurl");
			dictionary.Add(".m4v", "video/x-m4v");
			dictionary.Add(".mac", "image/x-macpaint");
			dictionary.Add(".man", "application/x-troff-man");
			dictionary.Add(".mathml", "application/mathml+xml");
			dictionary.Add(".me", "application/x-troff-me");
			dictionary.Add(".mesh", "model/mesh");
			dictionary.Add(".mid", "audio/midi");
			dictionary.Add(".midi", "audio/midi");
			dictionary.Add(".mif", "application/vnd.mif");
			dictionary.Add(".mov", "video/quicktime");
			dictionary.Add(".movie", "video/x-sgi-movie");
			dictionary.Add(".mp2", "audio/mpeg");
			dictionary.Add(".mp3", "audio/mpeg");
			dictionary.Add(".mp4", "video/mp4");
			dictionary.Add(".mpe", "video/mpeg");
			dictionary.Add(".mpeg", "video/mpeg");
			dictionary.Add(".mpg", "video/mpeg");
			dictionary.Add(".mpga", "audio/mpeg");
			dictionary.Add(".ms", "application/x-troff-ms");
			dictionary.Add(".msh", "model/mesh");
			dictionary.Add(".mxu", "video/vnd.mpegurl");
			dictionary.Add(".nc", "application/x-netcdf");
			dictionary.Add(".oda", "application/oda");
			dictionary.Add(".ogg", "application/ogg");
			dictionary.Add(".pbm", "image/x-portable-bitmap");
			dictionary.Add(".pct", "image/pict");
			dictionary.Add(".pdb", "chemical/x-pdb");
			dictionary.Add(".pdf", "application/pdf");
			dictionary.Add(".pgm", "image/x-portable-graymap");
			dictionary.Add(".pgn", "application/x-chess-pgn");
			dictionary.Add(".pic", "image/pict");
			dictionary.Add(".pict", "image/pict");
			dictionary.Add(".png", "image/png");
			dictionary.Add(".pnm", "image/x-portable-anymap");
			dictionary.Add(".pnt", "image/x-macpaint");
			dictionary.Add(".pntg", "image/x-macpaint");
			dictionary.Add(".ppm", "image/x-portable-pixmap");
			dictionary.Add(".ppt", "application/vnd.ms-powerpoint");
			dictionary.Add(".ps", "application/postscript");
			dictionary.Add(".qt", "video/quicktime");
			dictionary.Add(".qti", "image/x-quicktime");
			dictionary.Add(".qtif", "image/x-quicktime");
			dictionary.Add(".ra", "audio/x-pn-realaudio");
			dictionary.Add(".ram", "audio/x-pn-realaudio");
			dictionary.Add(".ras", "image/x-cmu-raster");
			dictionary.Add(".rdf", "application/rdf+xml");
			dictionary.Add(".rgb", "image/x-rgb");
			dictionary.Add(".rm", "application/vnd.rn-realmedia");
			dictionary.Add(".roff", "application/x-troff");
			dictionary.Add(".rtf", "text/rtf");
			dictionary.Add(".rtx", "text/richtext");
			dictionary.Add(".sgm", "text/sgml");
			dictionary.Add(".sgml", "text/sgml");
			dictionary.Add(".sh", "application/x-sh");
			dictionary.Add(".shar", "application/x-shar");
			dictionary.Add(".silo", "model/mesh");
			dictionary.Add(".sit", "application/x-stuffit");
			dictionary.Add(".skd", "application/x-koan");
			dictionary.Add(".skm", "application/x-koan");
			dictionary.Add(".skp", "application/x-koan");
			dictionary.Add(".skt", "application/x-koan");
			dictionary.Add(".smi", "application/smil");
			dictionary.Add(".smil", "application/smil");
			dictionary.Add(".snd", "audio/basic");
			dictionary.Add(".so", "application/octet-stream");
			dictionary.Add(".spl", "application/x-futuresplash");
			dictionary.Add(".src", "application/x-wais-source");
			dictionary.Add(".sv4cpio", "application/x-sv4cpio");
			dictionary.Add(".sv4crc", "application/x-sv4crc");
			dictionary.Add(".svg", "image/svg+xml");
			dictionary.Add(".swf", "application/x-shockwave-flash");
			dictionary.Add(".t", "application/x-troff");
			dictionary.Add(".tar", "application/x-tar");
			dictionary.Add(".tcl", "application/x-tcl");
			dictionary.Add(".tex", "application/x-tex");
			dictionary.Add(".texi", "application/x-texinfo");
			dictionary.Add(".texinfo", "application/x-texinfo");
			dictionary.Add(".tif", "image/tiff");
			dictionary.Add(".tiff", "image/tiff");
			dictionary.Add(".tr", "application/x-troff");
			dictionary.Add(".tsv", "text/tab-separated-values");
			dictionary.Add(".txt", "text/plain");
			dictionary.Add(".ustar", "application/x-ustar");
			dictionary.Add(".vcd", "application/x-cdlink");
			dictionary.Add(".vrml", "model/vrml");
			dictionary.Add(".vxml", "application/voicexml+xml");
			dictionary.Add(".wav", "audio/x-wav");
			dictionary.Add(".wbmp", "image/vnd.wap.wbmp");
			dictionary.Add(".wbmxl", "application/vnd.wap.wbxml");
			dictionary.Add(".wml", "text/vnd.wap.wml");
			dictionary.Add(".wmlc", "application/vnd.wap.wmlc");
			dictionary.Add(".wmls", "text/vnd.wap.wmlscript");
			dictionary.Add(".wmlsc", "application/vnd.wap.wmlscriptc");
			dictionary.Add(".wrl", "model/vrml");
			dictionary.Add(".xbm", "image/x-xbitmap");
			dictionary.Add(".xht", "application/xhtml+xml");
			dictionary.Add(".xhtml", "application/xhtml+xml");
			dictionary.Add(".xls", "application/vnd.ms-excel");
			dictionary.Add(".xml", "application/xml");
			dictionary.Add(".xpm", "image/x-xpixmap");
			dictionary.Add(".xsl", "application/xml");
			dictionary.Add(".xslt", "application/xslt+xml");
			dictionary.Add(".xul", "application/vnd.mozilla.xul+xml");
			dictionary.Add(".xwd", "image/x-xwindowdump");
			dictionary.Add(".xyz", "chemical/x-xyz");
			dictionary.Add(".zip", "application/zip");

			MimeTypeDictionary = dictionary;

			// Reverse table from content type to one chosen extension. Where several extensions
			// share a type, only the one listed here comes back, e.g. "image/jpeg" gives ".jpeg".
			Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
			dictionary2.Add("application/andrew-inset", ".ez");
			dictionary2.Add("application/atom+xml", ".atom");
			dictionary2.Add("application/mac-binhex40", ".hqx");
			dictionary2.Add("application/mac-compactpro", ".cpt");
			dictionary2.Add("application/mathml+xml", ".mathml");
			dictionary2.Add("application/msword", ".doc");
			dictionary2.Add("application/octet-stream", ".bin");
			dictionary2.Add("application/oda", ".oda");
			dictionary2.Add("application/ogg", ".ogg");
			dictionary2.Add("application/pdf", ".pdf");
			dictionary2.Add("application/postscript", ".ps");
			dictionary2.Add("application/rdf+xml", ".rdf");
			dictionary2.Add("application/rtf", ".rtf");
			dictionary2.Add("application/smil", ".smil");
			dictionary2.Add("application/srgs", ".gram");
			dictionary2.Add("application/srgs+xml", ".grxml");
			dictionary2.Add("application/vnd.mif", ".mif");
			dictionary2.Add("application/vnd.mozilla.xul+xml", ".xul");
			dictionary2.Add("application/vnd.ms-excel", ".xls");
			dictionary2.Add("application/vnd.ms-powerpoint", ".ppt");
			dictionary2.Add("application/vnd.rn-realmedia", ".rm");
			dictionary2.Add("application/vnd.wap.wbxml", ".wbmxl");
			dictionary2.Add("application/vnd.wap.wmlc", ".wmlc");
			dictionary2.Add("application/vnd.wap.wmlscriptc", ".wmlsc");
			dictionary2.Add("application/voicexml+xml", ".vxml");
			dictionary2.Add("application/x-bcpio", ".bcpio");
			dictionary2.Add("application/x-cdlink", ".vcd");
			dictionary2.Add("application/x-chess-pgn", ".pgn");
			dictionary2.Add("application/x-cpio", ".cpio");
			dictionary2.Add("application/x-csh", ".csh");
			dictionary2.Add("application/x-director", ".dxr");
			dictionary2.Add("application/x-dvi", ".dvi");
			dictionary2.Add("application/x-futuresplash", ".spl");
			dictionary2.Add("application/x-gtar", ".gtar");
			dictionary2.Add("application/x-hdf", ".hdf");
			dictionary2.Add("application/xhtml+xml", ".xhtml");
			dictionary2.Add("application/x-java-jnlp-file", ".jnlp");
			dictionary2.Add("application/x-javascript", ".js");
			dictionary2.Add("application/x-koan", ".skd");
			dictionary2.Add("application/x-latex", ".latex");
			dictionary2.Add("application/xml", ".xml");
			dictionary2.Add("application/xml-dtd", ".dtd");
			dictionary2.Add("application/x-netcdf", ".cdf");
			dictionary2.Add("application/x-sh", ".sh");
			dictionary2.Add("application/x-shar", ".shar");
			dictionary2.Add("application/x-shockwave-flash", ".swf");
			dictionary2.Add("application/xslt+xml", ".xslt");
			dictionary2.Add("application/x-stuffit", ".sit");
			dictionary2.Add("application/x-sv4cpio", ".sv4cpio");
			dictionary2.Add("application/x-sv4crc", ".sv4crc");
			dictionary2.Add("application/x-tar", ".tar");
			dictionary2.Add("application/x-tcl", ".tcl");
			dictionary2.Add("application/x-tex", ".tex");
			dictionary2.Add("application/x-texinfo", ".texinfo");
			dictionary2.Add("application/x-troff", ".roff");
			dictionary2.Add("application/x-troff-man", ".man");
			dictionary2.Add("application/x-troff-me", ".me");
			dictionary2.Add("application/x-troff-ms", ".ms");
			dictionary2.Add("application/x-ustar", ".ustar");
			dictionary2.Add("application/x-wais-source", ".src");
			dictionary2.Add("application/x-wav", ".wav");
			dictionary2.Add("application/zip", ".zip");
			dictionary2.Add("audio/basic", ".au");
			dictionary2.Add("audio/midi", ".midi");
			dictionary2.Add("audio/mp4a-latm", ".m4a");
			dictionary2.Add("audio/mpeg", ".mp3");
			dictionary2.Add("audio/x-aiff", ".aiff");
			dictionary2.Add("audio/x-mpegurl", ".m3u");
			dictionary2.Add("audio/x-pn-realaudio", ".ra");
			dictionary2.Add("audio/x-wav", ".wav");
			dictionary2.Add("chemical/x-pdb", ".pdb");
			dictionary2.Add("chemical/x-xyz", ".xyz");
			dictionary2.Add("image/bmp", ".bmp");
			dictionary2.Add("image/cgm", ".cgm");
			dictionary2.Add("image/gif", ".gif");
			dictionary2.Add("image/ief", ".ief");
			dictionary2.Add("image/jp2", ".jp2");
			dictionary2.Add("image/jpeg", ".jpeg");
			dictionary2.Add("image/pict", ".pict");
			dictionary2.Add("image/png", ".png");
			dictionary2.Add("image/svg+xml", ".svg");
			dictionary2.Add("image/tiff", ".tiff");
			dictionary2.Add("image/vnd.djvu", ".djvu");
			dictionary2.Add("image/vnd.wap.wbmp", ".wbmp");
			dictionary2.Add("image/x-cmu-raster", ".ras");
			dictionary2.Add("image/x-icon", ".ico");
			dictionary2.Add("image/x-macpaint", ".pnt");
			dictionary2.Add("image/x-portable-anymap", ".pnm");
			dictionary2.Add("image/x-portable-bitmap", ".pbm");
			dictionary2.Add("image/x-portable-graymap", ".pgm");
			dictionary2.Add("image/x-portable-pixmap", ".ppm");
			dictionary2.Add("image/x-quicktime", ".qti");
			dictionary2.Add("image/x-rgb", ".rgb");
			dictionary2.Add("image/x-xbitmap", ".xbm");
			dictionary2.Add("image/x-xwindowdump", ".xwd");
			dictionary2.Add("model/iges", ".iges");
			dictionary2.Add("model/mesh", ".mesh");
			dictionary2.Add("model/vrml", ".vrml");
			dictionary2.Add("text/calendar", ".ics");
			dictionary2.Add("text/css", ".css");
			dictionary2.Add("text/html", ".html");
			dictionary2.Add("text/plain", ".txt");
			dictionary2.Add("text/richtext", ".rtf");
			dictionary2.Add("text/rtf", ".rtf");
			dictionary2.Add("text/sgml", ".sgml");
			dictionary2.Add("text/tab-separated-values", ".tsv");
			dictionary2.Add("text/vnd.wap.wml", ".wml");
			dictionary2.Add("text/vnd.wap.wmlscript", ".wmls");
			dictionary2.Add("text/x-setext", ".etx");
			dictionary2.Add("video/3gpp", ".3gp");
			dictionary2.Add("video/mp4", ".mp4");
			dictionary2.Add("video/mpeg", ".mpeg");
			dictionary2.Add("video/quicktime", ".mov");
			dictionary2.Add("video/vnd.mpegurl", ".m4u");
			dictionary2.Add("video/webm", ".webm");
			dictionary2.Add("video/x-dv", ".dv");
			dictionary2.Add("video/x-flv", ".flv");
			dictionary2.Add("video/x-m4v", ".m4v");
			dictionary2.Add("video/x-msvideo", ".avi");
			dictionary2.Add("video/x-sgi-movie", ".movie");
			dictionary2.Add("x-conference/x-cooltalk", ".ice");

			mimeTypes = dictionary2;
		}

		/// <summary>
		/// Keys are bare content types without parameters; GetExtByContentType strips anything
		/// after ';' before the lookup.
		/// </summary>
		public static Dictionary<string, string> mimeTypes;

		public static bool isAudio(string file)
		{
			// The extension is lower-cased because the lists hold lower-case entries only.
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && AudioFiles.Contains(ext);
		}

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

		public static bool isImage(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && ImageFiles.Contains(ext);
		}

		public static bool isMedia(string file)
		{
			var ext = GetFileExt(file).ToLower();
			return !string.IsNullOrEmpty(ext) && (AudioFiles.Contains(ext) || VideoFiles.Contains(ext) || ImageFiles.Contains(ext));
		}

		/// <summary>
		/// Files that count as downloadable are media, archives and documents. HTML and executables
		/// are left out.
		/// </summary>
		public static bool isDownloadable(string file)
		{
			return isMedia(file) || isArch(file) || isDoc(file);
		}

		/// <summary>
		/// Returns the text between the first sfrom and the next sto after it, or "" if either
		/// marker is missing. For example, ("a[b]c", "[", "]") gives "b".
		/// </summary>
		public static string ExtractBtw(string text, string sfrom, string sto)
		{
			string s = "";
			var i = text.IndexOf(sfrom);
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
		/// Same as ExtractBtw, but the search for sfrom begins at start.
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
		/// The result is cut at ';', '&amp;' or '?' so that query text after a dot does not become
		/// part of the extension. For example, "v.mp4?x=1" gives ".mp4". Any exception, such as one
		/// from a null link, gives "".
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
		/// For example, "text/html; charset=utf-8" gives ".html". An unknown type leaves e null,
		/// because TryGetValue writes default on a miss.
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

		public static string GetFileDirectory(string file)
		{
			return Path.GetDirectoryName(file);
		}

		/// <summary>
		/// ext must include its dot. Everything from the last '.' is replaced, so ("a.txt", ".jpg")
		/// gives "a.jpg"; a name with no extension just gets ext appended.
		/// </summary>
		public static string SetFileExt(string filename, string ext)
		{
			string s = string.Empty;
			if (Path.HasExtension(filename))
			{
				var i = filename.LastIndexOf(".");
				s = filename.Substring(0, i) + ext;
			}
			else
			{
				s = filename + ext;
			}
			return s;
		}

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

		/// <summary>
		/// Drops everything from the last '?', so "a/b.mp3?t=1" gives "a/b.mp3".
		/// </summary>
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
				// The link is unescaped first so that "%20" and similar codes become real
				// characters in the saved name.
				var nameEsc = System.Uri.UnescapeDataString(link);
				var i = nameEsc.LastIndexOfAny(new char[] { '/', '\\' });
				if (i != -1 && i != nameEsc.Length)
				{
					s = nameEsc.Substring(i + 1, nameEsc.Length - i - 1);
				}
				// Query text after the last path segment is cut off: "p/v.mp4?x=1" gives "v.mp4".
				i = s.IndexOfAny(new char[] { '&', '?' });
				if (i != -1)
				{
					s = s.Substring(0, i);
				}
				// A name still holding ':' is treated as unusable and returns "". Unescape errors
				// also return "".
				if( s.Contains(":"))
				{
					s = "";
				}
			}
			catch { }
			return s;
		}

		public static string BytesToString(long size)
		{
			// -1 stands for an unknown size and is shown as a placeholder.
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
				// A whole number of KB is shown, rounded: 1536 bytes gives "2 KB". Larger ranges
				// keep up to two decimals, so 1572864 bytes gives "1.5 MB".
				return String.Format(KBFormatPattern, size / (float)KB);
			}
			if (size >= MB && size < GB)
			{
				return String.Format(MBFormatPattern, size / (float)MB);
			}
			return String.Format(GBFormatPattern, size / (float)GB);
		}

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

		public static bool MakeDir(string dirName)
		{
			bool b = false;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				// The directory is created and then checked again, so the result reports whether
				// it now exists.
				ff.CreateDirectory(dirName);
				b = ff.DirectoryExists(dirName);
			}
			return b;
		}

		/// <summary>
		/// fname's own extension is replaced by ext. If "dir/a.jpg" is taken, the numbers count up:
		/// "a_(1).jpg", then "a_(2).jpg", and so on.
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
		/// Keeps the directory and extension of filename and numbers only the base name, in the
		/// same "_(n)" way as above.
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
					// Failures are shown to the user and reported only when App.sendreport is set;
					// they are not rethrown.
					MessageBox.Show(e.Message);
					if ((Application.Current as App).sendreport)
					{
						(Application.Current as App).Report("Helper.CreateDirectory", e.Message, dirName);
					}
				}
			}
		}

		public static long GetAvailableFreeSpace()
		{
			long fs = 0;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				fs = ff.AvailableFreeSpace;
			}
			return fs;
		}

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
			var wc = new System.Net.WebClient();
			AutoResetEvent mre = new AutoResetEvent(false);
			wc.DownloadStringCompleted += (sender, e) =>
			{
				if (e.Error == null) s = e.Result;
				mre.Set();
			};
			// Started from a pool thread, so the completion is not posted to a caller's blocked UI thread.
			ThreadPool.QueueUserWorkItem(o => wc.DownloadStringAsync((Uri)o), new Uri(url));
			mre.WaitOne();
			return s;
		}

		public static string DecodeChars(string src)
		{
			// "&amp;" is decoded first, so "&amp;#65;" also turns into "A".
			string s = src.Replace("&amp;", "&");
			int n, i, j;
			string s1, s2;

			i = s.IndexOf("&#");
			while( i != -1 )
			{
				// Only decimal forms "&#NN;" are decoded. Text between "&#" and ';' that does not
				// parse as an int is left as it is.
				j = s.IndexOf(";", i + 2);
				if( j != -1 )
				{
					s1 = s.Substring(i + 2, j - i - 2);
					if( int.TryParse(s1, out n))
					{
						s2 = "";
						s2 += (char)n;
						s1 = "&#" + s1 + ";";
						var l = s1.Length;
						// Replace changes every copy of the same entity at once. j is then moved
						// back by the length lost minus one, so the next search starts just after
						// the inserted character.
						s = s.Replace(s1, s2);
						j -= l - 1;
					}
					
				}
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

		public static byte[] StringToBytesArray(string str)
		{
			// Copies the raw UTF-16 code units, two bytes per char, in the platform's byte order.
			byte[] bytes = new byte[str.Length * 2];
			Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);

			return bytes;
		}

		public static byte[] StringToBytes(string str)
        {
            byte[] bytes = new byte[str.Length * 2];
            // Writes the low byte of each char first, then the high byte, which is little-endian
            // UTF-16 whatever the platform.
            for (int i = 0; i < str.Length; i++)
            {
                char lowByte = (char)(str[i] & 0xff);
                char highByte = (char)((str[i] & 0xff00) >> 8);
                bytes[i * 2] = (byte)lowByte;
                bytes[i * 2 + 1] = (byte)highByte;
            }

            return bytes;
        }

		public static bool ImageToMediaLibrary(string filename)
		{
			bool b = false;
			using (var ff = IsolatedStorageFile.GetUserStoreForApplication())
			{
				using (var stream = ff.OpenFile(filename, FileMode.Open, FileAccess.Read))
				{
					var md = new Microsoft.Xna.Framework.Media.MediaLibrary();
					// The picture is saved to the phone's media library under the file name alone.
					// The isolated-storage path is not used for the name.
					md.SavePicture(Path.GetFileName(filename), stream);
					b = true;
					stream.Close();
				}
			}
			return b;
		}

		/// <summary>
		/// Unlike ExtractBtw, a missing end marker returns everything after start instead of "".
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

		public static string TimeStamp()
		{
			// Gives whole seconds since 1970-01-01 UTC, as a decimal string.
			return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
		}

	}
}
