namespace IxroTro.Models;

/// <summary>
/// The update states as the shell names them, with the numbers of UpdateStatusModel's constants.
/// </summary>
public static class UpdateState
{
    public const int Available = UpdateStatusModel.StateConfirmation;
    public const int Downloading = UpdateStatusModel.StateDownloading;
    public const int Pending = UpdateStatusModel.StateDownloaded;
    public const int Failed = UpdateStatusModel.StateDownloadError;
    public const int Error = UpdateStatusModel.StateError;
    public const int Installing = UpdateStatusModel.StateInstalling;
}
