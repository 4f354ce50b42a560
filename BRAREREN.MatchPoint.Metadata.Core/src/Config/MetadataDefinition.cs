/*
 * The root of a metadata configuration: a Key, display text, one source of fields and a tree of
 * targets. Root Fields are kept only for older JSON, which ToDefinition moves into Source.
 */
using System;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public class MetadataDefinition : ITargetsDefiner
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public SourceDefinition Source { get; set; }

        public List<TargetDefinition> Targets { get; set; } = [];
        [Obsolete("Please use Source.Fields instead.")]
        public MetadataFieldDefinition[] Fields { get; set; } = [];
    }
}
