/*
 * Runs a helper executable found beside the running program and turns its exit code and trimmed
 * output into a ProcessResult. QueryStatus and QueryVersion each pass a different operation
 * argument to CheckInternal. CheckInternal first checks IsSupported, then FindToolPath, then
 * starts the process with ToolArgument as the second argument. Every failure before or during the
 * run is reported as Level.Four with an error text rather than an exception, and each completed
 * run is logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace App.Core;

/// <summary>
/// Runs the bundled helper tool
/// </summary>
public static class ToolRunner
{
    /// <summary>
    /// Query the helper tool's status
    /// </summary>
    /// <returns>Result</returns>
    public static ProcessResult QueryStatus()
    {
        return CheckInternal(AppResources.Strings.Bo());
    }

    /// <summary>
    /// Query the helper tool's version
    /// </summary>
    /// <returns>Result</returns>
    public static ProcessResult QueryVersion()
    {
        return CheckInternal(AppResources.Strings.BP());
    }

    /// <summary>
    /// Whether the helper tool is supported on this platform
    /// </summary>
    public static bool IsSupported()
    {
        // Support rests solely on CoreHelpers.IsMacOS; elsewhere CheckInternal returns Level.Four
        // without starting anything.
        return CoreHelpers.IsMacOS;
    }

    /// <summary>
    /// Locate the helper tool next to the application
    /// </summary>
    /// <returns>Path, or null if not found</returns>
    public static string FindToolPath()
    {
        // The main module path is preferred; the entry assembly location is used only when that is
        // unavailable.
        var processPath = Process.GetCurrentProcess().MainModule?.FileName
                          ?? Assembly.GetEntryAssembly()?.Location;

        if (string.IsNullOrEmpty(processPath))
        {
            return null;
        }

        string directory = Path.GetDirectoryName(processPath);
        if (string.IsNullOrEmpty(directory))
        {
            return null;
        }

        string toolPath = Path.Combine(directory, ToolFileName);
        // A missing file yields null rather than a path, which CheckInternal reports as Level.Four
        // with the tool file name in the error.
        return File.Exists(toolPath) ? toolPath : null;
    }

    private static ProcessResult CheckInternal(string operation)
    {
        ProcessResult result = new ProcessResult();

        if (!IsSupported())
        {
            result.Status = Level.Four;
            result.Error = AppResources.Strings.BQ();
            return result;
        }

        string toolPath = FindToolPath();
        if (toolPath == null)
        {
            result.Status = Level.Four;
            result.Error = AppResources.Strings.Bq() + ToolFileName + AppResources.Strings.BR();
            return result;
        }

        var process = new ProcessStartInfo
        {
            FileName = toolPath
        };
        // ArgumentList passes each value as a separate argument, so no quoting or escaping is
        // needed.
        process.ArgumentList.Add(operation);
        process.ArgumentList.Add(ToolArgument);
        process.RedirectStandardOutput = true;
        process.RedirectStandardError = true;
        process.UseShellExecute = false;
        process.CreateNoWindow = true;

        try
        {
            using var p = Process.Start(process);

            if (p == null)
            {
                result.Status = Level.Four;
                result.Error = AppResources.Strings.Br() + toolPath;
                return result;
            }

            // Both texts are trimmed, so the comparisons below ignore surrounding whitespace and
            // trailing newlines.
            result.Output = p.StandardOutput.ReadToEnd().Trim();
            result.Error = p.StandardError.ReadToEnd().Trim();
            p.WaitForExit();
            result.ExitCode = p.ExitCode;
        }
        catch (Exception exception)
        {
            result.Status = Level.Four;
            result.Error = AppResources.Strings.BS() + exception.Message;
            return result;
        }

        // Exit code 0 maps the exact trimmed output onto Level.Zero to Level.Three, and any other
        // text gives Level.Five; exit code 3 gives Level.Four, and every other code gives
        // Level.Five.
        if (result.ExitCode == 0)
        {
            string output = result.Output;
            if (output == AppResources.Strings.Bs())
            {
                result.Status = Level.Zero;
            }
            else if (output == AppResources.Strings.BT())
            {
                result.Status = Level.One;
            }
            else if (output == AppResources.Strings.Bt())
            {
                result.Status = Level.Two;
            }
            else if (output == AppResources.Strings.BU())
            {
                result.Status = Level.Three;
            }
            else
            {
                result.Status = Level.Five;
            }
        }
        else if (result.ExitCode == 3)
        {
            result.Status = Level.Four;
        }
        else
        {
            result.Status = Level.Five;
        }

        // The error text is appended to the log line only when it is not empty.
        CoreHelpers.Log(AppResources.Strings.Bu() + operation + AppResources.Strings.BV() + result.Status.ToString() + AppResources.Strings.Bv() + result.ExitCode.ToString() + (string.IsNullOrEmpty(result.Error) ? AppResources.Strings.ag() : AppResources.Strings.BW() + result.Error + AppResources.Strings.ag()));

        return result;
    }

    /// <summary>
    /// Public and mutable, so a caller can change the file name FindToolPath looks for before any
    /// query runs.
    /// </summary>
    public static string ToolFileName = AppResources.Strings.Bw();

    public static string ToolArgument = AppResources.Strings.BX();
}
