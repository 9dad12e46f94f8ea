namespace LANDAVEL
{
    /// <summary>
    /// Browser tab item
    /// </summary>
    public class TabItem
    {
        /// <summary>
        /// Page URL
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// .Ctor
        /// </summary>
        /// <param name="l">Page URL</param>
        /// <param name="t">Title</param>
        public TabItem(string l, string t)
        {
            // l is the page URL and t is the title.
            Link = l;
            Title = t;
        }
    }
}
