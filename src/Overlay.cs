/*
 * Draws the monitor's Unity IMGUI interface. It has a full control panel with four tabs, a movable
 * live overlay window, a one-line status banner shown while a timed test runs, and a short toast
 * message. OnGUI runs once per IMGUI event. On a Layout event, at most every 0.5 or 1 s, it calls
 * Refresh, which copies figures from the plugin's current capture into cached strings and row
 * lists (_rows, _header, _captureLine, _net, _expandedRows). The drawing methods then only read
 * those caches. Panel buttons write config entries and call plugin methods to start or stop tests.
 * Changing tab, filter, sort or expanded row sets _nextRefresh to 0, so the next Layout pass
 * recomputes at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>
    /// Holds all UI state for the panel and the overlay: window rects, scroll positions, tab and
    /// run selections, cached display text, and the styles and textures built on first draw.
    /// </summary>
    internal sealed class Overlay
    {
        /// <summary>
        /// Source of everything shown: config entries, the current capture, the mod registry, load
        /// and memory trackers, and the start and stop actions that the buttons call.
        /// </summary>
        private readonly Plugin _plugin;
        /// <summary>
        /// Panel position and size. An x and y of zero means "not placed yet", and OnGUI then
        /// centres the panel the first time it opens.
        /// </summary>
        private Rect _panel;
        /// <summary>
        /// Overlay window rect. It starts at the configured position, and OnGUI writes it back to
        /// config after the user drags it.
        /// </summary>
        private Rect _hud;
        private Tab _activeTab = Tab.Run;
        /// <summary>
        /// Read by OnGUI to choose between the full panel and the overlay or status line. It also
        /// changes the refresh interval and whether Refresh runs during a timed test.
        /// </summary>
        public bool PanelOpen;
        /// <summary>
        /// GUILayout.BeginScrollView returns the new scroll position, so each scrolling tab keeps
        /// its own field to hold it across frames.
        /// </summary>
        private Vector2 _scrollLive;
        private Vector2 _scrollResults;
        private Vector2 _scrollLoad;

        /// <summary>
        /// Panel tabs. DrawPanel sends any value other than Run, Live and LoadMemory to the Results
        /// tab.
        /// </summary>
        private enum Tab { Run, Live, Results, LoadMemory }
        /// <summary>
        /// Choice made with the cards on the Run tab. Objects, Play and Memory return early from
        /// DrawRunTab with their own start button, so they never reach the mode and settings rows.
        /// </summary>
        private enum RunKind { Suite, Single, Continuous, Play, Objects, Memory }
        /// <summary>
        /// Column that Refresh orders _rows by. Avg is the default branch of its switch.
        /// </summary>
        private enum SortBy { Avg, Peak, Calls, Capture }
        /// <summary>
        /// Selections on the Run tab. _mode is only used for Single and Continuous runs, since a
        /// suite picks its own modes.
        /// </summary>
        private RunKind _kind = RunKind.Suite;
        private CaptureMode _mode = CaptureMode.Timing;
        private SortBy _sort = SortBy.Avg;
        /// <summary>
        /// Which rows Refresh keeps: non-game entries, game entries, or both.
        /// </summary>
        private Filter _filter = Filter.Mods;

        private enum Filter { Mods, Game, All }

        // refreshed, not computed, while drawing
        private List<ModEntry> _rows = new List<ModEntry>();
        /// <summary>
        /// Row the user clicked open in the Live tab. Refresh keeps it in _rows even after it drops
        /// out of the top rows, so its method breakdown does not vanish while open.
        /// </summary>
        private ModEntry _expanded;
        /// <summary>
        /// Unscaled time of the next allowed refresh. Setting it to 0 makes the next Layout event
        /// refresh.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Preformatted rich-text lines filled by Refresh and StatusText, read by both the panel
        /// and the overlay.
        /// </summary>
        private string _header = "", _captureLine = "", _status = "", _net = "";

        /// <summary>
        /// Help text under the mode buttons. DrawRunTab indexes this with _mode directly, so each
        /// mode those buttons can select needs an entry here or the lookup throws.
        /// </summary>
        private static readonly Dictionary<CaptureMode, string> ModeHelp = new Dictionary<CaptureMode, string>
        {
            { CaptureMode.Baseline, "No hooks at all. The game's true speed with this monitor present: FPS, 1% lows, stutters, GC, draw calls. The reference everything else is compared to." },
            { CaptureMode.Timing, "CPU time of every mod and ~200 game systems, per frame. Answers: which mod costs the most frame time?" },
            { CaptureMode.Allocations, "Memory each mod and game system allocates per frame. Allocation causes garbage collection, the usual reason for regular stutters." },
            { CaptureMode.Trace, "Timing plus a complete call breakdown of every slow frame, saved as a flame graph (open at speedscope.app). Answers: what exactly happened in that stutter?" }
        };

        /// <summary>
        /// The overlay starts at the configured position. Its 600 x 200 size and the panel's 800 x
        /// 200 size are only starting values, because OnGUI resets width and height on each Repaint
        /// so the windows fit their content.
        /// </summary>
        public Overlay(Plugin plugin)
        {
            _plugin = plugin;
            _hud = new Rect(plugin.CfgPosX.Value, plugin.CfgPosY.Value, 600f, 200f);
            _panel = new Rect(0, 0, 800f, 200f);
        }

        /// <summary>
        /// Null while nothing is recording. Every drawing path that reads Cap.Stats is reached only
        /// after checking for that.
        /// </summary>
        private Capture Cap { get { return _plugin.Current; } }
        /// <summary>
        /// True only during an Allocations capture. It switches units, number formats, column
        /// headers and heat thresholds across the table and graph.
        /// </summary>
        private bool Alloc { get { return Cap != null && Cap.Mode == CaptureMode.Allocations; } }
        /// <summary>
        /// Falls back to "ms" when there is no capture, so headers built without one still read
        /// sensibly.
        /// </summary>
        private string Unit { get { return Cap?.Stats.Unit ?? "ms"; } }
        /// <summary>
        /// Heat colour thresholds are in ms. An allocation value is divided by 16 first, so 8 KB
        /// per frame maps to 0.5 and shows orange, like a 0.5 ms timing would.
        /// </summary>
        private float HeatScale { get { return Alloc ? AllocHeatScale : 1f; } }
        private const float AllocHeatScale = 16f;

        // ----------------------------------------------------------------- refresh

        public void Refresh()
        {
            // Status is recomputed before the null check, so the status text stays current even
            // when nothing is recording.
            _status = StatusText();
            Capture cap = Cap;
            // With no capture there is nothing to list. The rows and the header lines are emptied
            // and the method returns early.
            if (cap == null) { _rows.Clear(); _header = _captureLine = ""; return; }

            Stats s = cap.Stats;
            // Updates the rolling-window figures first. Every Window* value read below comes from
            // this call.
            s.RefreshWindow();

            // Keeps entries with calls either in the recent window or anywhere in the capture, so
            // an entry that went quiet still appears in the Capture column.
            IEnumerable<ModEntry> q = _plugin.Registry.Visible.Where(m => m.WindowCalls > 0 || m.TotCalls > 0);
            if (_filter == Filter.Mods) q = q.Where(m => !m.IsGame);
            else if (_filter == Filter.Game) q = q.Where(m => m.IsGame);

            // Sorts descending by the selected column: window average, window peak, calls per
            // frame, or capture total.
            switch (_sort)
            {
                case SortBy.Peak: q = q.OrderByDescending(m => m.WindowMax); break;
                case SortBy.Calls: q = q.OrderByDescending(m => m.WindowCallsPerFrame); break;
                case SortBy.Capture: q = q.OrderByDescending(m => m.TotSum); break;
                default: q = q.OrderByDescending(m => m.WindowAvg); break;
            }
            // Shows at least 3 rows even if the configured row count is lower. A setting of 0 or 1
            // still gives 3.
            _rows = q.Take(Math.Max(3, _plugin.CfgRows.Value)).ToList();
            // The expanded entry is appended after the top rows rather than inserted, so the
            // ranked order above it is not disturbed.
            if (_expanded != null && !_rows.Contains(_expanded)) _rows.Add(_expanded);

            // FPS comes from the window's average frame time: 16.7 ms gives 1000 / 16.7 ≈ 60 FPS.
            // A zero frame time shows 0 FPS instead of dividing by zero.
            float frameMs = s.WindowFrameAvg;
            // Baseline runs attach no hooks, so they have no mods-versus-game split and that part
            // of the header is left empty.
            string modsAndGame = cap.Mode == CaptureMode.Baseline ? ""
                : string.Format("   <b>mods {0:0.00} {1}</b>   <color=#7fb4ff>game {2:0.00} {1}</color>",
                    s.WindowModsAvg, Unit, s.WindowGameAvg);
            _header = string.Format("<b>{0:0} FPS</b>   frame {1:0.0} ms (worst {2:0.0}){3}",
                frameMs > 0 ? 1000f / frameMs : 0f, frameMs, s.WindowFrameMax, modsAndGame);
            // Recomputed on every refresh because the link figures change continuously. It comes
            // back empty when there is no connected server.
            _net = NetLine();
            // A label segment is added only when the capture label is not empty, to avoid a stray
            // separator.
            _captureLine = string.Format("capture {0} · {1}{2} · {3:0}s counted · {4} frames excluded",
                cap.Number, cap.Mode, cap.Label.Length > 0 ? " · " + cap.Label : "", cap.MeasuredSeconds, cap.Stats.TotExcluded);

            // The method breakdown is rebuilt on every refresh, and is only filled while a row is
            // expanded in a hooked mode.
            _expandedRows.Clear();
            if (_expanded != null && cap.Mode != CaptureMode.Baseline)
            {
                // At least 1, so per-frame averages never divide by zero early in a capture.
                long frames = Math.Max(1, s.TotFrames);
                // In timing modes, raw maxima are Stopwatch ticks, and this factor turns them into
                // microseconds. With a frequency of 10,000,000, one tick is 0.1 µs and 5000 ticks
                // show as 500 µs. In allocation mode the raw value is shown as it is, under a "max
                // B" header.
                double freqMul = Alloc ? 1.0 : 1e6 / System.Diagnostics.Stopwatch.Frequency;
                // Takes sources that belong to the expanded entry and have at least one call,
                // ranks them by accumulated self value, and keeps the heaviest 8. The Probe arrays
                // are indexed by each source's Id.
                var srcs = _plugin.Registry.Sources.Where(x => x != null && x.Mod == _expanded && Probe.SourceCalls[x.Id] > 0)
                    .OrderByDescending(x => Probe.SourceSelf[x.Id]).Take(8);
                foreach (SourceInfo src in srcs)
                {
                    // Negative accumulated self values are clamped to 0 before averaging.
                    double selfTicks = Math.Max(0, Probe.SourceSelf[src.Id]);
                    // The per-frame average is the raw total times the stats' ValuePerRaw factor,
                    // divided by counted frames, which puts it in the same unit as the table's Avg
                    // column.
                    double avg = selfTicks * s.ValuePerRaw / frames;
                    // Game sources and sources with no targets get no suffix. One target shows " →
                    // A". Three targets show " → A (+2)".
                    var targetSuffix = src.Kind == "Game" || src.Targets.Count == 0 ? "" : (src.Targets.Count == 1 ? " → " + src.Targets[0] : string.Format(" → {0} (+{1})", src.Targets[0], src.Targets.Count - 1));
                    // Stored as display strings: name, average per frame, calls per frame, and
                    // peak, matching the four columns of DrawExpanded.
                    _expandedRows.Add((src.Kind + " " + src.Name + targetSuffix,
                        avg.ToString(Alloc ? "0.00" : "0.000"),
                        ((double)Probe.SourceCalls[src.Id] / frames).ToString("0.0"),
                        (Probe.SourceMax[src.Id] * freqMul).ToString("0")));
                }
            }
        }

        /// <summary>
        /// Filled by Refresh and read by DrawExpanded, so formatting happens only on refresh and
        /// not on every IMGUI event.
        /// </summary>
        private readonly List<(string, string, string, string)> _expandedRows = new List<(string, string, string, string)>();

        // ------------------------------------------------------------------ drawing

        // Rebuilt only when the status text or the overlay setting changes.
        private GUIContent _statusLine;
        /// <summary>
        /// Inputs that the cached _statusLine was last built from. OnGUI compares against them to
        /// decide whether to rebuild it.
        /// </summary>
        private string _statusLineFrom;
        private bool _statusLineOverlay;

        /// <summary>
        /// Builds the one-line server summary. It is empty when there is no link or it is not
        /// connected, and callers skip drawing it in that case.
        /// </summary>
        private string NetLine()
        {
            ServerLink link = _plugin.Link;
            if (link == null || !link.Connected) return "";
            // Adds a red warning once the server has not replied for more than 1 s.
            string stall = link.Waiting > 1f ? string.Format("   <color=#ff5555>server not answering {0:0.0} s</color>", link.Waiting) : "";
            // The backlog is in KB and the limit is compared in bytes. With a limit of 1,048,576
            // the warning appears from about 921.6 KB.
            string backed = link.BacklogKb * 1024 >= link.BacklogLimit * 0.9 ? string.Format("   <color=#ffcc55>upload backed up {0:0} KB</color>", link.BacklogKb) : "";
            // A ping or server delay that is still NaN (not measured yet) shows as "?" instead of
            // "NaN".
            return "server: ping " + (float.IsNaN(link.NetPing) ? "?" : link.NetPing.ToString("0")) + " ms · server answers in "
                + (float.IsNaN(link.ServerDelay) ? "?" : link.ServerDelay.ToString("0"))
                + " ms · " + string.Format("↑{0:0.0} ↓{1:0.0} KB/s · {2} players · hitches {3}{4}{5}",
                    link.UpKbs, link.DownKbs, link.Players, link.Hitches, stall, backed);
        }

        /// <summary>
        /// Chooses the status line by priority: a running memory census wins; then, with no
        /// capture, a play recording's status or Idle; otherwise a hooking, warm-up or recording
        /// marker followed by what is running.
        /// </summary>
        private string StatusText()
        {
            Plugin p = _plugin;
            if (MemoryCensus.Running != null) return "<color=#ffcc55>● Memory census</color>   " + MemoryCensus.Running.Status;
            if (p.Current == null)
            {
                return p.Play != null ? "<color=#ffcc55>● " + p.Play.Status(p) + "</color>" : "<color=#aaaaaa>■ Idle</color> – not recording. Start a test in the Run tab.";
            }
            // Hooking wins over warm-up, and warm-up wins over recording, so the marker shows the
            // earliest stage that is still unfinished.
            string hook = p.Instrumenter.Pending > 0 ? string.Format("<color=#ffcc55>● Hooking {0} methods…</color>", p.Instrumenter.Pending)
                : p.WarmingUp ? string.Format("<color=#ffcc55>● Warming up {0:0}s</color> (not counted yet)", p.WarmupLeft)
                : "<color=#ff5555>● Recording</color>";
            // The activity part is chosen in this order: suite status, object-cost run, A/B run
            // with counted and target seconds, a play block, and otherwise a plain continuous
            // recording.
            string what = p.Suite != null ? p.Suite.Status(p)
                : ObjectCosts.Running != null ? ObjectCosts.Running.Status
                : p.Ab != null ? p.Ab.Status + " · " + p.Current.MeasuredSeconds.ToString("0") + "/" + p.Ab.Seconds.ToString("0") + "s"
                : (p.Play != null && p.Current.PlayBlock ? p.Play.Status(p) : p.Current.Mode + ", continuous · " + p.Current.MeasuredSeconds.ToString("0") + "s counted");
            return hook + "   " + what;
        }

        /// <summary>
        /// Runs once per IMGUI event. Data is refreshed only on Layout, the first pass of a frame,
        /// so the Layout and Repaint passes of one frame see the same rows, and GUILayout gets the
        /// same controls in both passes.
        /// </summary>
        public void OnGUI(bool timedTestRunning)
        {
            // Draws nothing until the instrumenter exists, since the status and panel read from
            // it.
            if (_plugin.Instrumenter == null) return;
            // Runs before any drawing so that styles exist and follow the configured font size.
            EnsureStyles();

            // Refreshes only on Layout, at most every 0.5 s while the panel or overlay shows and
            // every 1 s otherwise.
            if (Event.current.type == EventType.Layout && Time.unscaledTime >= _nextRefresh)
            {
                bool hud = _plugin.CfgOverlay.Value != OverlayMode.Off;
                _nextRefresh = Time.unscaledTime + ((PanelOpen || hud) ? 0.5f : 1f);
                // During a timed test with the panel closed, only the status line is visible, so
                // the full Refresh is skipped and only the status text is recomputed.
                if (PanelOpen || (hud && !timedTestRunning)) Refresh(); else _status = StatusText();
            }

            // Scale is clamped to 0.5–3 and applied through GUI.matrix, so every rect below is in
            // unscaled units. Screen sizes are divided by the scale: at 1920 px and scale 2, the
            // width is 960 units.
            float scale = Mathf.Clamp(_plugin.CfgScale.Value, 0.5f, 3f);
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            if (PanelOpen)
            {
                // Darkens the whole screen behind the panel.
                DrawRect(new Rect(0, 0, Screen.width / scale, Screen.height / scale), new Color(0, 0, 0, 0.45f));
                // Width and height are reset on Repaint so the next Layout pass sizes the window
                // to its content. A height of 0 lets it shrink again after switching to a shorter
                // tab.
                if (Event.current.type == EventType.Repaint) _panel.width = 800f;
                if (Event.current.type == EventType.Repaint) _panel.height = 0f; // recompute around content
                // First placement only: centred horizontally, and 8% of the screen height down but
                // at least 20 units.
                if (_panel.x == 0 && _panel.y == 0) { _panel.x = (Screen.width / scale - _panel.width) / 2f; _panel.y = Mathf.Max(20f, Screen.height / scale * 0.08f); }
                // The panel and the overlay use different fixed window ids, so IMGUI tracks them
                // as separate windows.
                _panel = GUILayout.Window(5066830, _panel, DrawPanel, GUIContent.none, _box);
            }
            else if (timedTestRunning)
            {
                bool overlayOn = _plugin.CfgOverlay.Value != OverlayMode.Off;
                // The GUIContent is rebuilt only when the status text or the overlay setting
                // changes, instead of allocating a new one on every event.
                if (_status != _statusLineFrom || overlayOn != _statusLineOverlay)
                {
                    _statusLineFrom = _status;
                    _statusLineOverlay = overlayOn;
                    // Tags are stripped because the status style has rich text turned off, so tags
                    // would otherwise print literally.
                    _statusLine = new GUIContent(StripTags(_status) + "    (F11: panel)" + (overlayOn ? "    (live overlay hidden during tests: untick \"show only the status line\" in F11 to keep it)" : ""));
                }
                DrawStatusLine(_statusLine);
            }
            else if (_plugin.CfgOverlay.Value != OverlayMode.Off && Cap == null)
            {
                // With the overlay on but nothing recording, a fixed idle hint is shown in place
                // of the overlay.
                DrawStatusLine(IdleLine);
            }
            else if (_plugin.CfgOverlay.Value != OverlayMode.Off)
            {
                // The overlay is 640 wide in Full mode and 460 otherwise. DrawHud's content widths
                // of 616 and 436 are these minus the box's 12 + 12 padding.
                if (Event.current.type == EventType.Repaint) _hud.width = _plugin.CfgOverlay.Value == OverlayMode.Full ? 640 : 460;
                if (Event.current.type == EventType.Repaint) _hud.height = 0f;
                _hud = GUILayout.Window(5066829, _hud, DrawHud, GUIContent.none, _box);
                // Saves the dragged position only once the left button is released and only if it
                // changed, so config is not written on every frame of a drag.
                if (!Input.GetMouseButton(0) && ((int)_hud.x != _plugin.CfgPosX.Value || (int)_hud.y != _plugin.CfgPosY.Value))
                { _plugin.CfgPosX.Value = (int)_hud.x; _plugin.CfgPosY.Value = (int)_hud.y; }
            }

            // The toast only floats on screen while the panel is closed, because the panel shows
            // the same text inline under its status.
            if (!PanelOpen && Time.realtimeSinceStartup < _plugin.ToastUntil && _plugin.Toast.Length > 0)
            {
                // Centred in scaled units, 40 units from the top and 600 wide.
                Rect t = new Rect((Screen.width / scale - 600f) / 2f, 40f, 600f, 30f);
                DrawRect(t, new Color(0.07f, 0.07f, 0.09f, 0.85f));
                GUI.Label(new Rect(t.x + 12f, t.y + 5f, t.width - 24f, 22f), _plugin.Toast, _label);
            }

            // Restores the matrix saved earlier, so other IMGUI code in the frame is not scaled.
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Sizes the box to the measured text plus padding and adds an orange stripe on the left
        /// edge. The black shadow copy is drawn one unit down and right before the text so the line
        /// stays readable over bright scenes.
        /// </summary>
        private void DrawStatusLine(GUIContent content)
        {
            Vector2 size = _statusStyle.CalcSize(content);
            Rect box = new Rect(10f, 8f, size.x + 20f, size.y + 8f);
            DrawRect(box, new Color(0, 0, 0, 0.7f));
            DrawRect(new Rect(box.x, box.y, 3f, box.height), Orange);
            GUI.Label(new Rect(box.x + 11f, box.y + 5f, size.x, size.y), content, _statusShadow);
            GUI.Label(new Rect(box.x + 10f, box.y + 4f, size.x, size.y), content, _statusStyle);
        }

        /// <summary>
        /// Removes anything between angle brackets with a non-greedy match, so
        /// "&lt;b&gt;Idle&lt;/b&gt;" becomes "Idle".
        /// </summary>
        private static string StripTags(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(s, "<.*?>", "");
        }

        /// <summary>
        /// Window callback for the panel: title row, status row with a stop button, the toast, the
        /// tab bar, then the active tab.
        /// </summary>
        private void DrawPanel(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>ValPerfMonitor</b>", _title);
            GUILayout.FlexibleSpace();
            GUILayout.Label("<color=#888888>game input is paused while this is open · F11 closes</color>", _small, GUILayout.Width(330));
            if (GUILayout.Button("✕", GUILayout.Width(30))) _plugin.SetPanel(false);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(_status, _label);
            GUILayout.FlexibleSpace();
            // Worked out here from plugin state, because this callback does not receive OnGUI's
            // flag.
            bool timedTestRunning = _plugin.Suite != null || _plugin.Ab != null || ObjectCosts.Running != null || MemoryCensus.Running != null;
            // A play recording that owns the running census keeps the play-specific stop label
            // even while that census counts as a timed test.
            bool playControls = !timedTestRunning || (_plugin.Play != null && _plugin.Play.OwnsCensus);
            // The stop button shows only when there is something to stop: a capture, a census or a
            // play recording. Its label and width follow what is running.
            if (Cap != null || MemoryCensus.Running != null || _plugin.Play != null)
                if (GUILayout.Button(_plugin.Play != null && playControls ? "■ Stop play recording" : timedTestRunning ? "■ Stop test" : "■ Stop & save", GUILayout.Width(_plugin.Play != null && playControls ? 170 : 120))) _plugin.StopTest(true);
            GUILayout.EndHorizontal();

            // The toast is shown inline under the status while the panel is open.
            if (Time.realtimeSinceStartup < _plugin.ToastUntil && _plugin.Toast.Length > 0)
                GUILayout.Label("<color=#ffcc55>" + _plugin.Toast + "</color>", _small);

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            TabButton(Tab.Run, "Run a test");
            TabButton(Tab.Live, "Live view");
            // The Results tab title carries the number of saved results.
            TabButton(Tab.Results, string.Format("Results ({0})", _plugin.Results.Count));
            TabButton(Tab.LoadMemory, "Load times & memory");
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            switch (_activeTab)
            {
                case Tab.Run: DrawRunTab(); break;
                case Tab.Live: DrawLiveTab(); break;
                case Tab.LoadMemory: DrawLoadMemoryTab(); break;
                default: DrawResultsTab(); break;
            }

            // Makes the top 28 units draggable. It is called after the content so that controls in
            // that strip, such as the close button, get their clicks first.
            GUI.DragWindow(new Rect(0, 0, 10000f, 28f));
        }

        /// <summary>
        /// Switching tab forces a refresh, so the new tab does not show figures up to a second old.
        /// </summary>
        private void TabButton(Tab t, string text)
        {
            if (GUILayout.Button(text, _activeTab == t ? _tabOn : _tab, GUILayout.Width(150)))
            {
                _activeTab = t;
                _nextRefresh = 0f;
            }
        }

        /// <summary>
        /// Builds the Run tab in numbered steps: choose a kind, then a mode where one applies, then
        /// settings, then start.
        /// </summary>
        private void DrawRunTab()
        {
            Plugin p = _plugin;
            GUILayout.Label("1. What to run", _h2);
            // The slider and the time estimate read suite seconds for a suite and single-test
            // seconds for every other kind.
            float previewSeconds = _kind == RunKind.Suite ? p.CfgSuiteSeconds.Value : p.CfgBenchmarkSeconds.Value;
            // A suite always runs Baseline and Timing. Allocations is added when enabled and the
            // counter is available, and Trace when enabled.
            int stages = 2 + (p.CfgSuiteAlloc.Value && AllocCounter.Available ? 1 : 0) + (p.CfgSuiteTrace.Value ? 1 : 0);
            // The estimate allows warm-up plus 10 s of overhead per stage and rounds up to whole
            // minutes. Four stages of 60 s with a 10 s warm-up give 4 × 80 / 60 ≈ 5.3, shown as 6
            // min.
            KindCard(RunKind.Suite, "Full suite  (recommended)",
                "Baseline → Timing" + (stages > 2 && p.CfgSuiteAlloc.Value && AllocCounter.Available ? " → Allocations" : "") + (p.CfgSuiteTrace.Value ? " → Trace" : "")
                + ", " + string.Format("{0:0} s each. About {1:0} min. Stays in one spot for comparable numbers.",
                    p.CfgSuiteSeconds.Value, Math.Ceiling(stages * (p.CfgSuiteSeconds.Value + p.CfgWarmup.Value + 10f) / 60f)));
            KindCard(RunKind.Single, "Single test", string.Format("One mode for {0:0} s, then stops and saves.", p.CfgBenchmarkSeconds.Value));
            KindCard(RunKind.Continuous, "Continuous recording", "One mode until you press Stop. Good for recording a whole play session (logs every 10 s).");
            KindCard(RunKind.Play, "Full play recording  (heavier)", "Records everything while you play, until you press Stop: Timing, Allocations and Trace take turns in blocks, a memory census now and then, ping and network the whole time, one combined summary. More stutter and lower FPS.");
            KindCard(RunKind.Objects, "Most expensive objects", "Times each object's per-frame code (creatures, fires, smelters, mod objects) for 20 s and ranks objects and prefabs. Results in the log and object_costs.csv.");
            KindCard(RunKind.Memory, "Memory census", "Counts which mods, game systems and Harmony patches keep the most objects in memory, times a full garbage collection, and shows what grew since the last census. Results in the log and a memory_census file.");

            // Object costs run for a fixed 20 s. The panel closes even when starting fails, and in
            // that case an 8-second toast carries the error.
            if (_kind == RunKind.Objects)
            {
                GUILayout.Space(8);
                GUILayout.Label("Stand where the game feels slow. The normal per-mod recording pauses while this runs, then stops.", _wrap);
                GUILayout.Space(6);
                if (GUILayout.Button("▶  Find the most expensive objects" + (Cap != null ? "   (ends the current recording)" : ""), _big, GUILayout.Height(38)))
                {
                    ObjectCosts oc = _plugin.StartObjectCosts(20f);
                    if (oc.Error != null) _plugin.ShowToast("Object costs: " + oc.Error, 8f);
                    _plugin.SetPanel(false);
                }
                return;
            }
            // Play recording block lengths are only shown here and are changed in the config. The
            // census part appears only when its interval is above zero.
            if (_kind == RunKind.Play)
            {
                GUILayout.Space(8);
                GUILayout.Label(string.Format("Just play; nothing to press. Blocks: Timing {0:0.#} min, Allocations {1:0.#} min, Trace {2:0.#} min",
                    p.CfgPlayTiming.Value, p.CfgPlayAlloc.Value, p.CfgPlayTrace.Value) + (p.CfgPlayCensus.Value > 0 ? string.Format(", memory census every {0:0} min", p.CfgPlayCensus.Value) : "") + " (change them in the config, section \"8 - Full play recording\"). It pauses while you are out of a world and carries on after. The summary, play_summary.txt in the session folder, is updated after every block.", _wrap);
                GUILayout.BeginHorizontal();
                p.CfgPlayOnLaunch.Value = GUILayout.Toggle(p.CfgPlayOnLaunch.Value, " start it by itself every time the game starts", GUILayout.Width(440));
                GUILayout.EndHorizontal();
                GUILayout.Space(6);
                // Disables the start button while a play recording already runs. GUI.enabled is
                // restored right after so later controls stay usable.
                GUI.enabled = p.Play == null;
                if (GUILayout.Button(p.Play != null ? "Full play recording is running" : "▶  Start full play recording" + (Cap != null ? "   (ends the current recording)" : ""), _big, GUILayout.Height(38))) { p.StartPlay(); p.SetPanel(false); }
                GUI.enabled = true;
                return;
            }
            // The census start button is disabled while another census is running, and errors are
            // reported the same way as for object costs.
            if (_kind == RunKind.Memory)
            {
                GUILayout.Space(8);
                GUILayout.Label("Stand still. The game stutters for a few seconds while the census counts. Run it again later in the same spot: the second census shows what grew since the first (a mod whose objects keep growing is likely leaking memory).", _wrap);
                MemoryCensus last = MemoryCensus.Last;
                // The summary of the last census appears only once it finished without error.
                if (last != null && last.Done && last.Error == null)
                    GUILayout.Label(string.Format("<color=#aaaaaa>Last census: {0:0} min ago, full garbage collection {1:0} ms, {2} objects.</color>",
                        (DateTime.Now - last.FinishedAt).TotalMinutes, last.GcMedianMs, MemoryCensus.Millions(last.Objects)), _wrap);
                GUILayout.Space(6);
                GUI.enabled = MemoryCensus.Running == null;
                if (GUILayout.Button("▶  Count what fills memory", _big, GUILayout.Height(38)))
                {
                    MemoryCensus mc = _plugin.StartMemoryCensus(100);
                    if (mc.Error != null) _plugin.ShowToast("Memory census: " + mc.Error, 8f);
                    _plugin.SetPanel(false);
                }
                GUI.enabled = true;
                return;
            }

            // Suites choose their own modes, so only the other kinds show the mode row. Modes the
            // plugin cannot use are drawn disabled.
            if (_kind != RunKind.Suite)
            {
                GUILayout.Label("2. Mode", _h2);
                GUILayout.BeginHorizontal();
                foreach (CaptureMode m in Enum.GetValues(typeof(CaptureMode)))
                {
                    GUI.enabled = _plugin.CanUse(m);
                    if (GUILayout.Button(m.ToString(), _mode == m ? _tabOn : _tab, GUILayout.Width(120))) _mode = m;
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(ModeHelp[_mode], _wrap);
            }

            GUILayout.Label(_kind == RunKind.Suite ? "2. Settings" : "3. Settings", _h2);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Label", _label, GUILayout.Width(120));
            // The text field is limited to 60 characters. Config is written only when the text
            // actually changed.
            string newLabel = GUILayout.TextField(p.CfgLabel.Value ?? "", 60, GUILayout.Width(280));
            if (newLabel != p.CfgLabel.Value) p.CfgLabel.Value = newLabel;
            GUILayout.Label("<color=#888888>e.g. \"all mods\", \"without Seasons\"</color>", _small);
            GUILayout.EndHorizontal();

            // Continuous recordings have no fixed length, so they get no seconds slider.
            if (_kind != RunKind.Continuous)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(_kind == RunKind.Suite ? "Seconds per mode" : "Seconds", _label, GUILayout.Width(120));
                float v = GUILayout.HorizontalSlider(previewSeconds, 15f, 300f, GUILayout.Width(280));
                // The slider runs from 15 to 300 and snaps to 15 s steps: 97 gives 97 / 15 ≈ 6.47,
                // which rounds to 6, so 90 s.
                v = Mathf.Round(v / 15f) * 15f;
                // Writes config only for a real change, not on every event the slider is drawn.
                if (Math.Abs(v - previewSeconds) > 0.1f) { if (_kind == RunKind.Suite) p.CfgSuiteSeconds.Value = v; else p.CfgBenchmarkSeconds.Value = v; }
                GUILayout.Label(string.Format("{0:0} s counted (warm-up not included)", v), _small);
                GUILayout.EndHorizontal();
            }
            if (_kind == RunKind.Suite)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(124);
                GUI.enabled = AllocCounter.Available;
                // The allocations option is forced off and greyed out when the allocation counter
                // is not available.
                p.CfgSuiteAlloc.Value = GUILayout.Toggle(p.CfgSuiteAlloc.Value && AllocCounter.Available, " include Allocations", GUILayout.Width(180));
                GUI.enabled = true;
                p.CfgSuiteTrace.Value = GUILayout.Toggle(p.CfgSuiteTrace.Value, " include Trace", GUILayout.Width(150));
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            GUILayout.Space(124);
            p.CfgSuiteHideOverlay.Value = GUILayout.Toggle(p.CfgSuiteHideOverlay.Value, " during timed tests show only the status line (recommended)", GUILayout.Width(440));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Live overlay", _label, GUILayout.Width(120));
            // One button per overlay mode. The choice goes through the plugin's SetOverlay instead
            // of setting the config entry directly.
            foreach (OverlayMode om in Enum.GetValues(typeof(OverlayMode)))
                if (GUILayout.Button(om.ToString(), p.CfgOverlay.Value == om ? _tabOn : _tab, GUILayout.Width(90))) p.SetOverlay(om);
            GUILayout.Label("<color=#888888>shown while you play, mouse not needed · Alt+F11 cycles it</color>", _small);
            GUILayout.EndHorizontal();

            GUILayout.Space(8);
            GUILayout.Label("Before starting: go to the spot you want to test. For before/after comparisons use the same spot and do the same thing (standing still is the most repeatable). The panel closes when the test starts. Counting begins after hooking and a short warm-up.", _wrap);
            GUILayout.Space(6);
            string startText = _kind == RunKind.Suite ? "▶  Start full suite"
                : _kind == RunKind.Single ? string.Format("▶  Start {0} test", _mode)
                : string.Format("▶  Start recording {0}", _mode);
            if (Cap != null) startText += "   (ends the current recording)";
            // Continuous runs start with the chosen mode. Suites and single tests share one start
            // call, with a flag saying which it is.
            if (GUILayout.Button(startText, _big, GUILayout.Height(38)))
            {
                if (_kind == RunKind.Continuous) p.StartContinuous(_mode);
                else p.StartTimed(_kind == RunKind.Suite, _mode);
                _plugin.SetPanel(false);
            }
        }

        /// <summary>
        /// Draws a run kind as a wide radio-style button with a title and a grey description.
        /// Clicking it only selects the kind.
        /// </summary>
        private void KindCard(RunKind kind, string title, string text)
        {
            bool on = _kind == kind;
            if (GUILayout.Button((on ? "◉" : "○") + "  <b>" + title + "</b>\n<color=#aaaaaa>" + text + "</color>", on ? _cardOn : _card))
                _kind = kind;
        }

        /// <summary>
        /// Shows live figures for the current capture: header lines, the frame graph, and for
        /// hooked modes a filter bar and the sortable, expandable table.
        /// </summary>
        private void DrawLiveTab()
        {
            if (Cap == null) { GUILayout.Label("Not recording. Start a test in the Run tab.", _wrap); return; }
            GUILayout.Label(_header, _label);
            GUILayout.Label(_captureLine, _small);
            if (_net.Length > 0) GUILayout.Label(_net, _small);
            DrawGraph(GUILayoutUtility.GetRect(760, 80));
            // Baseline has no hooks, so the table is replaced by an explanation and the tab ends
            // here.
            if (Cap.Mode == CaptureMode.Baseline)
            { GUILayout.Label("Baseline: no hooks attached, so nothing is broken down by mod. The FPS above is the reference for the other modes.", _wrap); return; }

            GUILayout.BeginHorizontal();
            foreach (Filter f in Enum.GetValues(typeof(Filter)))
                if (GUILayout.Button(f == Filter.Game ? "Game systems" : f.ToString(), _filter == f ? _tabOn : _tab, GUILayout.Width(120))) { _filter = f; _nextRefresh = 0f; }
            GUILayout.FlexibleSpace();
            GUILayout.Label(Alloc ? "KB allocated per frame" : "ms of CPU per frame (self time)", _small);
            GUILayout.EndHorizontal();

            // The height follows content: 40 plus 20 per row plus 18 per method line, capped at
            // 420. Ten rows with 8 methods give 40 + 200 + 144 = 384.
            _scrollLive = GUILayout.BeginScrollView(_scrollLive, GUILayout.Height(Mathf.Min(420, 40 + _rows.Count * 20 + _expandedRows.Count * 18)));
            DrawTable(interactive: true, width: 740f);
            GUILayout.EndScrollView();
            GUILayout.Label("Click a row to see its heaviest methods. Numbers on this tab update while the panel is open, but frames with the panel open are not counted in the results.", _small);
        }

        /// <summary>
        /// Lists this session's saved results, newest first, with a link to each report and to the
        /// comparison page.
        /// </summary>
        private void DrawResultsTab()
        {
            Plugin p = _plugin;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open comparison page (all runs)", GUILayout.Width(240))) Plugin.OpenPath(Path.Combine(p.RootFolder, "compare.html"));
            if (GUILayout.Button("Open logs folder", GUILayout.Width(150))) Plugin.OpenPath(p.RootFolder);
            GUILayout.EndHorizontal();
            GUILayout.Label("The comparison page lists every run from every session: pick two to see the FPS change and which mods differ between them.", _small);
            GUILayout.Space(6);
            if (p.Results.Count == 0)
            {
                GUILayout.Label("No finished captures in this session yet. A capture is saved when a test ends, when you press Stop, or when the game closes.", _wrap);
                return;
            }
            GUILayout.BeginHorizontal();
            Head("#", 28); Head("Mode", 90); Head("Label", 170); Head("Secs", 45); Head("FPS", 50); Head("1% low", 55); Head("Mods/frame", 85); Head("Heaviest mod", 150);
            GUILayout.EndHorizontal();
            // The list grows 24 units per result plus 10, up to 380, then scrolls.
            _scrollResults = GUILayout.BeginScrollView(_scrollResults, GUILayout.Height(Mathf.Min(380, 24 * p.Results.Count + 10)));
            // Reversed so the newest capture is on top.
            foreach (CaptureResult r in p.Results.AsEnumerable().Reverse())
            {
                GUILayout.BeginHorizontal();
                Cell(r.Number.ToString(), 28); Cell(r.Mode.ToString(), 90); Cell(r.Label, 170); Cell(r.Seconds.ToString("0"), 45);
                Cell(r.Fps.ToString("0.0"), 50); Cell(r.Fps1Low.ToString("0.0"), 55);
                // A NaN value, shown as a dash, stands for a capture with no per-mod figure.
                Cell(double.IsNaN(r.ModsPerFrame) ? "–" : string.Format("{0:0.00} {1}", r.ModsPerFrame, r.Unit), 85);
                Cell(r.Top, 150);
                if (GUILayout.Button("report", GUILayout.Width(60))) Plugin.OpenPath(r.Report);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Shows startup phases, world load times and the memory trend from the plugin's trackers,
        /// inside one scroll view sized to the screen.
        /// </summary>
        private void DrawLoadMemoryTab()
        {
            Plugin p = _plugin;
            LoadTimes lt = p.Loads;
            // The height is the scaled screen height minus 220, capped at 560. The scale is
            // floored at 0.5 only for this division. At 1080 px and scale 1 that is 860, so 560 is
            // used.
            _scrollLoad = GUILayout.BeginScrollView(_scrollLoad, GUILayout.Height(Mathf.Min(560, Screen.height / Mathf.Max(0.5f, _plugin.CfgScale.Value) - 220)));

            GUILayout.Label("Startup", _h2);
            // Startup figures appear only after the tracker marks startup done.
            if (lt == null || !lt.StartupDone)
            {
                GUILayout.Label("Measured once the main menu has settled after launch.", _small);
            }
            else
            {
                GUILayout.Label("<b>" + Sec(lt.TotalToMenu) + "</b> from launching the game to a settled main menu.", _label);
                Pair("Unity and BepInEx starting", lt.LaunchToBepInEx);
                Pair("BepInEx preparing (finding mods)", lt.BepInExToMods);
                Pair(string.Format("Loading {0} mods (their setup code)", lt.Mods.Count), lt.ModLoading);
                Pair("After mods loaded, until the main menu shows", lt.ModsToMenu);
                Pair("Main menu hitching until it settled", lt.MenuSettle);
                // Without the preloader there are no per-mod load times, so a hint replaces the
                // list.
                if (!lt.HavePreloader)
                {
                    GUILayout.Label("Per-mod startup times need ValPerfMonitor.Preloader.dll in BepInEx\\patchers.", _small);
                }
                else
                {
                    GUILayout.Label("Slowest mods to load", _bold);
                    // Lists the ten slowest mods to load.
                    foreach (var m in lt.Mods.OrderByDescending(m => m.Seconds).Take(10)) Pair("   " + m.Name, m.Seconds);
                }
                Steps("Slowest game steps after the mods loaded (each includes mods' patches on it)", lt.StartupSteps);
            }

            GUILayout.Label("World loads this session", _h2);
            // World loads are listed in recorded order, one row each.
            if (lt == null || lt.WorldLoads.Count == 0)
            {
                GUILayout.Label("None yet. Timed from the loading screen until the game stops hitching (3 s without a frame over 100 ms).", _small);
            }
            else
            {
                GUILayout.BeginHorizontal();
                Head("When", 80); Head("In world", 90); Head("Screen gone", 100); Head("Hitches stop", 110); Head("Hitches", 70);
                GUILayout.EndHorizontal();
                foreach (LoadTimes.WorldLoad w in lt.WorldLoads)
                {
                    GUILayout.BeginHorizontal();
                    Cell(w.When, 80); Cell(Sec(w.SpawnSeconds), 90); Cell(Sec(w.ScreenSeconds), 100);
                    // A load where measuring gave up before hitching stopped is shown as "more
                    // than" the time reached.
                    Cell(w.GaveUp ? "> " + Sec(w.SmoothSeconds) : Sec(w.SmoothSeconds), 110);
                    Cell(w.Hitches.ToString(), 70);
                    GUILayout.EndHorizontal();
                }
            }
            // Step details are shown only for the latest world load.
            if (lt != null && lt.WorldLoads.Count > 0) Steps("Slowest steps of the last world load (each includes mods' patches on it)", lt.WorldLoads[lt.WorldLoads.Count - 1].Steps);
            if (lt != null && lt.Logouts.Count > 0)
            {
                GUILayout.Label("Logouts: " + string.Join(", ", lt.Logouts.Select(x => x.When + " " + Sec(x.Seconds)).ToArray()), _small);
            }

            GUILayout.Label("Memory (leak check)", _h2);
            MemoryTracker mt = p.Memory;
            if (mt == null || mt.Samples.Count == 0)
            {
                GUILayout.Label("Checked every minute (never during timed tests). First check about 30 s after launch.", _small);
            }
            else
            {
                // Compares the tracker's trend pair when it has one. Otherwise it compares the
                // first and latest samples and says why.
                MemoryTracker.Sample first, last;
                bool trend = mt.TrendWindow(out first, out last);
                if (!trend) { first = mt.Samples[0]; last = mt.Samples[mt.Samples.Count - 1]; }
                GUILayout.Label(trend ? "First check in a world (" + first.Time + ") vs latest (" + last.Time + "). A leak is a count that keeps rising while objects loaded stays about the same."
                    : "A trend needs two checks in a world at least 5 minutes apart. Showing first vs latest check so far.", _small);
                GUILayout.BeginHorizontal();
                Head("", 230); Head(first.Time, 110); Head(last.Time, 110); Head("Change", 110);
                GUILayout.EndHorizontal();
                Row("Objects loaded around you", first.Instances, last.Instances);
                Row("Game objects", first.GameObjects, last.GameObjects);
                Row("Components (scripts)", first.Components, last.Components);
                Row("Textures", first.Textures, last.Textures);
                Row("Meshes", first.Meshes, last.Meshes);
                Row("Materials", first.Materials, last.Materials);
                Row("Sounds", first.Audio, last.Audio);
                Row("Managed memory MB", first.HeapMb, last.HeapMb);
                Row("Unity memory MB", first.TotalUsedMb, last.TotalUsedMb);
                Row("Graphics memory MB", first.GfxUsedMb, last.GfxUsedMb);
                // Each tuple holds a mod name with its earlier and later counts, drawn with the
                // same Row as the totals.
                var growing = mt.GrowingMods(6);
                if (growing.Count > 0)
                {
                    GUILayout.Label("Mods whose components grew the most", _bold);
                    foreach (var g in growing) Row("   " + g.Item1, g.Item2, g.Item3);
                }
            }

            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open logs folder", GUILayout.Width(150))) Plugin.OpenPath(p.RootFolder);
            GUILayout.Label("startup_times.csv, world_load_times.csv (all sessions) · memory.csv, startup_mods.csv (this session's folder)", _small);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws up to 8 steps under a bold title and does nothing for a null or empty list. A
        /// repeat count is appended only above 1, as " ×3".
        /// </summary>
        private void Steps(string title, List<(string Label, int Count, double Seconds)> steps)
        {
            if (steps == null || steps.Count == 0) return;
            GUILayout.Label(title, _bold);
            foreach (var s in steps.Take(8)) Pair("   " + s.Label + (s.Count > 1 ? string.Format(" ×{0}", s.Count) : ""), s.Seconds);
        }

        /// <summary>
        /// NaN shows as a dash. Under 10 s shows two decimals (3.456 becomes "3.46 s"); from 10 s
        /// one decimal (12.34 becomes "12.3 s").
        /// </summary>
        private static string Sec(double s)
        {
            return double.IsNaN(s) ? "–" : (s < 10 ? s.ToString("0.00") : s.ToString("0.0")) + " s";
        }

        /// <summary>
        /// A name cell 360 wide and a seconds cell 90 wide on one line.
        /// </summary>
        private void Pair(string name, double seconds)
        {
            GUILayout.BeginHorizontal(); Cell(name, 360); Cell(Sec(seconds), 90); GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Negative or NaN values mean "not measured": they show as a dash and leave the change
        /// cell empty.
        /// </summary>
        private void Row(string name, double from, double to)
        {
            bool have = !double.IsNaN(from) && !double.IsNaN(to) && from >= 0 && to >= 0;
            double d = to - from;
            // The percentage is added only when the start value is positive. From 1000 to 1300
            // gives "+300 (+30%)"; from 0 to 5 gives "+5".
            string change = !have ? "" : (from > 0 ? string.Format("{0}{1:0} ({2:+0;-0}%)", d >= 0 ? "+" : "", d, 100 * d / from) : string.Format("{0}{1:0}", d >= 0 ? "+" : "", d));
            GUILayout.BeginHorizontal();
            Cell(name, 230);
            Cell(from < 0 || double.IsNaN(from) ? "–" : from.ToString("0"), 110);
            Cell(to < 0 || double.IsNaN(to) ? "–" : to.ToString("0"), 110);
            // Growth of more than 20% is coloured orange, so 1000 to 1300 is highlighted and 1000
            // to 1100 is not.
            Cell(have && d > 0 && from > 0 && d / from > 0.2 ? "<color=#ffb347>" + change + "</color>" : change, 110);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Fixed-width header and table cells. Cell draws null text as empty.
        /// </summary>
        private void Head(string t, float w) { GUILayout.Label(t, _bold, GUILayout.Width(w)); }
        private void Cell(string t, float w) { GUILayout.Label(t ?? "", _label, GUILayout.Width(w)); }

        /// <summary>
        /// Window callback for the overlay. Compact mode shows the status, the header and up to 6
        /// rows; Full adds the capture line, network line and graph and shows every row. Its table
        /// is not clickable.
        /// </summary>
        private void DrawHud(int id)
        {
            bool full = _plugin.CfgOverlay.Value == OverlayMode.Full;
            float contentWidth = full ? 616f : 436f;
            GUILayout.Label(_status, _small);
            GUILayout.Label(_header, _label);
            if (full)
            {
                GUILayout.Label(_captureLine, _small);
                if (_net.Length > 0) GUILayout.Label(_net, _small);
                DrawGraph(GUILayoutUtility.GetRect(contentWidth, 70));
            }
            // Only reached while a capture exists, because OnGUI opens this window only when Cap
            // is not null.
            if (Cap.Mode != CaptureMode.Baseline) DrawTable(interactive: false, width: contentWidth, maxRows: full ? int.MaxValue : 6);
            GUILayout.Label("<color=#888888>F11 test panel · Alt+F11 overlay size/off · overlay cost is removed from results</color>", _small);
            GUI.DragWindow();
        }

        /// <summary>
        /// Draws the mod table from _rows: a header row of sort buttons or labels, then one
        /// hand-placed row per entry with a heat-coloured bar behind the name.
        /// </summary>
        private void DrawTable(bool interactive, float width, int maxRows = int.MaxValue)
        {
            // The name column takes whatever the fixed columns (344 units in total) leave. That is
            // 396 units at 740, 272 at 616, and 92 at 436.
            float nameW = width - 18f - 66f - 50f - 72f - 62f - 66f - 10f;
            GUILayout.BeginHorizontal();
            GUILayout.Label("", _small, GUILayout.Width(18f));
            GUILayout.Label(_filter == Filter.Game ? "Game system" : "Mod", _bold, GUILayout.Width(nameW));
            SortHeader("Avg " + Unit, SortBy.Avg, 66, interactive);
            GUILayout.Label(Alloc ? "" : "% frm", _right, GUILayout.Width(50));
            SortHeader("Peak " + Unit, SortBy.Peak, 72, interactive);
            SortHeader("Calls/f", SortBy.Calls, 62, interactive);
            SortHeader("Capture", SortBy.Capture, 66, interactive);
            GUILayout.EndHorizontal();

            Stats s = Cap.Stats;
            float frame = s.WindowFrameAvg;
            long frames = Math.Max(1, s.TotFrames);
            // Bars are scaled to the largest window average, with a floor of 0.05 (times the heat
            // scale), so near-idle tables do not fill the bars. A largest value of 0.02 ms uses
            // 0.05 and fills 40%.
            float colScale = Math.Max(0.05f * HeatScale, _rows.Count > 0 ? _rows.Max(r => r.WindowAvg) : 0.05f);
            string avgFormat = Alloc ? "0.0" : "0.000";

            int drawn = 0;
            foreach (ModEntry r in _rows)
            {
                if (drawn >= maxRows) break;
                drawn++;
                // Reserves the row in the layout, then draws each cell with absolute GUI calls
                // inside that rect.
                Rect row = GUILayoutUtility.GetRect(width, 19f);
                Rect bar = new Rect(row.x + 18f, row.y + 2f, nameW * Mathf.Clamp01(r.WindowAvg / colScale), row.height - 4f);
                // Game systems are always blue. Others take their heat colour, and the bar is
                // drawn at 35% opacity.
                DrawRect(bar, (r.IsGame ? Blue : Heat(r.WindowAvg / HeatScale)) * new Color(1, 1, 1, 0.35f));
                // An invisible button over the whole row toggles expansion, and clicking the open
                // row closes it. The refresh is forced so the method breakdown fills at once.
                if (interactive && GUI.Button(row, GUIContent.none, _row)) { _expanded = _expanded == r ? null : r; _nextRefresh = 0f; }
                float x = row.x;
                GUI.Label(new Rect(x, row.y, 18f, row.height), drawn.ToString(), _small); x += 18f;
                GUI.Label(new Rect(x + 3f, row.y, nameW - 3f, row.height), (interactive ? (_expanded == r ? "▼ " : "▶ ") : "") + r.Name, _label); x += nameW;
                Col(ref x, row, 66, r.WindowAvg.ToString(avgFormat), Heat(r.WindowAvg / HeatScale));
                // Share of the average frame: 0.5 ms in a 16 ms frame shows 3.1. It is left blank
                // for allocations or when there is no frame time.
                Col(ref x, row, 50, Alloc || frame <= 0 ? "" : (100f * r.WindowAvg / frame).ToString("0.0"), Color.white);
                // The peak is divided by 4 before colouring, so a 2 ms spike shows orange like a
                // 0.5 ms average would.
                Col(ref x, row, 72, r.WindowMax.ToString(Alloc ? "0" : "0.00"), Heat(r.WindowMax / 4f / HeatScale));
                Col(ref x, row, 62, r.WindowCallsPerFrame.ToString("0"), Color.white);
                // Capture column: the capture-wide total divided by all counted frames.
                Col(ref x, row, 66, (r.TotSum / frames).ToString(avgFormat), Grey);
                // The breakdown is drawn straight under its row, inside the same layout.
                if (interactive && _expanded == r) DrawExpanded();
            }
            if (_rows.Count == 0) GUILayout.Label(_plugin.WarmingUp ? "Warming up…" : "No activity measured yet.", _small);
        }

        /// <summary>
        /// Draws the precomputed method lines under the expanded row. The header units follow the
        /// capture mode.
        /// </summary>
        private void DrawExpanded()
        {
            if (_expandedRows.Count == 0) { GUILayout.Label("      (no calls in this capture yet)", _small); return; }
            GUILayout.BeginHorizontal();
            GUILayout.Label("      Heaviest methods in this capture", _small, GUILayout.Width(470));
            GUILayout.Label(Unit + "/frame", _right, GUILayout.Width(80));
            GUILayout.Label("calls/f", _right, GUILayout.Width(60));
            GUILayout.Label(Alloc ? "max B" : "max µs", _right, GUILayout.Width(80));
            GUILayout.EndHorizontal();
            foreach ((string name, string avg, string callsf, string max) in _expandedRows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("      " + name, _small, GUILayout.Width(470));
                GUILayout.Label(avg, _right, GUILayout.Width(80));
                GUILayout.Label(callsf, _right, GUILayout.Width(60));
                GUILayout.Label(max, _right, GUILayout.Width(80));
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Draws a bar graph of recent frame times from the stats ring buffers. Each bar stands for
        /// a slice of frames and shows the slowest one.
        /// </summary>
        private void DrawGraph(Rect r)
        {
            DrawRect(r, new Color(0, 0, 0, 0.35f));
            Stats s = Cap.Stats;
            int count = s.RingFilled;
            // Needs at least two filled entries before it can draw.
            if (count < 2) { GUI.Label(new Rect(r.x + 6f, r.y + 4f, 400f, 18f), "<color=#888888>graph starts after warm-up</color>", _small); return; }

            bool split = !Alloc;
            // The vertical scale is at least 40 ms, otherwise 110% of the window's worst frame. A
            // 50 ms worst frame gives a 55 ms top.
            float scaleMax = Math.Max(40f, s.WindowFrameMax * 1.1f);
            float scaleY = r.height / scaleMax;
            // At most one bar per 2 units of width. Each bar covers count / columns frames,
            // rounded down.
            int columns = Mathf.Min(count, (int)r.width / 2);
            if (columns < 1) return;
            float colW = r.width / columns;
            int perColumn = Mathf.Max(1, count / columns);
            for (int c = 0; c < columns; c++)
            {
                // worst frame in this bar's slice of the window, so spikes show
                float worst = 0f, modsMs = 0f, gameMs = 0f;
                for (int i = 0; i < perColumn; i++)
                {
                    // Steps back count entries from RingPos and then forward through this bar's
                    // slice. Adding twice the ring size keeps the value non-negative before the
                    // modulo: with size 300, pos 10 and count 300, the first index is (10 − 300 +
                    // 600) % 300 = 10.
                    int idx = (s.RingPos - count + c * perColumn + i + s.RingSize * 2) % s.RingSize;
                    // The mods and game split comes from the same slowest frame, so the stacked
                    // parts belong to the bar they sit in.
                    if (s.FrameRing[idx] > worst) { worst = s.FrameRing[idx]; modsMs = s.ModsRing[idx]; gameMs = s.GameRing[idx]; }
                }
                float h = Mathf.Min(r.height, worst * scaleY);
                Rect bar = new Rect(r.x + c * colW, r.yMax - h, colW - 0.5f, h);
                // Bars above 33.4 ms, slower than 30 fps, are drawn red.
                DrawRect(bar, worst > 33.4f ? new Color(1, 0.3f, 0.3f, 0.55f) : new Color(0.6f, 0.6f, 0.7f, 0.45f));
                if (split)
                {
                    // Game time is stacked from the bottom and mods on top of it. Each part is
                    // clipped so the two never exceed the bar's height.
                    float gameH = Mathf.Min(h, gameMs * scaleY);
                    float modH = Mathf.Min(h - gameH, modsMs * scaleY);
                    DrawRect(new Rect(r.x + c * colW, r.yMax - gameH, colW - 0.5f, gameH), Blue);
                    DrawRect(new Rect(r.x + c * colW, r.yMax - gameH - modH, colW - 0.5f, modH), Orange);
                }
            }
            // Because the scale top is at least 40 ms, both guide lines (16.7 and 33.3 ms) always
            // fall inside the graph.
            GuideLine(r, 1000f / 60f, scaleY, Green, "16.7 ms = 60 fps");
            GuideLine(r, 1000f / 30f, scaleY, Yellow, "33 ms = 30 fps");
            // A dark backing behind the legend. It is narrower when there is no mods and game
            // legend.
            DrawRect(new Rect(r.x + 2, r.y + 2, split ? 400 : 230, 16), new Color(0, 0, 0, 0.75f));
            GUI.Label(new Rect(r.x + 4, r.y + 2, 420, 16), split
                ? "<color=#bbbbbb>frame time (taller = slower)</color>  <color=#ff8c26>■ mods</color>  <color=#5aa7ea>■ game systems</color>"
                : "<color=#bbbbbb>frame time (taller = slower)</color>", _small);
        }

        /// <summary>
        /// Draws a thin horizontal line and label at the given frame time. It skips lines that
        /// would fall above the graph's top edge.
        /// </summary>
        private void GuideLine(Rect r, float ms, float scaleY, Color c, string text)
        {
            float y = r.yMax - ms * scaleY;
            if (y < r.y) return;
            DrawRect(new Rect(r.x, y, r.width, 1f), c * new Color(1, 1, 1, 0.7f));
            GUI.Label(new Rect(r.xMax - 120f, y - 14f, 120f, 14f), text, _small);
        }

        /// <summary>
        /// The active sort column is bold with a ▾ marker. In the overlay the header is a plain
        /// label, so sorting can only be changed from the panel.
        /// </summary>
        private void SortHeader(string text, SortBy sort, float width, bool interactive)
        {
            string label = _sort == sort ? "<b>" + text + " ▾</b>" : text;
            if (!interactive) { GUILayout.Label(label, _right, GUILayout.Width(width)); return; }
            if (GUILayout.Button(label, _right, GUILayout.Width(width))) { _sort = sort; _nextRefresh = 0f; }
        }

        /// <summary>
        /// Draws one right-aligned, coloured cell, restores the previous content colour, and moves
        /// x past the cell for the next column.
        /// </summary>
        private void Col(ref float x, Rect r, float w, string text, Color c)
        {
            Color old = GUI.contentColor;
            GUI.contentColor = c;
            GUI.Label(new Rect(x, r.y, w, r.height), text, _right);
            GUI.contentColor = old;
            x += w;
        }

        /// <summary>
        /// Maps a value in ms-equivalent units to a colour: under 0.1 green, under 0.5 yellow,
        /// under 1 orange, otherwise red. Exactly 0.5 is orange.
        /// </summary>
        private static Color Heat(float ms)
        {
            if (ms < 0.1f) return Green;
            if (ms < 0.5f) return Yellow;
            if (ms < 1f) return Orange;
            return Red;
        }

        /// <summary>
        /// Draws a solid rectangle by tinting the white 1x1 texture through GUI.color, then
        /// restores the previous colour.
        /// </summary>
        private void DrawRect(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, whiteTexture);
            GUI.color = old;
        }

        // --------------------------------------------------------------- styles

        private static readonly Color Green = new Color(0.35f, 0.85f, 0.4f);
        private static readonly Color Yellow = new Color(0.95f, 0.85f, 0.3f);
        private static readonly Color Orange = new Color(1.0f, 0.55f, 0.15f);
        private static readonly Color Blue = new Color(0.35f, 0.65f, 0.95f);
        private static readonly Color Grey = new Color(0.55f, 0.55f, 0.6f);
        private static readonly Color Red = new Color(1.0f, 0.3f, 0.3f);
        private static readonly GUIContent IdleLine = new GUIContent("Live overlay: nothing is recording. Ctrl+F11 starts a live recording, Alt+F11 turns the overlay off.");

        /// <summary>
        /// Textures are created once on first draw and reused. Styles are rebuilt whenever the font
        /// size changes.
        /// </summary>
        private Texture2D whiteTexture;
        private Texture2D bgTexture;
        private Texture2D cardBgTexture;
        private Texture2D cardOnTexture;
        private Texture2D rowHoverTexture;
        private Texture2D cardHoverTexture;
        private int _fontSize = -1;
        private GUIStyle _statusStyle, _statusShadow;
        private GUIStyle _box, _label, _bold, _right, _small, _row, _title, _tab, _tabOn, _h2, _card, _cardOn, _big, _wrap;

        /// <summary>
        /// Builds the styles inside OnGUI because GUI.skin is only usable there. The configured
        /// size is clamped to 9–24, and nothing is rebuilt while the styles exist and the size is
        /// unchanged.
        /// </summary>
        private void EnsureStyles()
        {
            int size = Mathf.Clamp(_plugin.CfgFontSize.Value, 9, 24);
            if (_box != null && size == _fontSize) return;
            _fontSize = size;
            if (whiteTexture == null)
            {
                whiteTexture = MakeTex(Color.white);
                bgTexture = MakeTex(new Color(0.07f, 0.07f, 0.09f, 0.94f));
                cardBgTexture = MakeTex(new Color(1, 1, 1, 0.05f));
                cardOnTexture = MakeTex(new Color(1.0f, 0.55f, 0.15f, 0.18f));
                rowHoverTexture = MakeTex(new Color(1, 1, 1, 0.06f));
                cardHoverTexture = MakeTex(new Color(1, 1, 1, 0.09f));
            }
            _box = new GUIStyle(GUI.skin.box) { padding = new RectOffset(12, 12, 10, 10) };
            _box.normal.background = bgTexture; _box.onNormal.background = bgTexture;
            // The base label: rich text on, no wrapping, text clipped to its rect. Most other
            // label styles copy it.
            _label = new GUIStyle(GUI.skin.label) { fontSize = size, richText = true, wordWrap = false, clipping = TextClipping.Clip };
            _label.normal.textColor = Color.white;
            _title = new GUIStyle(_label) { fontSize = size + 3 };
            _h2 = new GUIStyle(_label) { fontSize = size + 1, fontStyle = FontStyle.Bold, margin = new RectOffset(4, 4, 8, 2) };
            _h2.normal.textColor = Orange;
            _bold = new GUIStyle(_label) { fontStyle = FontStyle.Bold };
            _right = new GUIStyle(_label) { alignment = TextAnchor.MiddleRight };
            // The small style is 2 sizes smaller, never below 9, and wraps.
            _small = new GUIStyle(_label) { fontSize = Math.Max(9, size - 2), wordWrap = true };
            _small.normal.textColor = new Color(0.8f, 0.8f, 0.85f);
            // The status style turns rich text off, which is why OnGUI strips tags before using
            // it.
            _statusStyle = new GUIStyle(_label) { fontSize = size + 2, fontStyle = FontStyle.Bold, richText = false };
            _statusShadow = new GUIStyle(_statusStyle);
            _statusShadow.normal.textColor = Color.black;
            _wrap = new GUIStyle(_label) { wordWrap = true };
            _wrap.normal.textColor = new Color(0.85f, 0.85f, 0.9f);
            // Row buttons have no look of their own apart from a faint hover highlight.
            _row = new GUIStyle(GUIStyle.none);
            _row.hover.background = rowHoverTexture;
            _tab = new GUIStyle(GUI.skin.button) { fontSize = Math.Max(9, size - 1), richText = true };
            _tabOn = new GUIStyle(_tab) { fontStyle = FontStyle.Bold };
            _tabOn.normal.textColor = Orange; _tabOn.hover.textColor = Orange;
            _card = new GUIStyle(GUI.skin.button) { fontSize = size, richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = true, padding = new RectOffset(12, 12, 8, 8) };
            _card.normal.background = cardBgTexture;
            _card.hover.background = cardHoverTexture;
            _card.normal.textColor = Color.white; _card.hover.textColor = Color.white;
            _cardOn = new GUIStyle(_card);
            _cardOn.normal.background = cardOnTexture;
            _cardOn.hover.background = cardOnTexture;
            _big = new GUIStyle(GUI.skin.button) { fontSize = size + 2, fontStyle = FontStyle.Bold, richText = true };
            _big.normal.textColor = Orange; _big.hover.textColor = Color.white;
        }

        /// <summary>
        /// Makes a 1x1 texture of one colour. Apply uploads the pixel. HideAndDontSave keeps the
        /// texture out of the hierarchy and out of scene unloading.
        /// </summary>
        private static Texture2D MakeTex(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }
    }
}
