/*
 * Filters for GetLog; the tests show that a null property leaves that filter out.
 */
using System;

namespace Talmevik.DbLogger
{
    public class SearchLogCriteria
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string ObjectType { get; set; }
        public string ObjectKey { get; set; }
    }
}
