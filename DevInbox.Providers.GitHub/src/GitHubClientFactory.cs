namespace DevInbox.Providers.GitHub;

/// <summary>Creates a <see cref="GitHubClient"/> per connection over the named HttpClient "DevInbox.GitHub".</summary>
public sealed class GitHubClientFactory(IHttpClientFactory httpClientFactory) : IGitHubClientFactory
{
    public IGitHubClient Create(GitHubOptions options, Func<string?> token)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(token);
        return new GitHubClient(httpClientFactory, options, token);
    }
}
