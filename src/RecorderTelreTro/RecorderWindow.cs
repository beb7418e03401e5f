/*
 * Hosts a local web page in WebView2 and serves as its backend. The page posts JSON actions,
 * HandleMessage applies them to the window's fields, and Send pushes back a full snapshot of state
 * after each change. A recording runs from StartRecording through the repeating RecordingTick to
 * StopRecording, which hands the call to Analyze. Analyze transcribes and then coaches through
 * AnalysisBackend, saving the call through CallStore at each step. When the app is installed with
 * an update source, updates are checked every three hours, downloaded, verified and applied only
 * while CanRelaunch holds.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Velopack;
using Velopack.Locators;

namespace RecorderTelreTro;

internal sealed class RecorderWindow : Form
{
    /// <summary>
    /// Only navigation to this exact address is allowed, and messages from any other source are
    /// dropped, so the page must be loaded from here.
    /// </summary>
    const string Entry = "https://recorder-ui.example/index.html";
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Drives RecordingTick about every 0.7 s; StartRecording starts it and StopRecording stops it.
    /// </summary>
    readonly System.Windows.Forms.Timer tick = new() { Interval = 700 };
    readonly List<Call> calls;
    /// <summary>
    /// 3 × 60 × 60 × 1000 = 10,800,000 ms, or three hours; Setup starts it only when an update
    /// manager exists.
    /// </summary>
    readonly System.Windows.Forms.Timer checkPeriod = new() { Interval = 3 * 60 * 60 * 1000 };
    /// <summary>
    /// Null unless an update source is configured and the app is installed, and then every update
    /// path returns early.
    /// </summary>
    readonly UpdateManager? updates;
    readonly CallStore store = new();
    /// <summary>
    /// Ids of calls with an analysis under way. Add doubles as the guard against analysing one call
    /// twice, and a non-empty set blocks trash, updates and closing by the user.
    /// </summary>
    readonly HashSet<Guid> inAnalysis = [];
    List<CaptureTarget> targets = [];
    List<Microphone> microphones = [];
    UpdateInfo? nextUpdate;
    ServerConfig config;
    WindowsCapture? capture;
    Call? active;
    Guid? selected;
    /// <summary>
    /// Process id of the chosen capture source, where 0 means none; RefreshSources and the choose
    /// action keep it among the listed targets.
    /// </summary>
    int target;
    string microphone = "";
    /// <summary>
    /// Phase moves idle → starting → recording → stopping → idle, and most actions are gated on it.
    /// </summary>
    string phase = "idle", notice = "", settingsStatus = "";
    bool video, ready, updateBusy, closingForUpdate;
    /// <summary>
    /// True only when nothing is recording and no analysis runs.
    /// </summary>
    bool CanRelaunch => phase == "idle" && inAnalysis.Count == 0;

    public RecorderWindow()
    {
        Text = "Recorder TelreTro";
        Width = 1120;
        Height = 760;
        MinimumSize = new Size(810, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Controls.Add(web);
        calls = store.Load();
        selected = calls.FirstOrDefault()?.Id;
        config = store.LoadConfig();
        // A call still marked transcribing or coaching at load was cut off in an earlier run, so
        // it is marked failed and saved, which lets the user start its analysis again.
        foreach (var call in calls.Where(call => call.Phase is "transcribing" or "coaching"))
        {
            call.Phase = "failed";
            call.Error = "Analyse interrompue. Tu peux la reprendre.";
            store.Save(call);
        }
        var source = UpdateConfig.Load();
        if (source is not null)
        {
            var manager = new UpdateManager(new SignedUpdateSource(source));
            if (manager.IsInstalled)
            {
                updates = manager;
            }
        }
        // WebView2 setup waits for the first Shown event; the timers' handlers are async lambdas
        // that are not awaited by the timers.
        Shown += async (_, _) => await Setup();
        FormClosing += HandleClose;
        tick.Tick += async (_, _) => await RecordingTick();
        checkPeriod.Tick += async (_, _) => await CheckUpdates(false);
        FormClosed += (_, _) =>
        {
            tick.Dispose();
            checkPeriod.Dispose();
        };
    }

    async Task Setup()
    {
        try
        {
            // The browser's user data folder goes under the store's root, beside the saved calls.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(store.Root, "Interface"));
            await web.EnsureCoreWebView2Async(environment);
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Serves the "ui" folder next to the executable under the entry host; Deny refuses
            // access to those files from other origins.
            core.SetVirtualHostNameToFolderMapping("recorder-ui.example", Path.Combine(AppContext.BaseDirectory, "ui"), CoreWebView2HostResourceAccessKind.Deny);
            // Together with the next three lines this refuses any other top-level address, all
            // frame navigation, new windows and every permission request, so the view stays on the
            // bundled page.
            core.NavigationStarting += (_, args) => args.Cancel = args.Uri != Entry;
            core.FrameNavigationStarting += (_, args) => args.Cancel = true;
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += HandleMessage;
            // Sources are listed before loading so the first snapshot after "ready" already
            // carries them.
            RefreshSources();
            core.Navigate(Entry);
            if (updates is not null)
            {
                checkPeriod.Start();
                // The first check starts at once without being awaited; the timer repeats it
                // afterwards.
                _ = CheckUpdates(false);
            }
        }
        catch (Exception error)
        {
            // Any failure during setup shows the error and closes the window.
            MessageBox.Show(this, "Impossible d’ouvrir Recorder. Vérifie que Microsoft Edge WebView2 est installé.\n\n" + error.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    void RefreshSources()
    {
        targets = WindowsCapture.Targets();
        microphones = WindowsCapture.Microphones();
        // If the chosen process has gone, falls back to the first target whose name contains
        // WhatsApp, else 0; for example, with process 4120 closed and WhatsApp running as 5300,
        // target becomes 5300.
        if (!targets.Any(item => item.ProcessId == target))
        {
            target = targets.FirstOrDefault(item => item.Name.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase))?.ProcessId ?? 0;
        }
        if (!microphones.Any(item => item.Id == microphone))
        {
            microphone = "";
        }
    }

    /// <summary>
    /// An async void event handler: every exception inside the try becomes the notice, and Send
    /// runs after each message whatever its outcome, so the page always sees the resulting state.
    /// </summary>
    async void HandleMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (e.Source != Entry)
        {
            return;
        }
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var fields = document.RootElement;
            // Missing or non-string fields read as "", and flag is true only for a JSON true.
            string text(string key) => fields.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
            bool flag(string key) => fields.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
            // An unknown or malformed id gives null, and then every case guarded on call is
            // skipped.
            var call = Guid.TryParse(text("id"), out var parsedId) ? calls.Find(item => item.Id == parsedId) : null;
            // The when guards turn unfitting actions into no-ops: start only when idle, stop only
            // while recording, and the call being recorded can't be renamed, analysed, trashed,
            // exported or opened.
            switch (text("action"))
            {
                case "ready":
                    ready = true;
                    break;
                case "refresh" when phase == "idle":
                    RefreshSources();
                    break;
                case "choose" when phase == "idle":
                    // A target is kept only if it parses and is still listed, otherwise 0; an
                    // unknown microphone id becomes "".
                    target = int.TryParse(text("target"), out var selectedTarget) && targets.Any(item => item.ProcessId == selectedTarget) ? selectedTarget : 0;
                    var mic = text("microphone");
                    microphone = microphones.Any(item => item.Id == mic) ? mic : "";
                    video = flag("video");
                    break;
                case "start" when phase == "idle":
                    await StartRecording();
                    break;
                case "stop" when phase == "recording":
                    await StopRecording();
                    break;
                case "select" when call is not null:
                    selected = call.Id;
                    break;
                case "rename" when call is not null && call != active:
                    var contact = text("contact").Trim();
                    // Trimmed, then cut to 160 characters; a 200-character name keeps its first
                    // 160.
                    call.Contact = contact[..Math.Min(160, contact.Length)];
                    store.Save(call);
                    break;
                case "analyze" when call is not null && call != active:
                    await Analyze(call);
                    break;
                case "trash" when call is not null && call != active && !inAnalysis.Contains(call.Id):
                    store.Trash(call.Id);
                    calls.Remove(call);
                    // If the trashed call was selected, selection moves to the first remaining
                    // call, or null when none remain.
                    if (selected == call.Id)
                    {
                        selected = calls.FirstOrDefault()?.Id;
                    }
                    break;
                case "export" when call?.Transcript is not null && call != active:
                    Export(call);
                    break;
                case "openFile" when call is not null && call != active:
                    OpenTrack(call, text("file"));
                    break;
                case "saveSettings" or "checkConnection":
                    var token = text("token");
                    // The token is emptied when clearToken is set, kept from the stored config
                    // when the field is empty, and replaced otherwise; checkConnection tests these
                    // settings without saving them.
                    var next = new ServerConfig(text("endpoint"), flag("clearToken") ? "" : token.Length == 0 ? config.Token : token);
                    await Configure(next, text("action") == "checkConnection");
                    break;
                // Applies an update already downloaded; otherwise starts a check that reports its
                // outcome.
                case "update" when CanRelaunch:
                    if (nextUpdate is not null)
                    {
                        await ApplyUpdate();
                    }
                    else
                    {
                        await CheckUpdates(true);
                    }
                    break;
            }
        }
        catch (Exception error)
        {
            notice = error.Message;
        }
        Send();
    }

    void Send()
    {
        // Nothing is sent until the page has reported ready, after disposal, or while the view is
        // on another address.
        if (!ready || IsDisposed || web.Source?.AbsoluteUri != Entry)
        {
            return;
        }
        var levels = capture?.Levels;
        // Only the selected call carries its transcript and insights, the rest send null; the file
        // flags are read from disk on every snapshot, and levels are null when no capture runs.
        web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            calls = calls.Select(call => new
            {
                call.Id,
                call.Contact,
                call.Platform,
                call.StartedAt,
                call.DurationMs,
                call.Phase,
                call.Warning,
                call.Error,
                Transcript = call.Id == selected ? call.Transcript : null,
                Insights = call.Id == selected ? call.Insights : null,
                Active = call == active,
                Busy = inAnalysis.Contains(call.Id),
                HasCloser = CallStore.HasFile(store.Track(call.Id, "closer")),
                HasClient = CallStore.HasFile(store.Track(call.Id, "client")),
                HasVideo = CallStore.HasFile(store.Movie(call.Id))
            }),
            selected,
            phase,
            notice,
            target = target == 0 ? "" : target.ToString(),
            microphone,
            video,
            targets = targets.Select(item => new { value = item.ProcessId.ToString(), label = item.Name }),
            microphones,
            activeStartedAt = active?.StartedAt,
            levels = levels is null ? null : new { closer = levels.Value.Closer, client = levels.Value.Client },
            config.Endpoint,
            settingsStatus,
            privacy = false,
            hasActiveAnalysis = inAnalysis.Count > 0,
            canCheckForUpdates = updates is not null,
            checkingForUpdates = updateBusy,
            updateReady = nextUpdate is not null
        }, CallStore.Json));
    }

    async Task StartRecording()
    {
        // Sources are scanned again so a closed application is caught before capture starts.
        RefreshSources();
        var choice = targets.Find(item => item.ProcessId == target);
        if (choice is null)
        {
            notice = "Ouvre WhatsApp, puis choisis l’application dans Source d’appel.";
            return;
        }
        phase = "starting";
        notice = "";
        // The starting phase is shown before the capture is awaited.
        Send();
        var call = new Call { Platform = choice.Name };
        var session = new WindowsCapture();
        try
        {
            // The call is saved before capture starts, so it persists even if Start fails.
            store.Save(call);
            await session.Start(choice, microphone, call, store, video);
            // Capture, active call, selection and phase are set only once Start has succeeded.
            capture = session;
            active = call;
            calls.Insert(0, call);
            selected = call.Id;
            phase = "recording";
            Text = "● Enregistrement · Recorder TelreTro";
            tick.Start();
            if (call.Warning is not null)
            {
                notice = call.Warning;
            }
        }
        catch (Exception error)
        {
            phase = "idle";
            // On failure the call is still listed first, as saved, with the error as its warning.
            call.Phase = "saved";
            call.Warning = error.Message;
            store.Save(call);
            calls.Insert(0, call);
            selected = call.Id;
            notice = "Impossible de démarrer la capture. " + error.Message;
        }
    }

    async Task RecordingTick()
    {
        if (phase != "recording" || active is null)
        {
            return;
        }
        // Each tick either stops on an interrupted audio track, stops once two hours have elapsed
        // since the start, or else refreshes the page with the current levels.
        if (capture?.AudioInterrupted == true)
        {
            await StopRecording("Une piste audio s’est interrompue.");
        }
        else if (DateTimeOffset.Now - active.StartedAt >= TimeSpan.FromHours(2))
        {
            await StopRecording("Limite de deux heures atteinte.");
        }
        else
        {
            Send();
        }
    }

    async Task StopRecording(string? reason = null)
    {
        // Returns unless both a call and a capture are active.
        if (active is not { } call || capture is not { } session)
        {
            return;
        }
        phase = "stopping";
        tick.Stop();
        Send();
        // Duration is taken before the capture's stop is awaited and clamped at 0; a call started
        // 95 s ago gets 95000.
        call.DurationMs = Math.Max(0, (int)(DateTimeOffset.Now - call.StartedAt).TotalMilliseconds);
        try
        {
            var result = await session.Stop();
            call.Offsets = result.Offsets;
            // Joins the existing warning, the capture's warning and the reason with newlines,
            // dropping null and empty ones: null, "x" and "y" give "x\ny".
            call.Warning = string.Join("\n", new[] { call.Warning, result.Warning, reason }.Where(item => !string.IsNullOrEmpty(item)));
        }
        finally
        {
            // Runs even if Stop throws, so the window returns to idle; the exception then
            // propagates and Analyze is not reached.
            active = null;
            capture = null;
            phase = "idle";
            call.Phase = "saved";
            Text = "Recorder TelreTro";
            store.Save(call);
        }
        await Analyze(call);
    }

    async Task Analyze(Call call)
    {
        // Returns when insights already exist or when an analysis of this call is already under
        // way.
        if (call.Insights is not null || !inAnalysis.Add(call.Id))
        {
            return;
        }
        var backend = new AnalysisBackend(config);
        try
        {
            call.Error = null;
            // An existing transcript with segments is reused, so a retry after a coaching failure
            // redoes only coaching.
            if (!HasTranscript(call))
            {
                // The phase is saved before each remote step, so a run cut off midway is marked
                // failed at the next launch.
                call.Phase = "transcribing";
                store.Save(call);
                Send();
                call.Transcript = await backend.Transcribe(call, store);
            }
            if (!HasTranscript(call))
            {
                throw new InvalidOperationException("Aucune parole reconnue. Vérifie les pistes audio.");
            }
            call.Phase = "coaching";
            store.Save(call);
            Send();
            // The transcript is non-null here because HasTranscript passed.
            call.Insights = await backend.Coach(call.Transcript!);
            call.Phase = "ready";
        }
        catch (Exception error)
        {
            call.Phase = "failed";
            call.Error = error.Message;
        }
        finally
        {
            // Whatever the outcome, the id is released and the call saved and sent.
            inAnalysis.Remove(call.Id);
            store.Save(call);
            Send();
        }
    }

    /// <summary>
    /// True only for a "segments" array with at least one element; a missing transcript or field,
    /// or a non-array, gives false.
    /// </summary>
    static bool HasTranscript(Call call) => (call.Transcript?["segments"] as JsonArray)?.Count > 0;

    async Task Configure(ServerConfig settings, bool test)
    {
        try
        {
            // The test checks the given settings without saving them, and reports success only if
            // Check returns normally.
            if (test)
            {
                settingsStatus = "Connexion…";
                Send();
                await new AnalysisBackend(settings).Check();
                settingsStatus = "Serveur connecté.";
                return;
            }
            // Saved first, then used for later analyses.
            store.SaveConfig(settings);
            config = settings;
            settingsStatus = "Réglages enregistrés.";
        }
        catch (Exception error)
        {
            settingsStatus = error.Message;
        }
    }

    async Task CheckUpdates(bool manual)
    {
        // One check at a time, and none once an update is waiting.
        if (updates is null || updateBusy || nextUpdate is not null)
        {
            return;
        }
        updateBusy = true;
        // Automatic checks stay silent unless an update is found; manual checks report every
        // outcome, including a caught exception.
        if (manual)
        {
            settingsStatus = "Recherche de mise à jour…";
        }
        Send();
        try
        {
            var candidate = await updates.CheckForUpdatesAsync();
            if (candidate is not null)
            {
                await updates.DownloadUpdatesAsync(candidate);
                nextUpdate = candidate;
                settingsStatus = "Une mise à jour est prête.";
                notice = settingsStatus;
            }
            else if (manual)
            {
                settingsStatus = "Recorder est à jour.";
            }
        }
        catch
        {
            if (manual)
            {
                settingsStatus = "Canal de mise à jour indisponible ou signature invalide.";
            }
        }
        finally
        {
            updateBusy = false;
            Send();
        }
    }

    async Task ApplyUpdate()
    {
        if (updates is null || nextUpdate is not { } update || !CanRelaunch || updateBusy)
        {
            return;
        }
        var asset = update.TargetFullRelease;
        updateBusy = true;
        Send();
        try
        {
            // Verification of the downloaded package runs on a worker thread; a failed check
            // discards the update, so the next update action searches again.
            var verified = await Task.Run(() => SignedUpdateSource.VerifyLocal(asset, VelopackLocator.Current.PackagesDir));
            if (!verified)
            {
                nextUpdate = null;
                settingsStatus = "Le fichier de mise à jour est invalide. Relance la recherche.";
                return;
            }
            // Checked again after the await because a recording or analysis may have begun during
            // verification.
            if (!CanRelaunch)
            {
                return;
            }
            updates.WaitExitThenApplyUpdates(asset, restart: true);
            // Set so HandleClose lets this close through.
            closingForUpdate = true;
            Close();
        }
        finally
        {
            updateBusy = false;
            Send();
        }
    }

    void HandleClose(object? sender, FormClosingEventArgs e)
    {
        // Only closes started by the user are cancelled while busy; closes for any other reason go
        // ahead.
        if (!closingForUpdate && !CanRelaunch && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            notice = "Attends la fin de l’enregistrement ou de l’analyse avant de quitter.";
            Send();
        }
    }

    void Export(Call call)
    {
        // The name uses the Guid's first 8 characters, such as appel-3f2a9c1e.json, and the file
        // holds the whole call.
        using var dialog = new SaveFileDialog
        {
            FileName = "appel-" + call.Id.ToString()[..8] + ".json",
            Filter = "Fichier JSON (*.json)|*.json"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(call, CallStore.Json));
        }
    }

    void OpenTrack(Call call, string kind)
    {
        // Only closer, client and video map to paths; any other kind gives null and nothing opens.
        var file = kind switch
        {
            "closer" or "client" => store.Track(call.Id, kind),
            "video" => store.Movie(call.Id),
            _ => null
        };
        if (file is not null && CallStore.HasFile(file))
        {
            // An existing file is opened through the shell with its associated application.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
    }
}
