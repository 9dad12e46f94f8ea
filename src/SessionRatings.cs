/*
 * Keeps an in-memory record, per video ID, of like and dislike counts plus the user's own rating,
 * held in a list that is searched linearly. SetRating adds a new entry or overwrites an existing
 * one. GetItem copies the values back through ref parameters. Both translate the rating between
 * the UserRating enum and the integers 1, -1 and 0.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;

namespace LANDAVEL
{
    public class RatingItem
    {
        public string VideoID { get; set; }
        public int numLikes { get; set; }
        public int numDislikes { get; set; }
        public UserRating Rating { get; set; }
    }

    public class SessionRatings
    {
        private List<RatingItem> ratings = new List<RatingItem>();

        /// <summary>
        /// Returns the index of the first item whose VideoID equals id, or -1; the Count check only
        /// skips a loop that would not run on an empty list anyway.
        /// </summary>
        private int FindItem(string id)
        {
            int idx = -1;
            if (ratings.Count > 0)
            {
                for (int i=0; i<ratings.Count; i++)
                {
                    if (ratings[i].VideoID.Equals(id))
                    {
                        idx = i;
                        break;
                    }
                }
            }
            return idx;
        }

        /// <summary>
        /// Add or update video rating
        /// </summary>
        public void SetRating(string id, int l, int d, int r)
        {
            int idx = FindItem(id);
            if (idx != -1)
            {
                ratings[idx].numLikes = l;
                ratings[idx].numDislikes = d;
                // Any r other than 1 or -1, for example 5, is stored as unrated.
                if (r == 1)
                {
                    ratings[idx].Rating = UserRating.like;
                }
                else if (r == -1)
                {
                    ratings[idx].Rating = UserRating.dislike;
                }
                else
                {
                    ratings[idx].Rating = UserRating.unrated;
                }
            }
            else
            {
                // New entries use the same mapping: r = 1 gives like, -1 gives dislike, and
                // anything else stays unrated.
                UserRating userR = UserRating.unrated;
                if (r == 1)
                {
                    userR = UserRating.like;
                }
                else if (r == -1)
                {
                    userR = UserRating.dislike;
                }
                ratings.Add(new RatingItem { VideoID = id, numLikes = l, numDislikes = d, Rating = userR });
            }
        }

        /// <summary>
        /// Get rating of video. Returns false if not found.
        /// </summary>
        public bool GetItem(string id, ref int l, ref int d, ref int r)
        {
            int idx = FindItem(id);
            if (idx != -1)
            {
                l = ratings[idx].numLikes;
                d = ratings[idx].numDislikes;
                if (ratings[idx].Rating == UserRating.like)
                {
                    r = 1;
                }
                else if (ratings[idx].Rating == UserRating.dislike)
                {
                    r = -1;
                }
                else
                {
                    // Both unrated and any other enum value come back as 0.
                    r = 0;
                }
            }
            // When the id is not found, the ref arguments keep the caller's values, so they are
            // meaningful only when this returns true.
            return idx != -1;
        }
    }
}
