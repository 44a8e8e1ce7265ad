using System;
namespace App.Core;

/// <summary>
/// An exception with an integer value, to represent errors reported by the daemon
/// </summary>
public class DaemonException : Exception
{
    private int error;

    /// <summary>
    /// Retrieve error
    /// </summary>
    /// <returns>Error</returns>
    public int GetErrorCode()
    {
        return error;
    }

    /// <summary>
    /// Initialize an error exception with a message and optional error code
    /// </summary>
    /// <param name="message">Message</param>
    /// <param name="error">Error</param>
    public DaemonException(string message, int error = 0) : base(message)
    {
        // Zero when the caller gives no code; Open passes the daemon's nonzero status here, and
        // GetErrorCode returns it.
        this.error = error;
    }
}
