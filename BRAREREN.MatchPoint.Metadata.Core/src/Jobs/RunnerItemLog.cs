/*
 * Records the outcome of processing one holder as a tree that matches the holders visited by the
 * Runner. It is serialized to JSON with empty members left out, can be printed as an indented text
 * outline, and counts failed entries recursively. Create builds a normal entry and CreateError
 * builds one marked as failed with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public class RunnerItemLog
    {
        public string Type { get; set; }
        public string Url { get; set; }
        public long ElapsedMs { get; set; }
        /// <summary>
        /// DefaultValueHandling.Ignore leaves out null strings and a false DidFail when the log is
        /// serialized.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string EnsuredFields { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string UpdatedValues { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string[] Filters { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Message { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool DidFail { get; set; }

        public List<RunnerItemLog> Children { get; set; } = new List<RunnerItemLog>();

        /// <summary>
        /// Json.NET calls ShouldSerializeChildren by naming convention, so an empty Children list
        /// is left out of the JSON.
        /// </summary>
        public bool ShouldSerializeChildren()
        {
            return this.Children.Count > 0;
        }

        /// <summary>
        /// Prints two spaces of indentation per level, e.g. at level 2: "    /sites/a/lib (12ms)
        /// -&gt; ChildCount: 3". Url must be an absolute URI, or the Uri constructor throws.
        /// </summary>
        public void Print(Action<string> write, int indention = 0)
        {
            var notes = new List<string>();

            if (!string.IsNullOrEmpty(EnsuredFields))
            {
                notes.Add("EnsuredFields: " + EnsuredFields);
            }

            if (!string.IsNullOrEmpty(UpdatedValues))
            {
                notes.Add("UpdateValues: " + UpdatedValues);
            }

            if (Children.Count > 0)
            {
                notes.Add($"ChildCount: {Children.Count}");
            }
            
            var prefix = new string(' ', indention * 2);
            write(prefix + new Uri(Url).AbsolutePath + $" ({ElapsedMs}ms) -> " + string.Join(" | ", notes));
            foreach (var child in Children) { child.Print(write, indention + 1); }
        }

        /// <summary>
        /// Counts this entry as 1 if it failed, plus the failures of every descendant.
        /// </summary>
        public int GetFailedItemsCount() => (DidFail ? 1 : 0) + Children.Sum(child => child.GetFailedItemsCount());

        public static RunnerItemLog Create(IMetadataHolder target, string[] filters) => new RunnerItemLog()
        {
            Url = target.Url,
            Type = target.GetType().Name,
            Filters = filters == null || filters.Length == 0 ? null : filters,
        };

        public static RunnerItemLog CreateError(IMetadataHolder target, string[] filters, Exception ex)
        {
            var log = Create(target, filters);
            log.DidFail = true;
            log.Message = "Failed to process: " + ex.Message;
            return log;
        }
    }
}
