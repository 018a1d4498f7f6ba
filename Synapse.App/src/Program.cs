using System;
using System.Net.Http;
using System.Threading;
using Synapse.App.Services;
using Synapse.Core.Config;
using Synapse.Core.Logging;
using Synapse.Core.Pairing;
using Synapse.Core;

namespace Synapse.App;

/// <summary>
/// Process entry point. Owns single-instance enforcement, startup logging and the
/// WinForms message loop. The tray process never exits because a window closed: closing
/// the status window only hides it, and the connector quits from the tray menu.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and clipboard
    /// access.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Must run before any window is created so per-monitor scaling and classic text
        // rendering are in place.
        ApplicationConfiguration.Initialize();

        AppOptions options;
        try
        {
            options = AppOptions.Parse(args);
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(
                ex.Message, "Synapse", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Error);
            // Exit code 2 marks a refused start (bad arguments, demo flag, unusable profile
            // paths), 1 an unexpected failure, and 0 a normal or deliberate exit.
            return 2;
        }

        // The release binary has no presentation mode that bypasses the trust checks; see
        // AppOptions.Demo. Refuse explicitly rather than silently ignoring a flag someone
        // believes is live.
        if (options.Demo)
        {
            System.Windows.Forms.MessageBox.Show(
                "--demo is only available in Debug builds.", "Synapse",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return 2;
        }

        // The guard is keyed by profile and held for all of Main, so separate profiles can run
        // side by side. It is checked before the log opens, so a second instance never writes into
        // the first one's log.
        using var guard = new SingleInstance(options.Profile);
        if (!guard.IsOwner)
        {
            // Reveal the existing tray instance instead of starting a second connector.
            System.Windows.Forms.MessageBox.Show(
                $"Synapse is already running for profile '{options.Profile}'.\n\n" +
                "Use its tray icon to open the status window.",
                "Synapse", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return 0;
        }

        AppPaths paths;
        try
        {
            paths = new AppPaths(options.Profile);
            paths.EnsureDirectories();
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(
                ex.Message, "Synapse", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Error);
            return 2;
        }

        // Nothing can be logged before this point, so earlier failures can only be shown in a
        // message box.
        using var logger = new FileSynapseLogger(paths.LogPath);

        logger.Info($"Synapse {SynapseInfo.Version} starting (profile '{options.Profile}', " +
                    $"minimized={options.Minimized}).");

        try
        {
            SynapseConfig config = SynapseConfig.LoadOrCreate(paths.ConfigPath);

            // Keep logs and the durable journal under this profile's directory tree even
            // if an older config file pointed elsewhere.
            if (!string.Equals(config.LogDirectory, paths.LogDirectory, StringComparison.Ordinal) ||
                !string.Equals(config.JournalPath, paths.JournalPath, StringComparison.Ordinal))
            {
                // The config is saved only when a path differs, so an unchanged config is not
                // rewritten at every start.
                config.LogDirectory = paths.LogDirectory;
                config.JournalPath = paths.JournalPath;
                config.Save(paths.ConfigPath);
            }

            var secrets = new DpapiSecretStore(paths.SecretsDirectory);
            // Pairing and the connector share one client with a fixed request timeout.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var pairing = new PairingClient(http, secrets, logger);

            using var context = new SynapseApplicationContext(
                paths, config, secrets, logger, pairing, options.Minimized);

            if (!IsConfigured(config, secrets))
            {
                // First run: send the user through setup before the connector starts.
                // Cancelling exits the app.
                if (!context.ShowSetup(prompt: true))
                {
                    logger.Info("First-run setup was cancelled.");
                    return 0;
                }
            }

            context.Start();

            // Demo/test support: lets scripted runs exit cleanly without the tray's Exit item.
            if (options.ExitAfter is { } seconds)
                context.ScheduleExit(TimeSpan.FromSeconds(seconds));

            // This blocks until the context ends the message loop. The using declarations then
            // dispose the context, client, logger and guard in that order.
            System.Windows.Forms.Application.Run(context);
            return 0;
        }
        catch (Exception ex)
        {
            logger.Error("Synapse terminated unexpectedly.", ex);
            System.Windows.Forms.MessageBox.Show(
                ex.Message, "Synapse", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>True when the connector has server, book, user, connector id and secrets.</summary>
    internal static bool IsConfigured(SynapseConfig config, ISecretStore secrets)
    {
        if (string.IsNullOrWhiteSpace(config.AutoCountServer) ||
            string.IsNullOrWhiteSpace(config.AutoCountBook) ||
            string.IsNullOrWhiteSpace(config.AutoCountUsername) ||
            string.IsNullOrWhiteSpace(config.ConnectorId))
            return false;

        try
        {
            // Both the AutoCount password and this connector id's device token must exist. The
            // token is keyed by id, so a changed id reads as unpaired.
            return secrets.Contains("autocount-password") &&
                   secrets.Contains(SynapseSecrets.DeviceToken(config.ConnectorId));
        }
        catch (SecretStoreException)
        {
            // An unreadable store counts as unconfigured, which sends the user through setup
            // instead of failing startup.
            return false;
        }
    }
}
