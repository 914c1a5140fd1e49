/*
 * Holds one workspace's id, name, type, the current user's role, member count and last sync time
 * as plain settable properties.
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

        /// <summary>
        /// Display text falls back to WorkspaceId only when Name is null; an empty Name is returned
        /// as is.
        /// </summary>
        public override string ToString() => Name ?? WorkspaceId;
    }
}
