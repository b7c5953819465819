/*
 * Holds shared shell and profile settings data and raises Changed synchronously after every
 * update, including Clear, so subscribers can re-read the properties.
 */
using IxroTro.Models;

namespace IxroTro.Services;

public sealed class AppState
{
    public event Action? Changed;

    public ShellInfoModel Shell { get; private set; } = new();
    public ProfileSettingsModel? ProfileSettings { get; private set; }

    public void SetShell(ShellInfoModel shell)
    {
        Shell = shell;
        Changed?.Invoke();
    }

    public void SetProfileSettings(ProfileSettingsModel? profileSettings)
    {
        ProfileSettings = profileSettings;
        Changed?.Invoke();
    }

    public void Clear()
    {
        // Shell is reset to a fresh model rather than null, so readers of Shell never need a null
        // check.
        Shell = new ShellInfoModel();
        ProfileSettings = null;
        Changed?.Invoke();
    }
}
