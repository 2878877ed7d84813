namespace Normero.Core.Distribution;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Normero.Core.Infrastructure.Services;
using Rhino;

/// <summary>
/// Orchestrates a self-installing Normero update. Sequence:
///   Rhino calls UpdateInstaller.ScheduleAndExit
///   -> write a PowerShell launcher that waits for THIS process to exit -> run yak.exe install
///      normero (optionally --version=X) -> relaunch rhino.exe with the working file -> launcher
///      deletes itself -> RhinoApp.Exit() on the UI thread.
/// ScheduleAndExit returns synchronously so the panel gets its reply before Rhino exits.
/// </summary>
internal static class UpdateInstaller
{
    public static InstallUpdateResponse ScheduleAndExit(string? targetVersion, string? activeDocPath, string? saveBehavior)
    {
        try
        {
            // The save must finish before the launcher starts. The launcher waits only for this
            // process to exit, not for the save.
            if (string.Equals(saveBehavior, "save", StringComparison.OrdinalIgnoreCase))
            {
                var (saved, saveMsg) = TrySaveActiveDoc();
                // Abort before any state is written, so a cancelled save leaves no update attempt
                // or error recorded.
                if (!saved)
                {
                    PanelLogger.LogInfo($"UpdateInstaller: install aborted, save not completed: {saveMsg}");
                    return new InstallUpdateResponse { Success = false, Error = saveMsg, ExitScheduled = false };
                }

                // After a successful save the doc path may have changed
                // (e.g. it was untitled before). Re-read before relaunch.
                activeDocPath = RhinoDoc.ActiveDoc?.Path ?? activeDocPath;
            }

            var yakExe = LocateYakExe();
            if (yakExe == null)
            {
                var err = "Could not locate Yak.exe under the Rhino install directory.";
                PanelLogger.LogError($"UpdateInstaller: {err}");
                PersistError(targetVersion, err);
                return new InstallUpdateResponse { Success = false, Error = err };
            }

            var rhinoDir = Path.GetDirectoryName(yakExe);
            var rhinoExe = Path.Combine(rhinoDir!, "Rhino.exe");
            // Rhino.exe is expected to sit next to Yak.exe. Otherwise the running process image is
            // used.
            if (!File.Exists(rhinoExe))
            {
                // Fall back to the currently-running process image (same install).
                rhinoExe = Process.GetCurrentProcess().MainModule?.FileName ?? rhinoExe;
            }

            var script = WriteScript(yakExe, rhinoExe, targetVersion, activeDocPath);
            LaunchDetached(script);

            PanelLogger.LogInfo($"UpdateInstaller: scheduled update to {targetVersion ?? "latest"}, exiting Rhino");

            // Record the attempt now; the error field flips later if yak fails.
            var attemptState = UpdateStateStore.Load();
            attemptState.LastUpdateAttemptUtc = DateTime.UtcNow;
            attemptState.LastUpdateAttemptVersion = targetVersion;
            // Clears any earlier error. Only the launcher sets it again, and only if yak exits
            // non-zero.
            attemptState.LastUpdateError = null;
            UpdateStateStore.Save(attemptState);

            // Reply path: exit on the UI thread so the webview response flushes first.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try { RhinoApp.Exit(); }
                catch (Exception ex) { PanelLogger.LogError($"UpdateInstaller: RhinoApp.Exit threw: {ex.Message}"); }
            }));

            // Returned before the queued Exit runs, so the panel receives this reply while Rhino
            // is still alive.
            return new InstallUpdateResponse { Success = true, ExitScheduled = true };
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"UpdateInstaller: schedule failed: {ex.Message}");
            PersistError(targetVersion, ex.Message);
            return new InstallUpdateResponse { Success = false, Error = ex.Message };
        }
    }

    private static void PersistError(string? version, string error)
    {
        var state = UpdateStateStore.Load();
        state.LastUpdateAttemptUtc = DateTime.UtcNow;
        state.LastUpdateAttemptVersion = version;
        state.LastUpdateError = error;
        UpdateStateStore.Save(state);
    }

    /// <summary>
    /// Synchronous BLOCKING save on the UI thread. Must run before the launcher starts.
    /// Returns fail on timeout/exception/cancelled save.
    /// </summary>
    private static (bool Success, string? Error) TrySaveActiveDoc()
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            // No document, or no unsaved changes, counts as a successful save.
            if (doc == null) return (true, null);
            if (!doc.Modified) return (true, null);

            // Untitled => Save As dialog; titled => silent Save.
            var script = string.IsNullOrEmpty(doc.Path) ? "_Save" : "_-Save";
            bool ran = false;
            Exception? scriptEx = null;

            // Blocks this thread until the UI-thread save completes. Do not call this from the UI
            // thread, or the wait would deadlock until it times out.
            using var done = new ManualResetEventSlim(false);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    ran = RhinoApp.RunScript(script, false);
                }
                catch (Exception ex)
                {
                    scriptEx = ex;
                }
                finally
                {
                    done.Set();
                }
            }));

            // Long timeout: Save As may wait on user picking a path.
            if (!done.Wait(TimeSpan.FromMinutes(10)))
                return (false, "Save timed out.");

            if (scriptEx != null)
                return (false, "Save failed: " + scriptEx.Message);
            if (!ran)
                return (false, "Save command did not run.");

            // RunScript can return true even when the user dismisses Save As. Only a document
            // still marked modified shows that the save did not happen.
            var still = RhinoDoc.ActiveDoc;
            if (still != null && still.Modified)
                return (false, "Save was cancelled. Update aborted — your work is unchanged.");

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, "Save failed: " + ex.Message);
        }
    }

    // --- internals -----------------------------------------------------------

    private static string? LocateYakExe()
    {
        // Tries the directory of the running executable first, then standard install roots, newest
        // Rhino first.
        var mod = Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(mod))
        {
            // mod == <RhinoRoot>\System\Rhino.exe  → yak lives in same dir.
            var dir = Path.GetDirectoryName(mod);
            if (dir != null)
            {
                var candidate = Path.Combine(dir, "Yak.exe");
                if (File.Exists(candidate)) return candidate;
            }
        }

        // Fallback: probe the standard Rhino 8 / Rhino 7 install roots.
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            if (string.IsNullOrEmpty(root)) continue;
            foreach (var ver in new[] { "8", "7" })
            {
                var candidate = Path.Combine(root, "Rhino " + ver, "System", "Yak.exe");
                if (File.Exists(candidate)) return candidate;
            }
        }

        return null;
    }

    /// <summary>PowerShell single-quote a string, doubling embedded single quotes.</summary>
    private static string PsQuote(string s) => "'" + s.Replace("'", "''") + "'";

    private static string WriteScript(string yakExe, string rhinoExe, string? targetVersion, string? activeDocPath)
    {
        var currentPid = Process.GetCurrentProcess().Id;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var normeroDir = Path.Combine(appData, "Normero");
        Directory.CreateDirectory(normeroDir);
        var statePath = Path.Combine(normeroDir, "update-state.json");
        var logPath = Path.Combine(normeroDir, "updater.log");
        // A fresh GUID per launcher keeps concurrent or leftover scripts from overwriting each
        // other.
        var path = Path.Combine(normeroDir, $"updater-{Guid.NewGuid():N}.ps1");

        // Yak arguments are passed as separate single-quoted entries; the optional
        // version is appended as its own entry with embedded quotes doubled.
        const string yakArgs = "'install','normero'";
        // Example: targetVersion "1.2" gives 'install','normero','--version=1.2'. Null or empty
        // installs the latest version.
        string withVersion = string.IsNullOrEmpty(targetVersion)
            ? yakArgs
            : yakArgs + ",'--version=" + targetVersion.Replace("'", "''") + "'";

        string relaunchBlock;
        // The document is passed on relaunch only if it still exists on disk. Otherwise Rhino
        // opens with no file.
        if (!string.IsNullOrEmpty(activeDocPath) && File.Exists(activeDocPath))
        {
            relaunchBlock = $"try {{ Start-Process -FilePath {PsQuote(rhinoExe)} -ArgumentList {PsQuote(activeDocPath)} }} catch {{ Log \"relaunch error: $_\" }}";
        }
        else
        {
            relaunchBlock = $"try {{ Start-Process -FilePath {PsQuote(rhinoExe)} }} catch {{ Log \"relaunch error: $_\" }}";
        }

        var sb = new StringBuilder();
        sb.AppendLine("# Normero auto-update launcher (generated)");
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        sb.AppendLine($"$logPath = {PsQuote(logPath)}");
        sb.AppendLine($"$statePath = {PsQuote(statePath)}");
        sb.AppendLine("function Log($msg) { try { Add-Content -Path $logPath -Value (\"{0:o}  {1}\" -f (Get-Date), $msg) } catch {} }");
        sb.AppendLine($"Log 'Waiting for Rhino PID {currentPid} to exit'");
        // Waits at most 120 seconds for Rhino to exit. After a timeout or error, the install still
        // proceeds.
        sb.AppendLine($"try {{ Wait-Process -Id {currentPid} -Timeout 120 -ErrorAction Stop }} catch {{ Log \"wait error: $_\" }}");
        sb.AppendLine("Start-Sleep -Milliseconds 500");
        sb.AppendLine("Log 'Running Yak install'");
        sb.AppendLine($"$proc = Start-Process -FilePath {PsQuote(yakExe)} -ArgumentList {withVersion} -Wait -PassThru -NoNewWindow -RedirectStandardOutput \"$env:TEMP\\mirono-yak-out.txt\" -RedirectStandardError \"$env:TEMP\\mirono-yak-err.txt\"");
        sb.AppendLine("$exit = $proc.ExitCode");
        sb.AppendLine("$stdout = (Get-Content -Raw \"$env:TEMP\\mirono-yak-out.txt\" -ErrorAction SilentlyContinue)");
        sb.AppendLine("$stderr = (Get-Content -Raw \"$env:TEMP\\mirono-yak-err.txt\" -ErrorAction SilentlyContinue)");
        sb.AppendLine("Log \"Yak exit=$exit\"; Log $stdout; Log $stderr");
        // Writes the "lastUpdateError" key, the same JSON name UpdateState uses, so the panel sees
        // yak failures on the next launch. This write does not take the state mutex.
        sb.AppendLine("if ($exit -ne 0) {");
        sb.AppendLine("  try {");
        sb.AppendLine("    $state = if (Test-Path $statePath) { Get-Content -Raw $statePath | ConvertFrom-Json } else { [pscustomobject]@{} }");
        sb.AppendLine("    $state | Add-Member -NotePropertyName lastUpdateError -NotePropertyValue (\"Yak exit ${exit}: $stderr\") -Force");
        sb.AppendLine("    $state | ConvertTo-Json -Depth 10 | Set-Content -Path $statePath -Encoding UTF8");
        sb.AppendLine("  } catch { Log \"state-write error: $_\" }");
        sb.AppendLine("}");
        sb.AppendLine("Log 'Relaunching Rhino'");
        sb.AppendLine(relaunchBlock);
        // The launcher deletes itself last, after the relaunch has been attempted.
        sb.AppendLine("Remove-Item -Path $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue");

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    private static void LaunchDetached(string scriptPath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + scriptPath + "\"",
            UseShellExecute = true,            // fully detach
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // Process.Start may return null instead of throwing when no child is spawned.
        // Surface the null so the caller persists an error.
        var child = Process.Start(psi);
        // A null child leads to a throw, so ScheduleAndExit persists the error and does not exit
        // Rhino.
        if (child == null)
            throw new InvalidOperationException(
                "Process.Start returned null — PowerShell may be blocked by AppLocker/WDAC policy.");
    }
}
