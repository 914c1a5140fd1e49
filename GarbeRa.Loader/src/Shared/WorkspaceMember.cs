namespace GarbeRa.Models
{
    /// <summary>One member of a workspace, as listed by GET /v1/workspaces/{id}/members.</summary>
    public class WorkspaceMember
    {
        public string Uid { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
    }
}
