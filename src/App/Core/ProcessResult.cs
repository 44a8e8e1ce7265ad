namespace App.Core;

/// <summary>
/// Result of running the helper tool
/// </summary>
public sealed class ProcessResult
{
    public Level Status;

    /// <summary>
    /// Stays 0 when the tool never ran; check Status before ExitCode.
    /// </summary>
    public int ExitCode;

    public string Output = AppResources.Strings.l();

    public string Error = AppResources.Strings.l();
}
