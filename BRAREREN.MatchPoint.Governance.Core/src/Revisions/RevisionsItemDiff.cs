/*
 * Change set for one side of a revision sync that holds only the fields assigned to it. Every
 * setter writes into Values under the property name, and ChangedPropNames returns those keys, so a
 * field set to null still counts as changed; ApplyItemValues switches on these same names. A
 * getter returns null, or false for IsPublished, when its field was never set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public class RevisionsItemDiff : IRevisionsItem
    {
        public string[] ChangedPropNames
        {
            get { return Values.Keys.ToArray(); }
        }

        public DateTime? LastRevisionDate
        {
            get
            {
                if (Values.TryGetValue("LastRevisionDate", out var o) 
                    && o != null)
                {
                    return Convert.ToDateTime(o);
                }

                return null;
            }
            set => Values["LastRevisionDate"] = value;
        }

        public DateTime? NextRevisionDate
        {
            get
            {
                if (Values.TryGetValue("NextRevisionDate", out var o) 
                    && o != null)
                {
                    return Convert.ToDateTime(o);
                }

                return null;
            }
            set => Values["NextRevisionDate"] = value;
        }

        public int? RevisionInterval
        {
            get
            {
                if (Values.TryGetValue("RevisionInterval", out var o)
                    && o != null)
                {
                    return Convert.ToInt32(o);
                }

                return null;
            }
            set => Values["RevisionInterval"] = value;
        }

        public bool IsPublished
        {
            get
            {
                return Values.TryGetValue("IsPublished", out var o)
                        && Convert.ToBoolean(o);
            }
            set => Values["IsPublished"] = value;
        }

        /// <summary>
        /// This property is not backed by Values, so it never appears in ChangedPropNames.
        /// </summary>
        public bool IsAlreadyPublished { get; set; }

        public Dictionary<string, object> Values = new Dictionary<string, object>();
    }
}
