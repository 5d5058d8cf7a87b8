/*
 * Drives the real launcher window through GTK functions called by P/Invoke. OpenWindow initializes
 * GTK and builds a LinuxLauncherWindow through its non-public members, and the LauncherWindow
 * record reads and writes that window's private fields by reflection. Typing, clicking and
 * answering the folder chooser go through native GTK calls, and since no gtk_main runs, PumpUntil
 * turns the loop by hand. AssertRefused waits for the failure state, then reads back the status
 * label, entry, progress bar and details log.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using FenviZa.ArenaRebuilt.Bootstrap;
using static FenviZa.ArenaRebuilt.Launcher.Tests.LauncherTestFiles;

namespace FenviZa.ArenaRebuilt.Launcher.Tests;

/// <summary>
/// Drives the launcher's GTK window in this process; it needs a display, such as the one
/// xvfb-run gives the README's test command.
/// </summary>
public sealed class LauncherWindowTests
{
    [Fact]
    public void TypingAFolderAndEnterValidatesAndRefusesAMadeUpFolder()
    {
        string install = MadeUpInstall();
        var window = OpenWindow();

        // Setting the text and then activating the entry acts as typing a path and pressing Enter.
        Gtk.gtk_entry_set_text(window.Widget("sourceEntry"), install);
        Gtk.gtk_widget_activate(window.Widget("sourceEntry"));

        window.AssertRefused(install);
    }

    [Fact]
    public void BrowseResolvesTheChosenFolderThenValidatesAndRefusesIt()
    {
        string install = MadeUpInstall();
        var window = OpenWindow();
        bool folderSet = false;
        // Called by glib every 50 ms; returning true keeps the timeout, so it waits for the
        // chooser to open, sets the folder once, waits until the chooser reports that folder, then
        // sends response -3 and returns false to stop.
        Gtk.TimeoutCallback answer = _ =>
        {
            nint dialog = Gtk.Toplevels().FirstOrDefault(item => Marshal.PtrToStringUTF8(Gtk.gtk_window_get_title(item)) == "Select the folder containing original Arena files");
            if (dialog == 0) return true;
            if (!folderSet)
            {
                folderSet = Gtk.gtk_file_chooser_set_current_folder(dialog, install);
                return true;
            }
            // The chooser takes the folder on a later loop turn; it is accepted once it has.
            if (Marshal.PtrToStringUTF8(Gtk.gtk_file_chooser_get_filename(dialog)) != install) return true;
            Gtk.gtk_dialog_response(dialog, -3);
            return false;
        };
        Gtk.g_timeout_add(50, answer, 0);

        // The timeout is registered before this click because it is what answers the chooser the
        // click opens.
        Gtk.gtk_button_clicked(window.Widget("browseButton"));

        // Native glib holds only a function pointer, so the delegate is kept reachable until the
        // chooser has been answered; a collected delegate would leave glib calling into freed
        // code.
        GC.KeepAlive(answer);
        // The chooser reports the install root, but the window puts the resolved ARENA child in
        // the entry and validates that.
        window.AssertRefused(Path.Combine(install, "ARENA"));
    }

    [Fact]
    public void PlayRechecksPreparesAndStartsTheEngine()
    {
        // Preparation writes into the cache, so the process-wide cache variable points at a fresh
        // folder first.
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", NewFolder());
        string install = MadeUpInstall(), package = PackageWithEngine();
        var window = OpenWindow(package);
        // The made-up GLOBAL.BSA cannot pass validation, so the source and receipt are written
        // straight into the window's private fields, and Play has only this receipt to recheck.
        window.Set("selectedSource", install);
        window.Set("validatedReceipt", ReceiptFor(install));

        Gtk.gtk_button_clicked(window.Widget("playButton"));

        string recorded = Path.Combine(package, "Runtime", "received-launch-receipt.json");
        // The recorded launch receipt and the status text can arrive on different loop turns, so
        // both are awaited before asserting.
        window.PumpUntil(() => File.Exists(recorded) && window.Status()!.StartsWith("Original files validated."));
        Assert.Equal("Original files validated. Starting Arena Rebuilt...", window.Status());
        Assert.True(File.Exists(recorded));
        Assert.Contains("] 100% - On-demand session ready: " + ReceiptFor(install).SourceSessionIdentity, window.Details());
    }

    private static LauncherWindow OpenWindow(string? packageRoot = null)
    {
        int argc = 0;
        nint argv = 0;
        // argc 0 and a null argv pass no arguments; a false result means GTK could not open a
        // display.
        Assert.True(Gtk.gtk_init_check(ref argc, ref argv), "No display: run the tests under xvfb-run, as the README's test command does.");
        // The package-root constructor and Build are non-public and are reached by reflection;
        // when no package is given, a fresh empty folder is used, and Build runs before any widget
        // field is read.
        object window = typeof(LinuxLauncherWindow).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, [typeof(string)])!.Invoke([packageRoot ?? NewFolder()]);
        typeof(LinuxLauncherWindow).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null);
        return new LauncherWindow(window);
    }

    private sealed record LauncherWindow(object Window)
    {
        /// <summary>
        /// Widget fields hold native GTK pointers, unboxed as nint.
        /// </summary>
        internal nint Widget(string field) => (nint)Field(field).GetValue(Window)!;

        internal void Set(string field, object value) => Field(field).SetValue(Window, value);

        internal string? Status() => Marshal.PtrToStringUTF8(Gtk.gtk_label_get_text(Widget("statusLabel")));

        internal string Details()
        {
            // The byte arrays are caller-owned storage for the two text iterators that get_bounds
            // fills and get_text reads.
            byte[] start = new byte[256], end = new byte[256];
            Gtk.gtk_text_buffer_get_bounds(Widget("detailsBuffer"), start, end);
            // false leaves hidden characters out of the returned text.
            return Marshal.PtrToStringUTF8(Gtk.gtk_text_buffer_get_text(Widget("detailsBuffer"), start, end, false))!;
        }

        /// <summary>Runs the GTK loop, as gtk_main would, until the condition holds or 30 seconds pass.</summary>
        internal void PumpUntil(Func<bool> done)
        {
            // At most 3000 ticks, each draining every pending event without blocking and then
            // sleeping 10 ms; on timeout it returns quietly, and the caller's next assertion
            // fails.
            for (int tick = 0; tick < 3000 && !done(); tick++)
            {
                while (Gtk.gtk_events_pending()) Gtk.gtk_main_iteration_do(false);
                Thread.Sleep(10);
            }
        }

        private static FieldInfo Field(string name) => typeof(LinuxLauncherWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

        /// <summary>Runs the GTK loop until the status shows a failure, then checks the progress bar and the details log.</summary>
        internal void AssertRefused(string validated)
        {
            // The wait keys on the status label's widget name, which marks failure, rather than on
            // its text.
            PumpUntil(() => Marshal.PtrToStringUTF8(Gtk.gtk_widget_get_name(Widget("statusLabel"))) == "arena-status-failure");
            Assert.Equal("Arena game files were not accepted. Select an unmodified supported Arena installation and try again.", Status());
            Assert.Equal(validated, Marshal.PtrToStringUTF8(Gtk.gtk_entry_get_text(Widget("sourceEntry"))));
            // A refusal leaves the progress bar at exactly 0.5.
            Assert.Equal(0.5, Gtk.gtk_progress_bar_get_fraction(Widget("progress")));
            string details = Details();
            Assert.Contains("] Validating " + validated + "\n", details);
            // Normalization maps both an install root and its ARENA child to the ARENA folder, so
            // the same call gives the folder named in the log for either test.
            Assert.Contains("] GLOBAL.BSA in " + Tool.ArenaSourceDiscovery.NormalizeArenaDirectory(validated) + " is not the supported original", details);
        }
    }

    private static class Gtk
    {
        private const string Library = "libgtk-3.so.0";
        [DllImport(Library)] internal static extern bool gtk_init_check(ref int argc, ref nint argv);
        [DllImport(Library)] internal static extern bool gtk_events_pending();
        [DllImport(Library)] internal static extern bool gtk_main_iteration_do(bool blocking);
        [DllImport(Library)] internal static extern void gtk_entry_set_text(nint entry, string text);
        [DllImport(Library)] internal static extern nint gtk_entry_get_text(nint entry);
        [DllImport(Library)] internal static extern bool gtk_widget_activate(nint widget);
        [DllImport(Library)] internal static extern nint gtk_widget_get_name(nint widget);
        [DllImport(Library)] internal static extern void gtk_button_clicked(nint button);
        [DllImport(Library)] internal static extern nint gtk_label_get_text(nint label);
        [DllImport(Library)] internal static extern double gtk_progress_bar_get_fraction(nint bar);
        [DllImport(Library)] internal static extern void gtk_text_buffer_get_bounds(nint buffer, byte[] start, byte[] end);
        [DllImport(Library)] internal static extern nint gtk_text_buffer_get_text(nint buffer, byte[] start, byte[] end, bool hidden);
        [DllImport(Library)] internal static extern nint gtk_window_list_toplevels();
        [DllImport(Library)] internal static extern nint gtk_window_get_title(nint window);
        [DllImport(Library)] internal static extern bool gtk_file_chooser_set_current_folder(nint chooser, string folder);
        [DllImport(Library)] internal static extern nint gtk_file_chooser_get_filename(nint chooser);
        [DllImport(Library)] internal static extern void gtk_dialog_response(nint dialog, int response);
        [DllImport("libglib-2.0.so.0")] internal static extern uint g_timeout_add(uint interval, TimeoutCallback function, nint data);
        internal delegate bool TimeoutCallback(nint data);

        /// <summary>Walks the GList of top-level windows (data, next, prev).</summary>
        internal static IEnumerable<nint> Toplevels()
        {
            // The next pointer sits one pointer size into each node, and a zero pointer ends the
            // walk.
            for (nint item = gtk_window_list_toplevels(); item != 0; item = Marshal.ReadIntPtr(item, IntPtr.Size))
                yield return Marshal.ReadIntPtr(item);
        }
    }
}
