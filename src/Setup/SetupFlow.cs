using System.Windows;

namespace OldSnap.Setup;

/// <summary>Glue between App.OnStartup and the two install/uninstall windows:
/// decides whether to show a setup UI or keep the old silent behaviour.
///
/// Decision order (first match wins):
///   1. --uninstall            -> uninstall UI (or silent path with --quiet)
///   2. running from the installed path           -> normal app
///   3. portable flags / portable setting         -> normal app (never auto-install)
///   4. debugger attached / bin\Debug, bin\Release -> normal app (never pop UI)
///   5. anything else (double-clicked copy)       -> install UI
///
/// Detached child instances (--restart/--elevated/--autostart/--updated/--welcome/--recovered)
/// take the normal path.</summary>
public static class SetupFlow
{
    /// <summary>Set by App.OnStartup: continue startup in this process (the app's
    /// normal message loop).</summary>
    public static Action? ContinueAsApp;

    private static bool _ran;
    private static readonly string[] PassThroughArgs = { "--portable", "--restart", "--elevated", "--autostart", "--updated", "--welcome", "--recovered" };

    public static bool TryRun(string[] args)
    {
        // Only the first call can show a window; later calls fall through to the normal app.
        if (_ran) return false;
        _ran = true;
        args ??= Array.Empty<string>();

        if (Has(args, "--uninstall"))
        {
            // --quiet runs without UI and keeps user data.
            if (Has(args, "--quiet")) RunQuietUninstall();
            else ShowUninstall();
            return true;
        }

        if (Installer.IsRunningInstalled)
        {
            // Keep the registered size/version truthful.
            Installer.RefreshRegistration();
            // The installed copy always runs as the app, whatever its arguments.
            return false;
        }

        foreach (var f in PassThroughArgs)
            if (Has(args, f)) return false;

        // A portable (zip) copy must never auto-install; neither should a debugging session.
        if (App.Settings != null && App.Settings.Portable && !Installer.IsInstalled) return false;
        if (System.Diagnostics.Debugger.IsAttached) return false;
        // Source-tree paths a developer runs directly are not installs.
        {
            string pp = Environment.ProcessPath ?? "";
            // Substring tests on the path, not on the build configuration.
            if (pp.IndexOf(@"\bin\Debug\", StringComparison.OrdinalIgnoreCase) >= 0
                || pp.IndexOf(@"\bin\Release\", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
        }

        try
        {
            var w = new SetupWindow();
            w.Finished += OnSetupFinished;
            w.Show();
            w.Activate();
            return true;
        }
        catch (Exception ex)
        {
            Installer.Log("setup window failed: " + ex);
            // Returning false lets App.OnStartup continue as the normal app.
            return false; // fall back to plain operation rather than blocking the user
        }
    }

    private static bool Has(string[] args, string flag)
    {
        foreach (var a in args)
            if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static void OnSetupFinished(SetupWindow w)
    {
        switch (w.Result)
        {
            case SetupResult.Installed:
                // The installed copy is started as a new process; this setup process then exits.
                if (w.Options.LaunchAfter) Installer.LaunchInstalled("--welcome");
                Shutdown();
                break;
            case SetupResult.Portable:
                var cont = ContinueAsApp;
                // With no continuation set, Portable behaves like Cancel and exits.
                if (cont != null) cont();
                else Shutdown();
                break;
            default: // Cancel
                Shutdown();
                break;
        }
    }

    private static void ShowUninstall()
    {
        try
        {
            var w = new UninstallWindow();
            // The window's result is ignored; the process exits either way.
            w.Finished += _ => Shutdown();
            w.Show();
            w.Activate();
        }
        catch (Exception ex)
        {
            Installer.Log("uninstall window failed: " + ex);
            // If the window cannot be built, the uninstall still runs silently.
            RunQuietUninstall();
        }
    }

    /// <summary>
    /// async void is used because there is no caller to await; every exception is caught inside.
    /// </summary>
    private static async void RunQuietUninstall()
    {
        try { await Installer.UninstallAsync(removeUserData: false, progress: null); }
        catch (Exception ex) { Installer.Log("quiet uninstall failed: " + ex); }
        // Shutdown only after UninstallAsync has scheduled the cleanup script, which waits for
        // this PID to end.
        Shutdown();
    }

    private static void Shutdown()
    {
        try { Application.Current?.Shutdown(); } catch { }
    }
}
