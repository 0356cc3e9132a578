/*
 * Starts the tago web server on a free local port, shows it in a maximised WebView2 window, and
 * fetches a newer release in the background meanwhile. Velopack's hook runs first. The update
 * check then starts on its own task, so it overlaps the rest of startup. The server is started
 * only after WebView2 is known to be present. When the window closes, the server is stopped and
 * the process exits with 0; a failed start shows the reason and exits with 1.
 */
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Tago.Web;
using Velopack;

namespace Tago.Windows;

// Built with System.Windows.Forms and WebView2: the new Edge on Windows, showing the pages of a
// server this process starts itself.
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack's handshake with the installer, first thing: when Update.exe installs, updates
        // or uninstalls, the process exits from Run, and nothing below runs on those launches.
        VelopackApp.Build().Run();
        // Asked for before anything that can take long — see FetchNewer.
        var fetching = Task.Run(() => FetchNewer(args));
        ApplicationConfiguration.Initialize();
        var printer = new Printer();
        // The database path comes from --Database on the command line. Otherwise it is under
        // LocalApplicationData, in the folder named by the Shop metadata, or tago when that is
        // missing or empty, and ends in shop.db.
        var shop = new ConfigurationBuilder().AddCommandLine(args).Build()["Database"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Told("Shop") is { Length: > 0 } named ? named : "tago", "shop.db");

        WebApplication site;
        try
        {
            // This throws WebView2RuntimeNotFoundException when no runtime is installed, so a
            // missing runtime is reported before the server is started.
            CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            // Port 0 lets the system choose a free port. The chosen path is passed as --Database,
            // and the Shown handler reads it back from the site's configuration.
            site = Site.Build(["--urls", "http://127.0.0.1:0", "--Database", shop, .. args], printer);
            site.Start();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return DidNotStart("tago shows its pages with Microsoft Edge WebView2, which this computer does not have.\n\nInstall \"WebView2 Runtime\" from Microsoft, then open tago again.", fetching, shop);
        }
        catch (Exception error)
        {
            return DidNotStart(error.Message, fetching, shop);
        }

        // Null when PrintFile is not set, which leaves printing on paper.
        printer.ToFile = site.Configuration["PrintFile"];
        var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
        var window = new Form { Text = $"tago {version}", Size = new Size(1360, 900), StartPosition = FormStartPosition.CenterScreen, WindowState = FormWindowState.Maximized };
        var page = new WebView2 { Dock = DockStyle.Fill };

        // WebView2 is set up on Shown, so the window is already on screen while WebView2 starts.
        window.Shown += async (_, _) =>
        {
            // The environment's own data is kept beside the database rather than where WebView2
            // would put it by default.
            var windowData = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(site.Configuration["Database"]!))!, "window");
            var environment = await CoreWebView2Environment.CreateAsync(null, windowData, null);
            await page.EnsureCoreWebView2Async(environment);
            page.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            page.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // The deferral holds the request until the new view's CoreWebView2 exists, because
            // NewWindow must be set before Complete. The view is created in the main page's own
            // environment so it can serve as the new window.
            var openWindow = new EventHandler<CoreWebView2NewWindowRequestedEventArgs>(async (_, asked) =>
            {
                var wait = asked.GetDeferral();
                var dialog = new Form { Text = "tago", Size = new Size(900, 1_000), StartPosition = FormStartPosition.CenterParent };
                var view = new WebView2 { Dock = DockStyle.Fill };
                dialog.Controls.Add(view);
                dialog.Show(window);
                await view.EnsureCoreWebView2Async(page.CoreWebView2.Environment);
                asked.NewWindow = view.CoreWebView2;
                wait.Complete();
            });
            page.CoreWebView2.NewWindowRequested += openWindow;

            // Urls is read after Start, so it holds the port that was actually bound.
            page.Source = new Uri(site.Urls.First());
            // This runs on a pool thread, so the title is changed through BeginInvoke on the
            // window's own thread. A fetch that found nothing leaves the title alone.
            fetching.ContinueWith(fetched =>
            {
                if (fetched.IsFaulted) site.Logger.LogWarning(fetched.Exception, "No newer tago was fetched");
                else if (fetched.Result is { } newer) window.BeginInvoke(() => window.Text = $"tago {version} · {newer} is ready, and starts the next time tago is opened");
            }, TaskScheduler.Default);
        };

        window.Controls.Add(page);
        // Blocks until the main window closes, and only then is the server stopped.
        Application.Run(window);
        site.StopAsync().GetAwaiter().GetResult();
        return 0;
    }

    private static async Task<string?> FetchNewer(string[] args)
    {
        // The command line's Updates wins over the Updates metadata; with neither, no update is
        // looked for.
        var feed = new ConfigurationBuilder().AddCommandLine(args).Build()["Updates"] ?? Told("Updates");
        if (string.IsNullOrWhiteSpace(feed)) return null;

        var manager = new UpdateManager(feed);
        // False when tago is not running from a Velopack install, and then nothing is checked.
        if (!manager.IsInstalled) return null;

        var newer = await manager.CheckForUpdatesAsync();
        if (newer is null) return null;

        // The update is only downloaded here; nothing applies it, which is why the title says it
        // starts the next time.
        await manager.DownloadUpdatesAsync(newer);
        return newer.TargetFullRelease.Version.ToString();
    }

    /// <summary>
    /// Gives the first AssemblyMetadata value with that key, or null when there is none.
    /// </summary>
    private static string? Told(string what) => typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(told => told.Key == what)?.Value;

    /// <summary>
    /// Keeps the reason in a trouble note beside the database, then waits up to 30 seconds for the
    /// update fetch and adds a line when it brought a newer release. A fetch that failed surfaces
    /// as an AggregateException from Wait and is ignored. Finally it shows the reason and returns 1
    /// as the exit code.
    /// </summary>
    private static int DidNotStart(string why, Task<string?> fetching, string shop)
    {
        // A failure to write the trouble note must not keep the message from showing, so these
        // errors are ignored.
        try { Troubles.Beside(shop).Keep($"tago did not start: {why}"); } catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException) { }

        // Whatever the wait already brought: a newer release may be what turns a
        // broken start into a working one.
        try { if (fetching.Wait(TimeSpan.FromSeconds(30)) && fetching.Result is { } newer) why += $"\n\nA newer tago, {newer}, has been fetched and may put this right. Please open tago again."; } catch (AggregateException) { }

        MessageBox.Show(why, "tago did not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
    }
}
