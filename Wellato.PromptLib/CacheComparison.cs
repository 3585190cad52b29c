/*
 * Records one cache comparison for a profile: whether it passed, the cached and guest request
 * payloads, their times, and the dates involved.
 */
using System;

namespace Wellato.PromptLib
{
    public class CacheComparison
    {
        public int PK_CacheComparison { get; set; }

        public bool Passed { get; set; }

        public DateTime ComparisonDate { get; set; }
        public string ProfileId { get; set; }
        public string CacheData { get; set; }
        public string GuestRequestData { get; set; }
        public DateTime CacheDate { get; set; }
        public int CacheTime { get; set; }
        public int GuestRequestTime { get; set; }

    }

}
