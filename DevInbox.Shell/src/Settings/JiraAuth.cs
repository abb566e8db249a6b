/*
 * Enumerates the authentication modes a Jira connection can be set to.
 */
namespace DevInbox.Shell.Settings;

public enum JiraAuth { Token, Basic, Anonymous, ApiToken }
