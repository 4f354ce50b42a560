/*
 * A node in the target tree: a URL, the fields for it and child targets, whose URLs
 * GetTargetHierarchy reads relative to this one.
 */
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public class TargetDefinition : IFieldsDefiner, ITargetsDefiner
    {
        public string Url { get; set; }

        public MetadataFieldDefinition[] Fields { get; set; } = [];
        public List<TargetDefinition> Targets { get; set; } = [];

        public TargetDefinition() { }

        public TargetDefinition(string url)
        {
            Url = url;
        }

        public override string ToString()
        {
            return Url;
        }
    }
}
