namespace LicensingCore.FirstRun;

/// <summary>
/// Guard for bootstrap <c>--force</c> (rotate local <c>auth_key</c> and wipe cache).
/// Products should only inject an implementation when policy allows: e.g. an admin password from
/// an earlier install (file or DPAPI) and a matching <c>--password</c> value.
/// </summary>
public interface IForceFirstRunAuthorizer
{
    /// <summary>False when no forced-session password is configured for this deployment.</summary>
    bool CanUseForceMode { get; }

    /// <exception cref="InvalidOperationException">If force mode is not permitted or <paramref name="password"/> does not match.</exception>
    void Authorize(string password);
}
