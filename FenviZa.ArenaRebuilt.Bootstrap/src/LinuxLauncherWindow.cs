/*
 * Runs a GTK 3 launcher window on Linux through direct native calls: the user picks or
 * auto-detects an original Arena folder, the folder is validated, and Play prepares a game session
 * and launches the game. Slow work (detection, validation, preparation and launch) runs on
 * thread-pool tasks. Those tasks never touch widgets; they queue closures that a 25 ms GLib
 * timeout drains on the GTK thread. The shared state (selected path, validated receipt and the
 * busy flag) is read and written only from that thread. Play is enabled only when a receipt exists
 * and matches the current path.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using FenviZa.ArenaRebuilt.Tool.Game;

namespace FenviZa.ArenaRebuilt.Bootstrap;

internal sealed class LinuxLauncherWindow
{
    /// <summary>
    /// Shown in both the main window's title bar and the error dialog's title.
    /// </summary>
    private const string Title = "Arena Rebuilt 0.9.9 Beta";
    private readonly string packageRoot;
    /// <summary>
    /// Work handed from worker tasks to the GTK thread; PumpUi drains it there.
    /// </summary>
    private readonly ConcurrentQueue<Action> uiActions = new();
    /// <summary>
    /// Holds every delegate passed to native code so the garbage collector cannot free one while
    /// GTK still has its function pointer.
    /// </summary>
    private readonly List<Delegate> callbacks = new();
    /// <summary>
    /// Native widget handles, set once in Build; detailsBuffer is the text buffer owned by the
    /// details view, not a widget.
    /// </summary>
    private nint window, sourceEntry, browseButton, playButton, statusLabel, progress, detailsBuffer;
    /// <summary>
    /// The real folder path. It can differ from the entry's visible text, which reads "Original
    /// files validated" after a successful check.
    /// </summary>
    private string selectedSource = string.Empty;
    /// <summary>
    /// Set only by a passing validation and cleared whenever the path changes or a new validation
    /// starts.
    /// </summary>
    private LauncherValidatedSourceReceiptV01? validatedReceipt;
    /// <summary>
    /// updatingSource mutes the entry's "changed" handler during programmatic edits; busy blocks
    /// user actions while a task runs; launchStarted records that the game was launched.
    /// </summary>
    private bool updatingSource, busy, launchStarted;

    private LinuxLauncherWindow(string packageRoot) => this.packageRoot = packageRoot;

    /// <summary>
    /// Blocks in gtk_main until the window is destroyed or a successful Play quits the loop.
    /// gtk_init_check gets zero arguments, so GTK parses no command-line options.
    /// </summary>
    internal static int Run(string packageRoot, string initialSource, bool chooseSource)
    {
        int argc = 0;
        nint argv = IntPtr.Zero;
        if (!Gtk.gtk_init_check(ref argc, ref argv)) throw new InvalidOperationException("GTK_DESKTOP_SESSION_UNAVAILABLE");
        var launcher = new LinuxLauncherWindow(packageRoot);
        // Build must come first: Start and everything it triggers use the widget handles and the
        // running pump timer.
        launcher.Build();
        launcher.Start(initialSource, chooseSource);
        Gtk.gtk_main();
        return launcher.launchStarted ? 0 : 0;
    }

    private void Build()
    {
        // Type 0 is a toplevel window; position 1 centres it on screen.
        window = Gtk.gtk_window_new(0);
        Gtk.gtk_window_set_title(window, Title);
        Gtk.gtk_window_set_default_size(window, 760, 520);
        Gtk.gtk_window_set_position(window, 1);
        Gtk.gtk_container_set_border_width(window, 30);
        Gtk.gtk_widget_set_name(window, "arena-window");

        // Orientation 1 is vertical. The horizontal rows below use 0. The second argument is the
        // spacing in pixels between children.
        nint root = Gtk.gtk_box_new(1, 12);
        Gtk.gtk_container_add(window, root);

        nint title = Gtk.gtk_label_new("ARENA REBUILT");
        Gtk.gtk_widget_set_name(title, "arena-title");
        Gtk.gtk_label_set_xalign(title, 0);
        Gtk.gtk_box_pack_start(root, title, false, false, 0);

        nint explanation = Gtk.gtk_label_new("Select your original The Elder Scrolls: Arena files. Arena Rebuilt reads them locally and never includes Bethesda game files in this download.");
        Gtk.gtk_widget_set_name(explanation, "arena-explanation");
        Gtk.gtk_label_set_xalign(explanation, 0);
        Gtk.gtk_label_set_line_wrap(explanation, true);
        Gtk.gtk_box_pack_start(root, explanation, false, false, 0);

        nint sourceLabel = Gtk.gtk_label_new("ORIGINAL ARENA FOLDER");
        Gtk.gtk_widget_set_name(sourceLabel, "arena-source-label");
        Gtk.gtk_label_set_xalign(sourceLabel, 0);
        Gtk.gtk_box_pack_start(root, sourceLabel, false, false, 0);

        nint sourceRow = Gtk.gtk_box_new(0, 10);
        sourceEntry = Gtk.gtk_entry_new();
        Gtk.gtk_widget_set_hexpand(sourceEntry, true);
        browseButton = Gtk.gtk_button_new_with_label("BROWSE");
        Gtk.gtk_widget_set_size_request(browseButton, 112, 38);
        Gtk.gtk_box_pack_start(sourceRow, sourceEntry, true, true, 0);
        Gtk.gtk_box_pack_start(sourceRow, browseButton, false, false, 0);
        Gtk.gtk_box_pack_start(root, sourceRow, false, false, 0);

        statusLabel = Gtk.gtk_label_new("Looking for Arena...");
        Gtk.gtk_widget_set_name(statusLabel, "arena-status");
        Gtk.gtk_label_set_xalign(statusLabel, 0);
        Gtk.gtk_box_pack_start(root, statusLabel, false, false, 0);

        progress = Gtk.gtk_progress_bar_new();
        Gtk.gtk_progress_bar_set_show_text(progress, true);
        Gtk.gtk_progress_bar_set_fraction(progress, 0);
        Gtk.gtk_box_pack_start(root, progress, false, false, 0);

        playButton = Gtk.gtk_button_new_with_label("Play");
        Gtk.gtk_widget_set_name(playButton, "arena-play");
        Gtk.gtk_widget_set_size_request(playButton, 168, 42);
        nint playRow = Gtk.gtk_box_new(0, 0);
        // Packing at the end of its own horizontal row pushes Play to the right edge.
        Gtk.gtk_box_pack_end(playRow, playButton, false, false, 0);
        Gtk.gtk_box_pack_start(root, playRow, false, false, 0);

        nint textView = Gtk.gtk_text_view_new();
        detailsBuffer = Gtk.gtk_text_view_get_buffer(textView);
        Gtk.gtk_text_view_set_editable(textView, false);
        Gtk.gtk_text_view_set_cursor_visible(textView, false);
        Gtk.gtk_widget_set_name(textView, "arena-details");
        nint scroller = Gtk.gtk_scrolled_window_new(IntPtr.Zero, IntPtr.Zero);
        Gtk.gtk_widget_set_vexpand(scroller, true);
        Gtk.gtk_container_add(scroller, textView);
        // Only the scrolled details view expands, so extra window height goes to the log.
        Gtk.gtk_box_pack_start(root, scroller, true, true, 0);

        // Closing the window ends gtk_main, so Run returns without a launch.
        Connect(window, "destroy", static (_, _) => Gtk.gtk_main_quit());
        Connect(browseButton, "clicked", (_, _) => Browse());
        Connect(playButton, "clicked", (_, _) => Play());
        Connect(sourceEntry, "changed", (_, _) => SourceChanged());
        // "activate" fires when Enter is pressed in the entry; that is how a typed path gets
        // validated.
        Connect(sourceEntry, "activate", (_, _) => ValidateSelectedSource());
        // The timeout keeps firing because PumpUi returns true. It is also stored in callbacks,
        // because g_timeout_add keeps only a raw pointer.
        Gtk.TimeoutCallback pump = _ => PumpUi();
        callbacks.Add(pump);
        Gtk.g_timeout_add(25, pump, IntPtr.Zero);
        ApplyStyle();
        // Play starts disabled because no receipt exists yet.
        RefreshActions();
        Gtk.gtk_widget_show_all(window);
    }

    private void Start(string initialSource, bool chooseSource)
    {
        // Browse is queued rather than called, so its modal dialog opens on the first pump tick
        // after gtk_main is running.
        if (chooseSource)
        {
            QueueUi(Browse);
            return;
        }
        if (!string.IsNullOrWhiteSpace(initialSource))
        {
            SetSelectedSource(initialSource);
            ValidateSelectedSource();
            return;
        }
        // With no path given, auto-detection runs in the background while busy disables input.
        busy = true;
        RefreshActions();
        SetStatus("Looking for Steam, GOG, ArenaSetup/UESP, or manual Arena files...", "warning");
        // The continuation runs on the thread pool, so its result reaches the widgets only through
        // QueueUi. A faulted detection fails IsCompletedSuccessfully first, so task.Result is
        // never read and no exception is rethrown.
        _ = Task.Run(DirectSourcePreparation.AutoDetectArenaDirectory).ContinueWith(task => QueueUi(() =>
        {
            busy = false;
            if (task.IsCompletedSuccessfully && !string.IsNullOrWhiteSpace(task.Result))
            {
                SetSelectedSource(task.Result);
                ValidateSelectedSource();
            }
            else
            {
                SetStatus("Arena was not auto-detected. Click Browse.", "warning");
                RefreshActions();
            }
        }));
    }

    private void Browse()
    {
        // Ignored while a task runs; the button is also insensitive then.
        if (busy) return;
        // Action 2 is the folder-selection mode. The trailing zero ends GTK's variadic button
        // list, and the buttons are added separately below.
        nint dialog = Gtk.gtk_file_chooser_dialog_new("Select the folder containing original Arena files", window, 2, IntPtr.Zero);
        // -6 and -3 are GTK's cancel and accept response codes; only -3 reads back a filename.
        Gtk.gtk_dialog_add_button(dialog, "Cancel", -6);
        Gtk.gtk_dialog_add_button(dialog, "Select Folder", -3);
        // The dialog starts in the current selection, or in the user's home folder when nothing is
        // selected yet.
        string initial = string.IsNullOrWhiteSpace(selectedSource) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : selectedSource;
        if (Directory.Exists(initial)) Gtk.gtk_file_chooser_set_filename(dialog, initial);
        // gtk_dialog_run blocks in a nested main loop until a button is pressed or the dialog is
        // closed.
        nint response = Gtk.gtk_dialog_run(dialog) == -3 ? Gtk.gtk_file_chooser_get_filename(dialog) : IntPtr.Zero;
        string chosen = response == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUTF8(response) ?? string.Empty;
        // GTK allocates the returned filename, so it is freed here after copying it to a managed
        // string.
        if (response != IntPtr.Zero) Gtk.g_free(response);
        Gtk.gtk_widget_destroy(dialog);
        if (chosen.Length == 0) return;
        try
        {
            // ResolveArenaDirectory may map the chosen folder to the actual game directory inside
            // it; its result, not the raw choice, is validated.
            SetSelectedSource(DirectSourcePreparation.ResolveArenaDirectory(chosen));
            ValidateSelectedSource();
        }
        catch
        {
            // On any resolve failure the raw folder is still shown so the user can see and edit
            // it. No receipt exists, so Play stays disabled.
            SetSelectedSource(chosen);
            SetStatus("That folder does not contain a supported Arena installation.", "failure");
        }
    }

    /// <summary>
    /// Handles user typing. Each edit drops the receipt, so Play stays off until Enter or Browse
    /// validates the new text.
    /// </summary>
    private void SourceChanged()
    {
        // Programmatic entry updates set updatingSource first. Without this guard,
        // SetSelectedSource's own set_text would re-enter here.
        if (updatingSource || busy) return;
        selectedSource = Text(sourceEntry).Trim();
        validatedReceipt = null;
        SetStatus(selectedSource.Length == 0 ? "Select the folder containing original Arena files." : "Press Enter to validate, or click Browse.", "warning");
        RefreshActions();
    }

    private void SetSelectedSource(string value)
    {
        selectedSource = value.Trim();
        validatedReceipt = null;
        // gtk_entry_set_text emits "changed" synchronously, so the flag has to cover the call.
        updatingSource = true;
        Gtk.gtk_entry_set_text(sourceEntry, selectedSource);
        // Makes the entry editable and restores its normal style name, undoing the locked look
        // applied after a successful validation.
        Gtk.gtk_editable_set_editable(sourceEntry, true);
        Gtk.gtk_widget_set_name(sourceEntry, "arena-source");
        updatingSource = false;
        RefreshActions();
    }

    /// <summary>
    /// Does nothing with an empty path or while another task runs. Otherwise it starts a background
    /// check that produces the receipt Play needs.
    /// </summary>
    private void ValidateSelectedSource()
    {
        if (busy || string.IsNullOrWhiteSpace(selectedSource)) return;
        busy = true;
        validatedReceipt = null;
        Gtk.gtk_progress_bar_set_fraction(progress, 0);
        Gtk.gtk_progress_bar_set_text(progress, "0%");
        SetStatus("0/? - Validating required original Arena files...", "warning");
        Append("Validating " + selectedSource);
        RefreshActions();
        // The worker gets a local copy, so later changes to selectedSource cannot change the path
        // being validated.
        string selected = selectedSource;
        Task.Run(() => DirectSourcePreparation.ValidateCurrentSourceSession(selected, packageRoot, (completed, expected, identity) =>
        {
            // Integer percentage of checks done, such as 3 of 8 giving 300/8 = 37. A zero or
            // negative expected count shows 0% instead of dividing by zero.
            int percent = expected <= 0 ? 0 : Math.Clamp(completed * 100 / expected, 0, 100);
            QueueUi(() =>
            {
                Gtk.gtk_progress_bar_set_fraction(progress, percent / 100d);
                Gtk.gtk_progress_bar_set_text(progress, percent + "%");
                SetStatus($"{completed}/{expected} ({percent}%) - Validating required original Arena files...", "warning");
            });
        })).ContinueWith(task => QueueUi(() =>
        {
            busy = false;
            // Fails when the task faulted, the report is not "PASS", or no receipt came back.
            if (!task.IsCompletedSuccessfully || task.Result.Report.Result != "PASS" || task.Result.Receipt is null)
            {
                // A faulted task supplies its innermost exception message, so task.Result is not
                // read. Otherwise the report's error is used, then a fixed fallback.
                string detail = task.Exception?.GetBaseException().Message ?? task.Result.Report.Error ?? "Original Arena files were not accepted.";
                Append(detail);
                SetStatus(UserMessage(detail), "failure");
                RefreshActions();
                return;
            }
            validatedReceipt = task.Result.Receipt;
            // Passes the receipt's source root, not the entry text, to Program.SaveSource.
            Program.SaveSource(validatedReceipt.SourceRoot);
            // Shows a confirmation instead of the path and locks the entry. selectedSource keeps
            // the path because the changed handler is muted.
            updatingSource = true;
            Gtk.gtk_entry_set_text(sourceEntry, "Original files validated");
            Gtk.gtk_editable_set_editable(sourceEntry, false);
            // The new name switches the entry to the "#arena-source-valid" CSS rule.
            Gtk.gtk_widget_set_name(sourceEntry, "arena-source-valid");
            updatingSource = false;
            // The final counts come from the report rather than the last progress callback, so the
            // status shows the validator's own totals.
            int completedChecks = task.Result.Report.ValidationChecksCompleted;
            int expectedChecks = task.Result.Report.ValidationChecksExpected;
            Gtk.gtk_progress_bar_set_fraction(progress, 1);
            Gtk.gtk_progress_bar_set_text(progress, "100%");
            SetStatus($"{completedChecks}/{expectedChecks} - Original files validated. Click Play.", "success");
            Append("Original Arena files validated.");
            RefreshActions();
        }));
    }

    private void Play()
    {
        // Repeats the same readiness test as RefreshActions, so a stale click after the path
        // changes does nothing.
        if (busy || validatedReceipt is null || !validatedReceipt.MatchesSelectedSource(selectedSource)) return;
        // The receipt is captured locally because the worker reads it off the GTK thread.
        var receipt = validatedReceipt;
        busy = true;
        SetStatus("Opening the secure on-demand game session...", "warning");
        RefreshActions();
        _ = Task.Run(() =>
        {
            string invalid;
            // A quick recheck of the selected source against the receipt before preparing. Its
            // failure text becomes the exception message shown to the user.
            if (!receipt.TryRecheckFast(packageRoot, selectedSource, out invalid))
            {
                throw new InvalidDataException(invalid);
            }
            // Preparation progress reaches the UI through QueueUi. The percent is clamped, so a
            // value of 120 shows as 100 and is styled as success.
            var report = DirectSourcePreparation.Prepare(receipt, packageRoot, (percent, phase, detail) => QueueUi(() =>
            {
                int clamped = Math.Clamp(percent, 0, 100);
                Gtk.gtk_progress_bar_set_fraction(progress, clamped / 100d);
                Gtk.gtk_progress_bar_set_text(progress, clamped + "%");
                SetStatus($"{clamped}% - {phase}", clamped == 100 ? "success" : "warning");
                Append($"{clamped}% - {phase}: {detail}");
            }));
            // A non-PASS report and a failed launch both fault the task, so failure is handled in
            // one place in the continuation.
            if (report.Result != "PASS") throw new InvalidDataException(report.Error ?? "The secure on-demand game session could not be prepared.");
            DirectSourcePreparation.LaunchGame(packageRoot, receipt);
        }).ContinueWith(task => QueueUi(() =>
        {
            // busy is cleared only on failure. After a successful launch the controls stay
            // disabled while the main loop ends.
            if (!task.IsCompletedSuccessfully)
            {
                busy = false;
                string detail = task.Exception?.GetBaseException().Message ?? "The secure on-demand game session could not be prepared.";
                Append(detail);
                SetStatus(UserMessage(detail), "failure");
                // Unlike a validation failure, a launch failure also opens a modal error dialog.
                ShowError(UserMessage(detail));
                RefreshActions();
                return;
            }
            launchStarted = true;
            SetStatus("Original files validated. Starting Arena Rebuilt...", "success");
            // Quitting the loop returns control to Run with launchStarted set; the window is not
            // destroyed here.
            Gtk.gtk_main_quit();
        }));
    }

    /// <summary>
    /// Must be called after every change to busy, selectedSource or validatedReceipt, because
    /// widget sensitivity is not bound to them.
    /// </summary>
    private void RefreshActions()
    {
        Gtk.gtk_widget_set_sensitive(browseButton, !busy);
        Gtk.gtk_widget_set_sensitive(sourceEntry, !busy);
        // Play needs all three: idle, validated, and a receipt that still matches the current
        // path.
        bool ready = !busy && validatedReceipt is not null && validatedReceipt.MatchesSelectedSource(selectedSource);
        Gtk.gtk_widget_set_sensitive(playButton, ready);
    }

    private void SetStatus(string value, string state)
    {
        Gtk.gtk_label_set_text(statusLabel, value);
        // The widget name picks one of the "#arena-status-warning", "-success" or "-failure" CSS
        // rules, so state must be one of those three words.
        Gtk.gtk_widget_set_name(statusLabel, "arena-status-" + state);
    }

    private void Append(string value)
    {
        // Prefixes a local-time stamp and ends with a newline, giving one log line per call.
        string line = $"[{DateTimeOffset.Now:HH:mm:ss}] {value}\n";
        // Length -1 makes GTK take the string up to its terminator. Text is inserted at the
        // buffer's cursor, which insertions leave at the end.
        Gtk.gtk_text_buffer_insert_at_cursor(detailsBuffer, line, -1);
    }

    private void ShowError(string message)
    {
        // Modal error dialog with a Close button. Passing the message as the "%s" argument keeps
        // any percent signs in it from being read as format codes.
        nint dialog = Gtk.gtk_message_dialog_new(window, 1, 3, 2, "%s", message);
        Gtk.gtk_window_set_title(dialog, Title);
        // Blocks until the user closes the dialog; queued UI work still runs in the nested loop.
        Gtk.gtk_dialog_run(dialog);
        Gtk.gtk_widget_destroy(dialog);
    }

    /// <summary>
    /// Maps an internal error text to a sentence for users by case-insensitive substring tests. A
    /// null detail fails every test and gets the generic message.
    /// </summary>
    private static string UserMessage(string detail)
    {
        // Tested first because this code also contains "AUDIO", which would otherwise match the
        // session-failure branch below.
        if (detail?.Contains("DIRECT_SOURCE_AUDIO_FILES_MODIFIED", StringComparison.OrdinalIgnoreCase) == true)
            return "Modified original Arena voice files were detected. Restore the clean .VOC files "
                + "from Steam, GOG, or UESP and validate again. GLOBAL.BSA is valid.";
        // Any of these keywords means the source was accepted but the later session step failed;
        // for example "STAGING_WRITE_FAILED" lands here.
        if (detail?.Contains("CACHE", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("PYTHON", StringComparison.OrdinalIgnoreCase) == true
            || detail?.Contains("AUDIO", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("STAGING", StringComparison.OrdinalIgnoreCase) == true
            || detail?.Contains("ON_DEMAND", StringComparison.OrdinalIgnoreCase) == true || detail?.Contains("RUNTIME", StringComparison.OrdinalIgnoreCase) == true)
            return "Your original Arena files were accepted, but Arena Rebuilt could not open its secure on-demand session. The original files were not changed.";
        return "Arena game files were not accepted. Select an unmodified supported Arena installation and try again.";
    }


    /// <summary>
    /// Safe to call from any thread: the queue is concurrent and no widget is touched until PumpUi
    /// runs the action.
    /// </summary>
    private void QueueUi(Action action) => uiActions.Enqueue(action);

    /// <summary>
    /// Runs on the GTK thread from the timeout. It also runs actions enqueued during the drain, and
    /// returning true keeps the timer.
    /// </summary>
    private bool PumpUi()
    {
        while (uiActions.TryDequeue(out var action)) action();
        return true;
    }

    /// <summary>
    /// Registers with no user data and no destroy notifier. The delegate stays in callbacks for the
    /// window's lifetime, so the native pointer stays valid.
    /// </summary>
    private void Connect(nint widget, string signal, Gtk.SignalCallback callback)
    {
        callbacks.Add(callback);
        _ = Gtk.g_signal_connect_data(widget, signal, callback, IntPtr.Zero, IntPtr.Zero, 0);
    }

    /// <summary>
    /// GTK owns the returned buffer, so it is copied and not freed.
    /// </summary>
    private static string Text(nint entry) => Marshal.PtrToStringUTF8(Gtk.gtk_entry_get_text(entry)) ?? string.Empty;

    /// <summary>
    /// Each "#name" selector matches a name set with gtk_widget_set_name, so renaming a widget
    /// restyles it.
    /// </summary>
    private static void ApplyStyle()
    {
        nint provider = Gtk.gtk_css_provider_new();
        Gtk.gtk_css_provider_load_from_data(provider, """
#arena-window { background: #14181c; color: #eee8d6; }
#arena-title { color: #ddae4e; font-family: Georgia, serif; font-size: 25pt; font-weight: bold; }
#arena-explanation { color: #c2c6ca; font-family: Georgia, serif; font-size: 10pt; }
#arena-source-label { color: #ddae4e; font-family: Georgia, serif; font-size: 9pt; font-weight: bold; }
#arena-source { background: #22272c; color: #f5f5f5; border: 1px solid #555f66; }
#arena-source-valid { background: #1c3e2b; color: #5bc678; border: 1px solid #5bc678; }
#arena-status-warning { color: #ddae4e; font-family: Georgia, serif; }
#arena-status-success { color: #5bc678; font-family: Georgia, serif; }
#arena-status-failure { color: #e95f58; font-family: Georgia, serif; }
button { background: #313940; color: #f5f5f5; border: 1px solid #555f66; font-family: Georgia, serif; font-weight: bold; padding: 8px; }
#arena-play { background: #8b1f19; border: 1px solid #ddae4e; }
#arena-details { background: #1b1f24; color: #a4abb0; font-family: monospace; }
progressbar trough { background: #22272c; }
progressbar progress { background: #8b1f19; }
""", -1, IntPtr.Zero);
        // Priority 600 is GTK's application level, above theme rules, and the provider is added to
        // the whole default screen.
        Gtk.gtk_style_context_add_provider_for_screen(Gtk.gdk_screen_get_default(), provider, 600);
    }

    /// <summary>
    /// P/Invoke bindings to the GTK 3, GDK, GObject and GLib shared libraries by soname. All calls
    /// are made from the GTK thread.
    /// </summary>
    private static class Gtk
    {
        [DllImport("libgtk-3.so.0")] internal static extern bool gtk_init_check(ref int argc, ref nint argv);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_window_new(int type);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_window_set_title(nint window, string title);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_window_set_default_size(nint window, int width, int height);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_window_set_position(nint window, int position);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_box_new(int orientation, int spacing);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_box_pack_start(nint box, nint child, bool expand, bool fill, uint padding);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_box_pack_end(nint box, nint child, bool expand, bool fill, uint padding);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_container_add(nint container, nint widget);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_container_set_border_width(nint container, uint width);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_label_new(string text);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_label_set_text(nint label, string text);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_label_set_xalign(nint label, float xalign);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_label_set_line_wrap(nint label, bool wrap);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_entry_new();
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_entry_set_text(nint entry, string text);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_entry_get_text(nint entry);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_editable_set_editable(nint editable, bool editableState);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_button_new_with_label(string label);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_progress_bar_new();
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_progress_bar_set_fraction(nint bar, double fraction);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_progress_bar_set_show_text(nint bar, bool showText);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_progress_bar_set_text(nint bar, string text);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_text_view_new();
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_text_view_get_buffer(nint view);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_text_view_set_editable(nint view, bool editable);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_text_view_set_cursor_visible(nint view, bool visible);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_text_buffer_insert_at_cursor(nint buffer, string text, int length);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_scrolled_window_new(nint horizontal, nint vertical);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_file_chooser_dialog_new(string title, nint parent, int action, nint terminator);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_dialog_add_button(nint dialog, string text, int responseId);
        [DllImport("libgtk-3.so.0")] internal static extern bool gtk_file_chooser_set_filename(nint chooser, string filename);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_file_chooser_get_filename(nint chooser);
        [DllImport("libgtk-3.so.0")] internal static extern int gtk_dialog_run(nint dialog);
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_message_dialog_new(nint parent, int flags, int type, int buttons, string format, string message);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_widget_set_name(nint widget, string name);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_widget_set_size_request(nint widget, int width, int height);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_widget_set_hexpand(nint widget, bool expand);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_widget_set_vexpand(nint widget, bool expand);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_widget_set_sensitive(nint widget, bool sensitive);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_widget_show_all(nint widget);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_widget_destroy(nint widget);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_main();
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_main_quit();
        [DllImport("libgtk-3.so.0")] internal static extern nint gtk_css_provider_new();
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_css_provider_load_from_data(nint provider, string data, nint length, nint error);
        [DllImport("libgtk-3.so.0")] internal static extern void gtk_style_context_add_provider_for_screen(nint screen, nint provider, uint priority);
        [DllImport("libgdk-3.so.0")] internal static extern nint gdk_screen_get_default();
        /// <summary>
        /// Returns the handler id, which callers discard because handlers are never disconnected.
        /// </summary>
        [DllImport("libgobject-2.0.so.0")] internal static extern ulong g_signal_connect_data(nint instance, string signal, SignalCallback handler, nint data, nint destroyData, int flags);
        [DllImport("libglib-2.0.so.0")] internal static extern uint g_timeout_add(uint interval, TimeoutCallback function, nint data);
        [DllImport("libglib-2.0.so.0")] internal static extern void g_free(nint memory);
        /// <summary>
        /// Matches the two-argument signature of the signals connected here ("destroy", "clicked",
        /// "changed", "activate").
        /// </summary>
        internal delegate void SignalCallback(nint widget, nint data);
        /// <summary>
        /// Returning false would remove the timeout from the main loop.
        /// </summary>
        internal delegate bool TimeoutCallback(nint data);
    }
}
