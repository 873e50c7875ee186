/*
 * Process-wide counters for four services. Every instance writes into one static dictionary, so
 * separate MonitoringClass objects add to the same totals. Each method adds to a single named
 * counter: +1 per call or success, or the given ticks for response time.
 */
using System.Collections.Concurrent;

namespace VellevanX.Core
{
    /// <summary>Counts each service's calls, successes and total response time (in performance-counter ticks).</summary>
    public class MonitoringClass
    {
        /// <summary>
        /// Static and concurrent, so every instance and thread shares one set of totals for the
        /// life of the process.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, long> Counters = new ConcurrentDictionary<string, long>();

        private static void Add(string counter, long amount = 1)
        {
            // A missing key starts at amount and a present one grows by it; AddOrUpdate may run
            // the update delegate more than once under contention, but it stores the result of
            // only one, so sums stay exact. For example, response times of 120 and 80 ticks leave
            // 200; an average needs dividing by a matching count.
            Counters.AddOrUpdate(counter, amount, (k, v) => v + amount);
        }

        public void ProjectStorePricingCall() { Add("ProjectStorePricingCall"); }
        public void ProjectStorePricingSuccessCall() { Add("ProjectStorePricingSuccessCall"); }
        public void ProjectStorePricingResponseTime(long ticks) { Add("ProjectStorePricingResponseTime", ticks); }
        public void ProjectGetPersonalizedPagesCall() { Add("ProjectGetPersonalizedPagesCall"); }
        public void ProjectGetPersonalizedPagesSuccessCall() { Add("ProjectGetPersonalizedPagesSuccessCall"); }
        public void ProjectGetPersonalizedPagesResponseTime(long ticks) { Add("ProjectGetPersonalizedPagesResponseTime", ticks); }
        public void ProjectChangesCall() { Add("ProjectChangesCall"); }
        public void ProjectChangesSuccessCall() { Add("ProjectChangesSuccessCall"); }
        public void ProjectChangesResponseTime(long ticks) { Add("ProjectChangesResponseTime", ticks); }
        public void ProjectUpdateCall() { Add("ProjectUpdateCall"); }
        public void ProjectUpdateSuccessCall() { Add("ProjectUpdateSuccessCall"); }
        public void ProjectUpdateResponseTime(long ticks) { Add("ProjectUpdateResponseTime", ticks); }
    }
}
