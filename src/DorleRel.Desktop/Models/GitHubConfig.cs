/*
 * Repository sync settings read and written through the service's config endpoint, including the
 * personal token.
 */
namespace DorleRel.Desktop.Models;

public sealed class GitHubConfig
{
    public string RepositoryUrl { get; set; } = "";
    public string PersonalToken { get; set; } = "";
    public bool AutoSync { get; set; }
    public int SyncInterval { get; set; }
    public string LastSync { get; set; } = "";
}
