/*
 * A string dictionary of provisioning settings. Its typed properties are views onto entries keyed
 * by each property's own name, so GroupId reads and writes the "GroupId" entry, and callers can
 * still add other keys directly.
 */
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Common.Provisioning
{
    public class ProvisioningParameters : Dictionary<string, string>
    {
        public string GroupId { get => GetValue(nameof(GroupId)); set => SetValue(nameof(GroupId), value); }
        public string GroupDisplayName { get => GetValue(nameof(GroupDisplayName)); set => SetValue(nameof(GroupDisplayName), value); }
        public string GroupDescription { get => GetValue(nameof(GroupDescription)); set => SetValue(nameof(GroupDescription), value); }
        public string GroupVisibility { get => GetValue(nameof(GroupVisibility)); set => SetValue(nameof(GroupVisibility), value); }
        public string WorkspaceOwner { get => GetValue(nameof(WorkspaceOwner)); set => SetValue(nameof(WorkspaceOwner), value); }
        public string WorkspaceUrl { get => GetValue(nameof(WorkspaceUrl)); set => SetValue(nameof(WorkspaceUrl), value); }
        public string SiteTemplate { get => GetValue(nameof(SiteTemplate)); set => SetValue(nameof(SiteTemplate), value); }
        public string Lcid { get => GetValue(nameof(Lcid)); set => SetValue(nameof(Lcid), value); }
        public string WorkspaceTypeKey { get => GetValue(nameof(WorkspaceTypeKey)); set => SetValue(nameof(WorkspaceTypeKey), value); }
        
        private string GetValue(string name)
        {
            // TryGetValue leaves the out value at its default for a missing key, so an unset
            // property reads as null instead of throwing.
            TryGetValue(name, out var result);
            return result;
        }

        private void SetValue(string name, string value)
        {
            // The indexer inserts or overwrites; assigning null stores a null value and keeps the
            // key present.
            this[name] = value;
        }
    }
}
