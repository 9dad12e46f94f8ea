using System;

namespace LANDAVEL
{
    /// <summary>
    /// TaskItem
    /// </summary>
    public class TaskItem
    {
        /// <summary>
        /// Remote URL
        /// </summary>
        public string Remote { get; set; }

        /// <summary>
        /// Local URL
        /// </summary>
        public string Local { get; set; }

        /// <summary>
        /// Total size
        /// </summary>
        public long TotalSize { get; set; }

        /// <summary>
        /// Downloaded size
        /// </summary>
        public long LoadedSize { get; set; }

        /// <summary>
        /// Start date
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Default constructor needed for XML serialization
        /// </summary>
        public TaskItem()
        {
        }

        /// <summary>
        /// Argument order is remote, local, total size, loaded size, start date.
        /// </summary>
        public TaskItem(string r, string l, long tz, long lz, DateTime date)
        {
            Remote = r;
            Local = l;
            TotalSize = tz;
            LoadedSize = lz;
            StartDate = date;
        }
    }
}
