/*
 * Issues per-tenant sequential numbers, formatted with a numeric pattern, from one Counter row per
 * key. It relies on optimistic concurrency: a save that conflicts reloads the row and retries, and
 * it gives up after five retries.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.Linq;
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Workspaces.Core.Counters
{
    public static class CounterUtil
    {
        /// <summary>
        ///     Retrieves the next value for the given counter.
        /// </summary>
        /// <param name="beforeSaveAction">
        ///     Provide an action that will be executed directly before saving. Might be useful to apply
        ///     other modifications.
        /// </param>
        public static string Next(TenantScopedWorkspacesDb db, string key, string pattern, Action beforeSaveAction = null)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Argument 'key' is null or empty.");
            // Rejects a pattern that formats 666 as the pattern itself, which means it has no
            // digit placeholder. For example, "ABC" gives "ABC" and is rejected, while "0000"
            // gives "0666" and is accepted.
            if (666.ToString(pattern) == pattern) throw new ArgumentException("'" + pattern + "' is an invalid pattern.");

            return EnsureNextNumber(db, key, 0, beforeSaveAction).ToString(pattern);
        }

        private static int EnsureNextNumber(TenantScopedWorkspacesDb db, string key, int retryCount, Action beforeSaveAction = null)
        {
            // A new counter has Id 0 and Value 0. Id 0 therefore marks a row that is not yet
            // stored, and the first number issued for a key is 1.
            var counter = db.Counters.Query.FirstOrDefault(c => c.Key == key) ??
                          new Counter {Key = key, TenantId = db.Tenant.Id};

            var context = db.GetDbContext();

            if (counter.Id == 0)
                context.Counters.Add(counter);

            var retVal = 0;
            try
            {
                // The post-increment value is only temporary; after a successful save retVal
                // becomes the incremented value.
                retVal = counter.Value++;
                if (beforeSaveAction != null) beforeSaveAction();
                context.SaveChanges();
                retVal = counter.Value;
            }
            catch (DbUpdateConcurrencyException ex)
            {
                if (retryCount == 5)
                    throw new Exception("Failed to generate next ID for key '" + key + "'", ex);

                // Reload refreshes the tracked counter with the stored value and row version, so
                // the retry increments from the current number. The retry is called without
                // beforeSaveAction, so that action runs only on the first attempt.
                context.Entry(counter).Reload();
                retVal = EnsureNextNumber(db, key, ++retryCount);
            }

            return retVal;
        }
    }
}
