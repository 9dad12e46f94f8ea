/*
 * Data holders for YouTube results: a video entry, a comment on a video, and a stream address with
 * its type. They carry no behavior, only public auto-properties that are set and read from
 * outside.
 */
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using LANDAVEL.Controls;

namespace LANDAVEL
{
	/// <summary>
	/// Only Rating is numeric; durations, counts and dates are kept as strings, so any parsing or
	/// formatting falls to the code that reads them.
	/// </summary>
	public class YouTubeItem
	{
        public string Title { get; set; }
        public string LargeThumb { get; set; }
        public string NormalThumb { get; set; }
        public string VideoId { get; set; }
        public string Author { get; set; }
        public string AuthorUri { get; set; }
        public string Duration { get; set; }
        public string ViewCount { get; set; }
        public string PubDate { get; set; }
        public string Description { get; set; }
        public string AltUrl { get; set; }
        public double Rating { get; set; }
        public string numDislikes { get; set; }
        public string numLikes { get; set; }
    }

    public class YouTubeCommentItem
    {
        public string Author { get; set; }
        public string AuthorUri { get; set; }
        public string Comment { get; set; }
        public string PubDate { get; set; }
        public string ID { get; set; }
    }

    /// <summary>
    /// Pairs a stream address with its type string.
    /// </summary>
    public class YoutubeVideo
    {
        public string Url { get; set; }
        public string type { get; set; }
    }
}
