/*
 * Holds one workspace's id, name, type, member count, current user's role and last sync time;
 * ToString shows Name, or WorkspaceId when Name is null.
 */
using System;

namespace GarbeRa.Models
{
    public class WorkspaceInfo
    {
        public string WorkspaceId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string CurrentUserRole { get; set; }
        public int MemberCount { get; set; }
        public DateTime LastSync { get; set; }

        public override string ToString() => Name ?? WorkspaceId;
    }
}
