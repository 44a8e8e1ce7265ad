using System;
using System.Diagnostics;
using System.Threading;
using App.Views;

namespace App.Core;

/// <summary>
/// Starts the helper daemon when its socket can't be reached
/// </summary>
public static class ServerLauncher
{
    /// <summary>
    /// Environment variable that names the daemon program to start
    /// </summary>
    public const string ProgramVariable = "FSA_DAEMON";

    /// <summary>
    /// Start the daemon if its socket can't be reached, then wait for the socket
    /// </summary>
    /// <param name="seconds">Seconds to wait for the socket</param>
    /// <returns>True if the socket can be reached</returns>
    public static bool EnsureServerRunning(int seconds)
    {
        if (IsRunning())
        {
            return true;
        }

        string program = Environment.GetEnvironmentVariable(ProgramVariable);
        if (string.IsNullOrEmpty(program))
        {
            return false;
        }

        // The daemon gets the socket path the client will connect to
        var info = new ProcessStartInfo { FileName = program, UseShellExecute = false };
        info.ArgumentList.Add(new DaemonClient().GetSocketPath());

        try
        {
            using var process = Process.Start(info);

            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline && !process.HasExited)
            {
                if (IsRunning())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
        }
        catch (Exception exception)
        {
            CoreHelpers.Log(program + ": " + exception.Message);
            return false;
        }

        return IsRunning();
    }

    /// <summary>
    /// Whether the daemon is up
    /// </summary>
    /// <returns>Status</returns>
    public static string GetStatus()
    {
        return IsRunning() ? "running" : "not running";
    }

    private static bool IsRunning()
    {
        using var client = new DaemonClient();
        return client.Connect();
    }
}
