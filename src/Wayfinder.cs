/*
 * Runs a borderless launcher window whose whole interface is painted by hand in a fixed 1280×720
 * coordinate space and then scaled to the real window size. Main either shows this window in
 * normal, frame-preview or self-check mode, or forwards other arguments to the game or the
 * competitive script and exits. Each screen is rebuilt by Open, which clears and refills the items
 * list. Painting, mouse hit-testing and keyboard handling all read that list together with the
 * shared focus index, so Open must run after any state that a screen's buttons depend on. The
 * checking flag keeps automated runs silent and records launches instead of starting processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The window has no child controls: every button, field and label is drawn in Scene and hit-tested
/// against items, so layout changes mean editing the hard-coded logical coordinates in both places.
/// </summary>
sealed class Wayfinder : Form {
    /// <summary>
    /// Scene indexes its title and subtitle arrays by this enum's numeric value, and DrawFriends
    /// runs for every page whose value is at least Friends. Declaration order therefore matters: a
    /// new page needs matching array entries, and anything declared after Friends is drawn as a
    /// friend page.
    /// </summary>
    enum Page { Home, Worlds, New, Online, Tutorial, Settings, Editions, Friends, AddFriend, Contact, RemoveFriend }
    /// <summary>
    /// Bounds are in 1280×720 logical units. Icon also sets the role: 9 marks a text field, 10 the
    /// Back button, and 11 and 12 the minimize and close buttons. A non-null Change turns the row
    /// into a value selector that Left, Right and edge clicks step through.
    /// </summary>
    sealed class Item { public Rectangle Bounds; public string Name, Hint; public int Icon; public Action Click; public Action<int> Change; }
    const string engine = "Riftwild Game.exe";
    /// <summary>
    /// Run resolves every launched file against this folder and also uses it as the child's working
    /// directory.
    /// </summary>
    static readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Per-user data folder for preferences, friends, saves and the music setting whenever the
    /// window is not in a test mode.
    /// </summary>
    static readonly string home = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Riftwild");
    /// <summary>
    /// spots, eras and journeys each have three entries, indexed 0 to 2 by the backdrop or by the
    /// chosen era.
    /// </summary>
    static readonly string[] spots = { "I    /    THE OLD KINGDOM", "II    /    SNOWMERE   2026", "III    /    ENDLEAF   2061" };
    static readonly string[] eras = { "Age of magic", "Modern city", "First machines" };
    static readonly string[] journeys = {
        "Find the stones and take flight on a dragon.",
        "Run a business and take control of the districts.",
        "Track down the creator of the Warden."
    };
    static readonly Color gold = Color.FromArgb(243, 200, 126), white = Color.FromArgb(253, 246, 220),
        mist = Color.FromArgb(195, 216, 207), ink = Color.FromArgb(10, 29, 28);
    /// <summary>
    /// Each backdrop holds for Period seconds, and the next one fades in over the last Dissolve
    /// seconds of that span. Backdrop divides by their sum, 8.35, so its pan runs exactly once per
    /// image.
    /// </summary>
    const double Period = 6.5, Dissolve = 1.85;
    /// <summary>
    /// Frames per second written by Preview; one full three-image loop is 3 × 6.5 × 60 = 1170
    /// frames.
    /// </summary>
    const int PreviewHz = 60;
    const int perPage = 4;
    /// <summary>
    /// Rebuilt by Open. The minimize and close buttons are always the last two entries, and
    /// keyboard cycling relies on that to skip them.
    /// </summary>
    readonly List<Item> items = new List<Item>();
    readonly Preferences prefs;
    readonly string saves;
    readonly Bitmap[] views = new Bitmap[3];
    /// <summary>
    /// Measures real time between paints. Reset while not animating, so the playhead never jumps
    /// after the window is hidden or minimized.
    /// </summary>
    readonly Stopwatch travel = new Stopwatch();
    readonly Timer motion = new Timer();
    /// <summary>
    /// Seconds of Home-screen animation accumulated so far. Its whole number of Periods picks the
    /// backdrop, and the remainder is the position inside the current one.
    /// </summary>
    double playhead;
    Page page;
    /// <summary>
    /// focus indexes items. slot is the save slot, 0 to 5, targeted by the New page. era is 0 to 2.
    /// </summary>
    int focus, slot, era;
    /// <summary>
    /// seed holds at most nine digits and address at most 21 of digits, dots and colons, both
    /// enforced by Edit. error is drawn in red and cleared by every Open.
    /// </summary>
    string seed = "", address = "", error = "", lastLaunch;
    /// <summary>
    /// True in both -MenuTest and -MenuPreview. It stops animation, music and real process
    /// launches.
    /// </summary>
    bool checking;
    FriendBook friends;
    /// <summary>
    /// Index of the first friend shown on the Friends page. TurnList keeps it a multiple of four.
    /// </summary>
    int first;
    /// <summary>
    /// Contact currently shown or being removed. Key is the friend code and Value the nickname.
    /// </summary>
    KeyValuePair<string, string> selected;
    /// <summary>
    /// In checking mode, copy and paste go through testClipboard rather than the system clipboard,
    /// so automated runs never touch the user's clipboard.
    /// </summary>
    string code = "", nickname = "", feedback = "", testClipboard = "";
    /// <summary>
    /// Logical hit box of the music toggle, shared by drawing, hover and click tests.
    /// </summary>
    static readonly Rectangle speaker = new Rectangle(968, 24, 186, 42);
    string musicFile;
    /// <summary>
    /// leaving is set once a launch or close begins, so music stops and late load callbacks are
    /// ignored. loadingMusic is true from LoadAsync until its completion handler runs.
    /// </summary>
    bool musicEnabled, overSpeaker, leaving, loadingMusic, playingMusic, musicKeyHeld;
    SoundPlayer music;
    /// <summary>
    /// Resource stream the SoundPlayer loads from. It is held for the player's lifetime and
    /// disposed with it in DisposeMusic.
    /// </summary>
    System.IO.Stream evening;

    [STAThread]
    static int Main(string[] args) {
        // Called before any window exists so the process works in physical pixels. The
        // constructor's screen-size arithmetic relies on this.
        SetProcessDPIAware();
        // Test modes need exactly two arguments, and the second is a folder used both as the data
        // directory and as the output location.
        bool preview = args.Length == 2 && args[0] == "-MenuPreview";
        bool test = preview || (args.Length == 2 && args[0] == "-MenuTest");
        try {
            // With no arguments, a test mode or -Worlds, the menu is shown; every other command
            // line is forwarded straight to a game process below.
            if (args.Length == 0 || test || args[0] == "-Worlds") {
                Application.EnableVisualStyles();
                // Test runs read and write only inside the given folder, keeping their
                // preferences, saves and friends apart from the real ones in home.
                using (var window = new Wayfinder(test ? args[1] : home, test)) {
                    if (preview) window.Preview(args[1]);
                    else if (test) window.Check(args[1]);
                    else {
                        // Only -Worlds can reach this branch with arguments, so the window opens
                        // directly on the save list.
                        if (args.Length > 0) window.Open(Page.Worlds);
                        Application.Run(window);
                    }
                }
                return 0;
            }

            string tail = Regex.Replace(Environment.CommandLine, @"^\s*(?:""[^""]*""|\S+)\s*", "");
            // The single exact switch -Timebreak, in any letter case, starts the competitive
            // script with no arguments and never waits.
            if (args.Length == 1 && args[0].Equals("-Timebreak", StringComparison.OrdinalIgnoreCase))
                return Run(timebreak, "", false);
            bool crossPlay = Regex.IsMatch(tail, @"^(?:-NinthBell|-RiftwildOnline|[0-9.]+:\d+|/Game/Riftwild/Maps/HearthlandsArrival\?listen -MULTIHOME=[0-9.]+ -port=\d+)$", RegexOptions.IgnoreCase);
            bool newWorld = Array.Exists(args, s => s.Equals("-NinthBell", StringComparison.OrdinalIgnoreCase));
            bool aurora = Array.Exists(args, s => s.Equals("-RiftAurora", StringComparison.OrdinalIgnoreCase));
            // Only crossplay or new-world tails are rewritten by prefs.Launch with the saved
            // preferences and flags. Any other tail reaches the game verbatim. With
            // -WaitForChildProcess, the game's exit code becomes this process's exit code.
            return Run(engine, crossPlay || newWorld ? new Preferences(home).Launch(tail, crossPlay, newWorld, aurora) : tail,
                Array.Exists(args, s => s.Equals("-WaitForChildProcess", StringComparison.OrdinalIgnoreCase)));
        } catch (Exception error) {
            // In test modes a failure is written to failure.txt in the output folder instead of a
            // dialog, so unattended runs never block.
            if (test) System.IO.File.WriteAllText(System.IO.Path.Combine(args[1], "failure.txt"), error.ToString());
            else MessageBox.Show("Could not open Riftwild.\n" + error.Message, "Riftwild", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
    /// <summary>
    /// Starts a file under root and optionally waits for it, returning 0 when not waiting and the
    /// child's exit code otherwise.
    /// </summary>
    static int Run(string file, string args, bool wait) {
        // Scripts ending in .cmd are opened through the shell. The competitive script's window is
        // hidden, and every other process gets a normal window.
        var start = new ProcessStartInfo(System.IO.Path.Combine(root, file), args) {
            WorkingDirectory = root, UseShellExecute = file.EndsWith(".cmd"),
            WindowStyle = file == timebreak ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
        };
        using (var process = Process.Start(start)) {
            // Disposing the Process object here releases only the handle; the child keeps running
            // after the launcher exits.
            if (!wait) return 0;
            process.WaitForExit();
            return process.ExitCode;
        }
    }
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    /// <summary>
    /// Relative to root, like engine. Play and Run compare file names against this constant to
    /// decide the window style and argument handling.
    /// </summary>
    const string timebreak = "Timebreak\\competitive\\Play-Timebreak.cmd";
    /// <summary>
    /// data is the folder for every persisted file. testing is copied into checking before anything
    /// can start music or animation.
    /// </summary>
    Wayfinder(string data, bool testing) {
        checking = testing;
        SetupMusic(data);
        prefs = new Preferences(data);
        friends = new FriendBook(data);
        saves = System.IO.Path.Combine(data, "Saved", "SaveGames");
        Text = "Riftwild";
        // KeyPreview sends keys to the form's handlers, and DoubleBuffered prevents flicker when
        // the full scene is repainted on every tick.
        DoubleBuffered = KeyPreview = true;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(10, 24, 25);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        // Largest whole 16:9 size that fits the working area, capped at 108 per unit. For a
        // 1920×1040 area, 1920/16 = 120 and 1040/9 = 115, so the cap gives 1728×972. For 1366×728,
        // 1366/16 = 85 and 728/9 = 80, giving 1280×720.
        int scale = Math.Min(108, Math.Min(work.Width / 16, work.Height / 9));
        ClientSize = new Size(scale * 16, scale * 9);
        string[] art = { "Flight", "Snowmere", "Endleaf" };
        // The three embedded pictures are stretched once to the client size in a
        // premultiplied-alpha format, so each frame only crops and blends them. They are not
        // rebuilt on resize.
        for (int i = 0; i < views.Length; i++)
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(art[i]))
            using (var source = Image.FromStream(stream)) {
                views[i] = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppPArgb);
                using (var graph = Graphics.FromImage(views[i])) {
                    graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graph.DrawImage(source, new Rectangle(Point.Empty, ClientSize));
                }
            }
        // Repaint interval in milliseconds: 30 when the preferences report a recommendation of 1,
        // otherwise 15.
        motion.Interval = prefs.PC.Recommendation == 1 ? 30 : 15;
        // The tick only requests a repaint. OnPaint advances the playhead from the stopwatch, so
        // late ticks slow nothing down.
        motion.Tick += (sender, args) => { if (travel.IsRunning) Invalidate(); };
        // Any visibility or size change re-evaluates both the animation and the music rules.
        Shown += (sender, args) => { UpdateMotion(); UpdateMusic(); };
        Resize += (sender, args) => { UpdateMotion(); UpdateMusic(); };
        VisibleChanged += (sender, args) => { UpdateMotion(); UpdateMusic(); };
        // Setting leaving before UpdateMusic makes the music stop as the window starts to close.
        FormClosing += (sender, args) => { leaving = true; UpdateMusic(); };
        // Builds the Home items so the form is usable at once; Main may switch to Worlds right
        // after.
        Open(Page.Home);
    }
    void UpdateMotion() {
        // Animates only on Home, while visible and not minimized, outside test modes, and when
        // Windows menu animation is enabled.
        bool animate = Visible && !checking && page == Page.Home &&
            WindowState != FormWindowState.Minimized && SystemInformation.IsMenuAnimationEnabled;
        if (animate) { travel.Start(); motion.Start(); }
        else { motion.Stop(); travel.Reset(); }
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            // Music first, because DisposeMusic marks the form as leaving and so silences any
            // pending load callback.
            DisposeMusic();
            motion.Dispose();
            foreach (Bitmap view in views) if (view != null) view.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Routes every launch. For the game, prefs.Launch builds the argument tail, flagged as a
    /// new-world start when the mode begins with "-NinthBell ". Other files get mode unchanged.
    /// </summary>
    void Play(string mode, string file = engine) {
        string tail = file == engine ? prefs.Launch(mode, true, mode.StartsWith("-NinthBell ", StringComparison.Ordinal), false) : mode;
        // In checking mode the intended command line is only recorded for Check's take helper, and
        // nothing starts.
        if (checking) { lastLaunch = file + " " + tail; return; }
        // Music stops before the game starts so the two never overlap. If the start fails, leaving
        // is cleared again so music can resume, and the exception text is shown.
        leaving = true; UpdateMusic();
        try { Run(file, tail, false); Close(); }
        catch (Exception error) { leaving = false; UpdateMusic(); this.error = error.Message; Invalidate(); }
    }
    /// <summary>
    /// Page rows are placed at x 78. Home rows are 376×46 and all other pages use 490×57; callers
    /// set only the vertical position.
    /// </summary>
    void Add(int y, string title, string hint, int icon, Action click, Action<int> change = null) {
        items.Add(new Item {
            Bounds = new Rectangle(78, y, page == Page.Home ? 376 : 490, page == Page.Home ? 46 : 57),
            Name = title, Hint = hint, Icon = icon, Click = click, Change = change
        });
    }
    static string Endpoint(string input) {
        // The \z anchor rejects trailing text, including a final newline, so nothing beyond the
        // address can reach the game's command line.
        if (!Regex.IsMatch(input, @"^[0-9]{1,3}(\.[0-9]{1,3}){3}(:[0-9]{1,5})?\z")) return null;
        var parts = input.Split(':');
        int port = parts.Length == 2 ? int.Parse(parts[1]) : 7777;
        if (port < 1024 || port > 65535 || port == 3000 || port == 3100) return null;
        foreach (string octet in parts[0].Split('.')) if (int.Parse(octet) > 255 || octet.Length > 1 && octet[0] == '0') return null;
        var ip = parts[0].Split('.');
        return int.Parse(ip[0]) == 0 || int.Parse(ip[0]) >= 224 || ip[3] == "255" ? null : parts[0] + ":" + port;
    }
    /// <summary>
    /// Slots are passed zero-based, so the third row launches with -RiftSlot=2.
    /// </summary>
    string Campaign(int index) { return "-NinthBell -RiftSlot=" + index; }
    /// <summary>
    /// Adds the row for save slot n, 0 to 5, either as an empty-slot entry or as a summary of the
    /// save file.
    /// </summary>
    void World(int n) {
        // Slot 0 reads NinthBell.json, and slot n reads NinthBell-(n+1).json. For example, slot 2
        // reads NinthBell-3.json.
        string file = System.IO.Path.Combine(saves, n == 0 ? "NinthBell.json" : "NinthBell-" + (n + 1) + ".json");
        string number = (n + 1).ToString("00");
        // Rows are spaced 64 units apart, starting at 199.
        int y = 199 + 64 * n;
        if (!System.IO.File.Exists(file)) {
            // Choosing an empty slot clears the previous seed and era, so the New page always
            // starts blank and on the first era.
            Add(y, "New world", "Empty slot  " + number, 1, () => { slot = n; seed = ""; era = 0; Open(Page.New); });
            return;
        }
        try {
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(file));
            // A missing key or a value that cannot be converted throws here and falls through to
            // the unreadable-save row.
            int version = Convert.ToInt32(data["version"]), mission = Convert.ToInt32(data["mission"]);
            // Version 2 saves store their region. Version 1 derives it as one region per 24
            // missions, capped at 7. For example, mission 100 gives region 4, which shows the
            // second era.
            int region = version == 2 ? Convert.ToInt32(data["region"]) : Math.Min(7, mission / 24);
            // Anything outside versions 1–2, missions 0–192 or regions 0–7 is treated as
            // unreadable.
            if (version < 1 || version > 2 || mission < 0 || mission > 192 || region < 0 || region > 7) throw new FormatException();
            // Mission 192 is shown as the epilogue. Any other mission m shows as chapter m + 1.
            string chapter = mission == 192 ? "Epilogue" : "Ch. " + (mission + 1);
            if (version == 2) chapter += "   /   Seed " + Convert.ToInt32(data["seed"]);
            // Regions 0–2 show the first era, 3–4 the second and 5–7 the third. Clicking the row
            // resumes that slot.
            Add(y, number + "     " + eras[region < 3 ? 0 : region < 5 ? 1 : 2], chapter, 0, () => Play(Campaign(n)));
        } catch (Exception) {
            // Unreadable saves are never launched; clicking only shows a warning, and the file is
            // left untouched.
            Add(y, number + "     Unreadable save", "Protected", 8, () => error = "Back up this save before attempting recovery.");
        }
    }
    void Open(Page next) {
        // Every screen starts with focus on its first item and no message. Callers that want
        // feedback must set it after calling Open.
        items.Clear(); focus = 0; error = ""; feedback = "";
        // page must be assigned before UpdateMotion, which only animates on Home.
        page = next; UpdateMotion();
        switch (page) {
            case Page.Home:
                Add(218, "Play campaign", "SOLO  /  CO-OP", 0, () => Open(Page.Worlds));
                Add(269, "Join online", "", 2, () => Open(Page.Online));
                Add(320, "Timebreak", "4v4  /  PLAYTEST", 3, () => Play("", timebreak));
                Add(371, "Explore valley", "", 4, () => Play("", engine));
                Add(422, "Friends", "", 13, () => Open(Page.Friends));
                Add(473, "Tutorial", "", 5, () => Open(Page.Tutorial));
                Add(524, "Editions", "PREVIEW", 15, () => Open(Page.Editions));
                Add(575, "Settings", "", 6, () => Open(Page.Settings));
                break;
            case Page.Worlds:
                // Rows 0–5 are the six save slots. The focus is then moved to the slot number
                // stored in AtlasSlot.txt if it reads as 0–5; a missing or locked file leaves
                // focus on row 0.
                for (int i = 0; i < 6; i++) World(i);
                try {
                    int chosen;
                    if (int.TryParse(System.IO.File.ReadAllText(System.IO.Path.Combine(saves, "AtlasSlot.txt")), out chosen) && chosen >= 0 && chosen < 6) focus = chosen;
                } catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
                break;
            case Page.New:
                // Enter steps the era forward through Cycle. Adding 3 keeps the remainder
                // positive, so era 0 stepped back by 1 becomes 2.
                Add(235, "Starting era", "", 4, () => Cycle(1), d => era = (era + 3 + d) % 3);
                // Seed field. Clicking it only focuses it, and Enter from it moves on to Generate
                // world.
                Add(387, "", "", 9, () => focus = 1);
                Add(523, "Generate world", "", 1, () => {
                    // Blank means a random seed, but any all-zero entry such as "000" parses to 0
                    // and is refused.
                    if (seed != "" && int.Parse(seed) == 0) { error = "Choose a positive seed or leave it blank."; return; }
                    // The era is passed one-based. For example, slot 1, era 1 and seed 836207 give
                    // "-NinthBell -RiftSlot=1 -RiftEra=2 -RiftSeed=836207" before prefs.Launch
                    // appends its options.
                    Play(Campaign(slot) + " -RiftEra=" + (era + 1) + (seed == "" ? "" : " -RiftSeed=" + seed));
                });
                break;
            case Page.Online:
                Add(240, "", "", 9, () => focus = 0);
                // The typed text is sent to the game only after Endpoint normalizes it, so the
                // game always receives an explicit port.
                Add(316, "Join session", "", 2, () => { string endpoint = Endpoint(address); if (endpoint == null) { error = "Enter a valid host IPv4 address and game port."; focus = 0; return; } Play(endpoint); });
                // Not the engine, so Play passes an empty argument string, and Run opens this
                // script through the shell.
                Add(451, "Host with friends", "Setup assistant", 3, () => Play("", "Play with Friends.cmd"));
                Add(519, "Realm sign-in", "Server required", 4, () => Play("-RiftwildOnline"));
                break;
            case Page.Tutorial:
                Add(522, "Start guided walk", "", 5, () => Play("-RiftTutorial"));
                break;
            case Page.Settings:
                string[] rows = { "Graphics", "Resolution", "Frame limit", "Adaptive resolution", "Display" };
                // index is copied per row so each lambda changes its own setting. Values wrap
                // within prefs.Choices[index], and every change is saved at once. If saving fails,
                // the new value still applies to this launch.
                for (int i = 0; i < rows.Length; i++) { int index = i; Add(226 + i * 63, rows[i], "", 7, () => Cycle(1), d => { int options = prefs.Choices[index].Length; prefs.Value[index] = (prefs.Value[index] + options + d) % options;
                        try { prefs.Save(); }
                        catch (Exception) { error = "Could not save. Changes apply for this launch only."; }
                    }); }
                break;
            case Page.Editions:
                EditionsMenu();
                break;
            case Page.Friends:
            case Page.AddFriend:
            case Page.Contact:
            case Page.RemoveFriend:
                FriendMenu();
                break;
        }
        // Back, minimize and close are added after the page's own rows. Keyboard cycling counts
        // everything except the last two, so Back stays reachable with Tab.
        if (page != Page.Home) items.Add(new Item { Bounds = new Rectangle(76, 643, 150, 46), Name = "Back", Icon = 10, Click = Back });
        // The minimize and close boxes are placed to the right of the speaker toggle, at the same
        // height.
        items.Add(new Item { Bounds = new Rectangle(1162, 24, 42, 42), Icon = 11, Click = () => WindowState = FormWindowState.Minimized });
        items.Add(new Item { Bounds = new Rectangle(1210, 24, 42, 42), Icon = 12, Click = Close });
        // Resets a hand or I-beam cursor left over from the previous screen's layout.
        Cursor = Cursors.Default; Invalidate();
    }
    /// <summary>
    /// Escape and Back follow the same tree. RemoveFriend returns to Contact, Contact and AddFriend
    /// return to Friends, New returns to Worlds, other pages return to Home, and Home closes the
    /// window.
    /// </summary>
    void Back() {
        if (page == Page.Home) { Close(); return; }
        if (page == Page.RemoveFriend) Open(Page.Contact);
        else if (page == Page.Contact || page == Page.AddFriend) Open(Page.Friends);
        else Open(page == Page.New ? Page.Worlds : Page.Home);
    }
    /// <summary>
    /// Applies a step of -1 or +1 to the focused selector. It does nothing on plain buttons, but
    /// still repaints.
    /// </summary>
    void Cycle(int d) { if (items[focus].Change != null) items[focus].Change(d); Invalidate(); }
    int At(Point mouse) {
        // Converts window pixels to logical units with integer division and returns the first item
        // containing the point, or -1. For example, x 864 in a 1728-wide window maps to 640.
        return items.FindIndex(i => i.Bounds.Contains(mouse.X * 1280 / ClientSize.Width, mouse.Y * 720 / ClientSize.Height));
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        // The hit test runs before the button check, but only left presses act.
        int found = At(e.Location);
        bool onSpeaker = OverMusic(e.Location);
        if (overSpeaker != onSpeaker) { overSpeaker = onSpeaker; Invalidate(); }
        if (onSpeaker) Cursor = Cursors.Hand;
        else {
            // Over a text field the cursor becomes an I-beam, and over any other item a hand.
            Cursor = found < 0 ? Cursors.Default : items[found].Icon == 9 ? Cursors.IBeam : Cursors.Hand;
            // Hover moves focus only while the focused item is not a text field, so moving the
            // mouse cannot pull keyboard input away from a field.
            if (found >= 0 && focus != found && items[focus].Icon != 9) { focus = found; Invalidate(); }
        }
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        int found = At(e.Location);
        if (e.Button != MouseButtons.Left) return;
        // The speaker is checked first because it is not in items.
        if (OverMusic(e.Location)) { ToggleMusic(); return; }
        if (found >= 0) {
            focus = found;
            // On a selector row, a press left of logical x 367 steps back and anything further
            // right steps forward, matching the arrows drawn at 335 and 539.
            if (items[found].Change != null) Cycle(e.X * 1280 / ClientSize.Width < 367 ? -1 : 1);
            else items[found].Click();
            Invalidate();
        } else if (e.Y * 720 / ClientSize.Height < 105) {
            // A press on empty space in the top 105 logical units is handed to Windows as a
            // title-bar press, so the borderless window can be dragged from there.
            ReleaseCapture(); SendMessage(Handle, 161, (IntPtr)2, IntPtr.Zero);
        }
    }
    /// <summary>
    /// Every change to a text field's value goes through here, whether typed, deleted or pasted. On
    /// AddFriend it goes to EditFriend; otherwise it validates the whole new value.
    /// </summary>
    void Edit(string value) {
        if (page == Page.AddFriend) { EditFriend(value); Invalidate(); return; }
        bool generator = page == Page.New;
        if (!Regex.IsMatch(value, generator ? @"^[0-9]{0,9}\z" : @"^[0-9.:]{0,21}\z")) {
            error = generator ? "Use up to nine digits." : "Use only digits, dots and one optional port.";
        } else {
            error = "";
            if (generator) seed = value; else address = value;
        }
        Invalidate();
    }
    /// <summary>
    /// Text of the field being edited: the code or nickname on AddFriend depending on focus, the
    /// seed on New, and the address everywhere else.
    /// </summary>
    string Input { get { return page == Page.AddFriend ? focus == 0 ? code : nickname : page == Page.New ? seed : address; } }
    protected override void OnKeyPress(KeyPressEventArgs e) {
        // Characters are appended only while a text field has focus. Control characters are left
        // to ProcessCmdKey.
        if (items[focus].Icon == 9 && !char.IsControl(e.KeyChar)) Edit(Input + e.KeyChar);
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys key) {
        if (key == Keys.F7) {
            // Holding the key switches music once, yet the key is always consumed. The release
            // is tracked in OnKeyUp, because Mono sets LParam's repeat bit on every press.
            if (!musicKeyHeld) ToggleMusic();
            musicKeyHeld = true;
            return true;
        }
        // Excludes the minimize and close boxes from Tab and arrow cycling.
        int count = items.Count - 2;
        bool editing = items[focus].Icon == 9;
        // Letting Space through as an ordinary key on AddFriend fields makes OnKeyPress receive
        // it, so codes and nicknames can contain spaces.
        if (page == Page.AddFriend && editing && key == Keys.Space) return false;
        // On the friend list, Left and Right page through contacts instead of stepping a selector.
        if (page == Page.Friends && (key == Keys.Left || key == Keys.Right)) {
            TurnList(key == Keys.Left ? -1 : 1);
            return true;
        }
        switch (key) {
            case Keys.Escape: Back(); return true;
            // Wraps at both ends. For example, Up from row 0 on Home, with 8 rows, goes to row 7,
            // Settings.
            case Keys.Down: case Keys.Tab: focus = (focus + 1) % count; break;
            case Keys.Up: case Keys.Tab | Keys.Shift: focus = (focus + count - 1) % count; break;
            case Keys.Left: Cycle(-1); break;
            case Keys.Right: Cycle(1); break;
            case Keys.Return: case Keys.Space:
                // Enter or Space in a field moves focus to the next item and activates it. From
                // the seed field this runs Generate world, and from the address field Join
                // session.
                if (editing) focus++;
                items[focus].Click();
                break;
            case Keys.Back:
                // Backspace re-validates the shortened value through Edit like any other change.
                if (editing && Input.Length > 0) Edit(Input.Substring(0, Input.Length - 1));
                break;
            case Keys.Delete: if (editing) Edit(""); break;
            case Keys.V | Keys.Control:
                // Pasted text is trimmed and then validated as a whole. A busy clipboard raises
                // ExternalException, which is shown as a message instead of crashing the menu.
                if (editing) try { Edit((checking ? testClipboard : Clipboard.GetText()).Trim()); } catch (ExternalException) { error = "Clipboard is busy."; }
                break;
            default: return base.ProcessCmdKey(ref msg, key);
        }
        Invalidate();
        return true;
    }
    static void Box(Graphics g, Color color, Rectangle bounds) { using (var brush = new SolidBrush(color)) g.FillRectangle(brush, bounds); }
    /// <summary>
    /// coords holds x,y pairs drawn as one open polyline with round joins. A trailing odd value is
    /// ignored.
    /// </summary>
    static void Line(Graphics g, Color c, float w, params int[] coords) {
        var pts = new Point[coords.Length / 2];
        for (int i = 0; i < pts.Length; i++) pts[i] = new Point(coords[2 * i], coords[2 * i + 1]);
        using (var pen = new Pen(c, w) { LineJoin = LineJoin.Round }) g.DrawLines(pen, pts);
    }
    /// <summary>
    /// size is in pixels of the 1280×720 space. The text is vertically centred on y in a box 2 ×
    /// size tall, trimmed with an ellipsis, and runs to the canvas's right edge unless a width is
    /// given.
    /// </summary>
    static void TextAt(Graphics g, string text, int x, int y, int size, Color color, bool bold = false, int width = 0, bool serif = false, bool right = false) {
        using (var font = new Font(serif ? "Georgia" : "Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
        using (var brush = new SolidBrush(color)) using (var format = new StringFormat(StringFormat.GenericTypographic)) {
            format.Alignment = right ? StringAlignment.Far : StringAlignment.Near;
            format.LineAlignment = StringAlignment.Center;
            format.Trimming = StringTrimming.EllipsisCharacter;
            format.FormatFlags |= StringFormatFlags.NoWrap;
            g.DrawString(text, font, brush, new RectangleF(x, y - size, width == 0 ? 1280 - x : width, size * 2), format);
        }
    }
    /// <summary>
    /// An outlined diamond with half-diagonal s centred on (x, y), closed by repeating its first
    /// point.
    /// </summary>
    static void Diamond(Graphics g, int x, int y, int s, Color color) { Line(g, color, 1.5f, x - s, y, x, y - s, x + s, y, x, y + s, x - s, y); }
    /// <summary>
    /// Draws icon number kind centred on (x, y). The transform is saved and restored so callers
    /// keep their own, and kinds without a case draw nothing.
    /// </summary>
    static void Emblem(Graphics g, int x, int y, int kind, Color c) {
        GraphicsState state = g.Save(); g.TranslateTransform(x, y);
        switch (kind) {
            case 0: Line(g, c, 2, -10, 7, -10, -9, -3, -8, 0, -6, 3, -8, 10, -9, 10, 7, 4, 8, 0, 10, -4, 8, -10, 7); Line(g, c, 2, 0, -6, 0, 9); break;
            case 1: Line(g, c, 2, -9, 0, 9, 0); Line(g, c, 2, 0, -9, 0, 9); break;
            case 2: Diamond(g, -6, -6, 4, c); Diamond(g, 7, 0, 4, c); Diamond(g, -6, 7, 4, c);
                Line(g, c, 2, -6, -2, -6, 3); Line(g, c, 2, -2, -5, 4, -2); Line(g, c, 2, -2, 6, 4, 2); break;
            case 3: Line(g, c, 2, -11, -6, -5, 0, 0, -9, 5, 0, 11, -6, 8, 5, -8, 5, -11, -6); Line(g, c, 2, -8, 9, 8, 9); break;
            case 4: Line(g, c, 2, -12, 8, -2, -9, 8, 8, -12, 8); Line(g, c, 2, 4, 1, 8, -4, 14, 8, 8, 8); Line(g, c, 1.6f, -6, -1, -2, 2, 1, -1); break;
            case 5: using (var pen = new Pen(c, 1.8f)) g.DrawEllipse(pen, -11, -11, 22, 22); Line(g, c, 1.7f, 6, -6, 2, 2, -6, 6, -2, -2, 6, -6); break;
            case 6: for (int y2 = -7; y2 <= 7; y2 += 7) { Line(g, c, 2, -11, y2, 11, y2); int knob = y2 == 0 ? 5 : -5; Box(g, c, new Rectangle(knob - 2, y2 - 3, 5, 7)); } break;
            case 8: Diamond(g, 0, 0, 10, c); Line(g, c, 2, 0, -5, 0, 1); Box(g, c, new Rectangle(-1, 3, 2, 2)); break;
            case 10: Line(g, c, 2, -7, -8, 7, 0, -7, 8); break;
            case 13: Diamond(g, -4, -5, 5, c); Diamond(g, 7, -4, 4, c);
                Line(g, c, 2, -12, 9, -12, 6, -7, 2, -1, 2, 4, 6, 4, 9, -12, 9);
                Line(g, c, 2, 5, 2, 9, 2, 13, 6, 13, 9, 8, 9); break;
            case 14: Line(g, c, 2, -5, -6, 8, -6, 8, 9, -5, 9, -5, -6);
                Line(g, c, 2, -9, 5, -9, -10, 4, -10); break;
            case 15: Line(g, c, 2, -12, -3, -7, -9, 7, -9, 12, -3, 0, 10, -12, -3, 12, -3);
                Line(g, c, 1.5f, -5, -3, 0, -9, 5, -3, 0, 10, -5, -3); break;
        }
        g.Restore(state);
    }
    /// <summary>
    /// The gold crest, drawn around (x, y) with the same save-and-restore pattern as Emblem.
    /// </summary>
    static void Crest(Graphics g, int x, int y) {
        GraphicsState state = g.Save(); g.TranslateTransform(x, y);
        Line(g, gold, 1.5f, -32, -8, -16, 8, 0, 24, 32, -8);
        Line(g, gold, 2, -30, -1, -15, 14, -9, 14); Line(g, gold, 2, 30, -1, 15, 14, 9, 14);
        Diamond(g, 0, -6, 14, gold); Diamond(g, 0, -6, 6, gold);
        Line(g, gold, 2, -19, 4, -19, -13, 0, 6, 19, -13, 19, 4); Line(g, gold, 2, 0, -25, 0, -16);
        g.Restore(state);
    }
    /// <summary>
    /// Clamps x to 0–1 and applies smoothstep, so fades ease in and out. For example, 0.25 gives
    /// 0.15625 and 0.5 gives 0.5.
    /// </summary>
    static double Smooth(double x) { x = Math.Max(0, Math.Min(1, x)); return x * x * (3 - 2 * x); }
    void Backdrop(Graphics g, int index, double t, double opacity) {
        Bitmap art = views[index];
        // z runs from 0 at t = -Dissolve, when the image starts fading in, to 1 at t = Period,
        // when it is gone. Its pan is therefore continuous from fade-in to hand-off.
        double z = (t + Dissolve) / (Period + Dissolve);
        // The crop slides right from 0.9% to 8.3% of the width and up from 7.4% to 5.8% of the
        // height, always showing 1/1.165 of the picture. This gives a slow pan with slight
        // magnification.
        float x = (float)(art.Width * (0.009 + 0.074 * z));
        float y = (float)(art.Height * (0.074 - 0.016 * z));
        float width = art.Width / 1.165f, height = art.Height / 1.165f;
        Rectangle target = new Rectangle(0, 0, 1280, 720);
        // Fully opaque images skip ImageAttributes, and an opacity of 0 draws nothing.
        if (opacity >= 1) g.DrawImage(art, target, x, y, width, height, GraphicsUnit.Pixel);
        else if (opacity > 0) using (var attributes = new ImageAttributes()) {
            // Matrix33 scales the alpha channel, so the crop is drawn at the given opacity.
            var matrix = new ColorMatrix(); matrix.Matrix33 = (float)opacity; attributes.SetColorMatrix(matrix);
            g.DrawImage(art, target, x, y, width, height, GraphicsUnit.Pixel, attributes);
        }
    }
    /// <summary>
    /// Paints one full frame in logical coordinates. Callers provide either the scaled window
    /// graphics or a 1280×720 bitmap, which is how the tests capture screens.
    /// </summary>
    void Scene(Graphics g) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.Bilinear;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        bool home = page == Page.Home;
        // The New page shows its chosen era at a fixed moment of 3.25 seconds, so (3.25 - 4.65) /
        // 1.85 is negative, the blend is 0, and the picture stays still. Other pages follow the
        // playhead.
        int index = page == Page.New ? era : (int)(playhead / Period) % 3;
        double cyclePosition = page == Page.New ? 3.25 : playhead % Period;
        // The blend stays 0 until 4.65 seconds into a 6.5-second cycle and reaches 1 at 6.5. For
        // example, at 5.575 seconds the next image is at half opacity.
        double blend = Smooth((cyclePosition - Period + Dissolve) / Dissolve);
        Backdrop(g, index, cyclePosition, 1);
        // The next image is drawn with a time shifted back by one Period. When the cycle wraps, it
        // continues from the same pan position as a full image.
        if (blend > 0) Backdrop(g, (index + 1) % 3, cyclePosition - Period, blend);
        g.PixelOffsetMode = PixelOffsetMode.Default;
        // The left side is darkened so the menu text stays readable. Other pages use a wider and
        // stronger shade than Home.
        using (var veil = new LinearGradientBrush(new Rectangle(0, 0, 1281, 720), ink, Color.Transparent, 0f)) {
            veil.InterpolationColors = new ColorBlend {
                Colors = new[] { Color.FromArgb(236, 6, 22, 24), Color.FromArgb(home ? 195 : 233, 9, 27, 30),
                    Color.FromArgb(home ? 38 : 68, 8, 24, 25), Color.FromArgb(0, 8, 24, 25) },
                Positions = new[] { 0, home ? .31f : .44f, home ? .56f : .61f, 1 }
            };
            g.FillRectangle(veil, 0, 0, 1280, 720);
        }
        // The vertical band darkens the top and, more heavily, the bottom, where the hints and
        // status line sit.
        using (var edge = new LinearGradientBrush(new Rectangle(0, 0, 1280, 721), ink, Color.Transparent, 90)) {
            edge.InterpolationColors = new ColorBlend { Colors = new[] {
                Color.FromArgb(131, 7, 20, 23), Color.FromArgb(0, 7, 20, 23), Color.FromArgb(0, 7, 20, 23), Color.FromArgb(239, 7, 20, 23) },
                Positions = new[] { 0, .2f, .65f, 1 } };
            g.FillRectangle(edge, 0, 0, 1280, 720);
        }
        Color ornament = Color.FromArgb(130, gold);
        if (home) {
            Line(g, ornament, 1, 83, 68, 228, 68); Line(g, ornament, 1, 304, 68, 449, 68);
            Crest(g, 266, 68);
            TextAt(g, "RIFTWILD", 76, 133, 67, white, true, 450, true);
            TextAt(g, "T H E    N I N T H    B E L L", 176, 182, 15, gold, true);
            Box(g, Color.FromArgb(52, 147, 201, 188), new Rectangle(78, 650, 47, 28)); TextAt(g, "↑ ↓", 85, 663, 17, gold, true);
            TextAt(g, "Navigate", 135, 663, 16, white);
            Box(g, Color.FromArgb(52, 147, 201, 188), new Rectangle(218, 650, 61, 28)); TextAt(g, "ENTER", 226, 664, 14, gold, true);
            TextAt(g, "Select", 289, 663, 16, white);
            Box(g, Color.FromArgb(52, 147, 201, 188), new Rectangle(356, 650, 44, 28)); TextAt(g, "ESC", 365, 664, 14, gold, true);
            TextAt(g, "Quit", 410, 663, 16, white);
        } else {
            Crest(g, 108, 70);
            TextAt(g, "R I F T W I L D", 155, 70, 17, gold, true);
            Line(g, ornament, 1, 302, 70, 562, 70); Diamond(g, 566, 70, 4, gold);
            // Titles are indexed by the page's numeric value, with an empty entry for Home, so
            // this array must follow the order of the Page enum.
            TextAt(g, new[] { "", "Your worlds", "New world", "Join online", "First steps", "Settings",
                "Editions", "Friends", "Add a friend", "Friend details", "Remove friend?" }[(int)page], 78, 128, 47, white, false, 520, true);
            // Subtitles use the same indexing as the titles, and the New page shows its slot
            // one-based and zero-padded.
            TextAt(g, new[] { "", "Choose a save or begin a new journey.", "The Ninth Bell     /     Slot 0" + (slot + 1),
                "Join a friend in the valley. For matches, choose Timebreak.",
                "Learn the controls on a guided walk through the valley.", "These settings apply before your world loads.",
                "Planned prices in USD. Everything in this playtest is free.", "Your contacts are saved on this PC.",
                "Exchange friend codes, then give your friend a nickname.", "This nickname is visible only on this PC.",
                "This only removes the contact from this PC." }[(int)page], 80, 174, 18, mist);
            // Covers Friends, AddFriend, Contact and RemoveFriend, which are declared last in
            // Page.
            if (page >= Page.Friends) DrawFriends(g);
            if (page == Page.Editions) DrawEditions(g);
            if (page == Page.New) {
                TextAt(g, journeys[era], 83, 319, 17, mist);
                TextAt(g, "WORLD SEED     /     OPTIONAL", 82, 366, 14, gold, true);
                TextAt(g, "Leave blank for a fresh map and story.", 83, 469, 17, mist);
            }
            if (page == Page.Online) {
                TextAt(g, "HOST ADDRESS     /     IPv4", 82, 218, 14, gold, true);
                TextAt(g, "Default port 7777    /    Paste an invite with Ctrl + V", 82, 400, 16, mist);
            }
            if (page == Page.Tutorial) {
                string[] keys = { "W A S D", "SHIFT", "SPACE", "I", "1  –  8", "E" };
                string[] uses = { "Move   /   Look around with the mouse", "Hold while moving to sprint",
                    "Jump or vault an obstacle", "Open or close your inventory", "Select a hotbar slot", "Interact with people and objects" };
                for (int i = 0; i < keys.Length; i++) {
                    int y = 236 + i * 46;
                    Box(g, Color.FromArgb(52, 147, 201, 188), new Rectangle(80, y - 16, 92, 34));
                    TextAt(g, keys[i], 94, y, 16, gold, true);
                    TextAt(g, uses[i], 190, y, 18, white);
                }
            }
            if (page == Page.Settings) {
                // RAM is stored in MiB and shown in GiB with at most one decimal. For example,
                // 16384 shows as "16 GiB".
                TextAt(g, prefs.PC.GPU + "   /   " + (prefs.PC.Ram / 1024.0).ToString("0.#") + " GiB RAM",
                    80, 568, 16, white, true, 496);
                TextAt(g, "Press F8 in game for frame time, FPS, render scale and ping.", 80, 593, 16, mist);
            }
        }
        for (int i = 0; i < items.Count; i++) {
            Item item = items[i];
            Rectangle r = item.Bounds;
            bool active = i == focus;
            int side = r.Y + r.Height / 2;
            // The focused row is drawn in gold with dark text, and every other row in dark with
            // light text.
            Color tone = active ? ink : white;
            if (item.Icon == 11 || item.Icon == 12) {
                Box(g, active ? gold : Color.FromArgb(140, ink), r);
                if (item.Icon == 11) { Line(g, tone, 2, r.X + 14, side + 5, r.X + 28, side + 5); }
                else { Line(g, tone, 2, r.X + 15, side - 6, r.X + 27, side + 6); Line(g, tone, 2, r.X + 27, side - 6, r.X + 15, side + 6); }
            } else if (item.Icon == 10) {
                Line(g, active ? white : gold, 2, 101, side - 7, 93, side, 101, side + 7);
                TextAt(g, item.Name, 120, side, 18, active ? gold : white, true);
                TextAt(g, "ESC", 190, side + 1, 13, active ? white : mist, true);
            } else {
                if (active) {
                    using (var brush = new LinearGradientBrush(r, Color.FromArgb(249, 222, 166), Color.FromArgb(224, 174, 94), 0f)) g.FillRectangle(brush, r);
                    using (var pen = new Pen(Color.FromArgb(138, 127, 84, 38))) g.DrawRectangle(pen, r.X + 4, r.Y + 4, r.Width - 8, r.Height - 8);
                    Diamond(g, r.X - 13, side, 5, gold);
                } else { Box(g, Color.FromArgb(150, 13, 40, 42), r); Line(g, Color.FromArgb(75, 187, 216, 198), 1, r.X, r.Bottom, r.Right, r.Bottom); }
                if (item.Icon == 9) {
                    if (page == Page.AddFriend) DrawFriendInput(g, i, r, active, tone);
                    else {
                    // An empty field shows dimmed sample text: "Random" for the seed and an
                    // example address for the host. The bar after the text marks the focused
                    // field.
                    string value = Input == "" ? page == Page.New ? "Random" : "192.168.1.5:7777" : Input;
                    TextAt(g, value + (active ? "  |" : ""), r.X + 22, side, 21, Input == "" ? Color.FromArgb(166, tone) : tone);
                    TextAt(g, "DEL   Clear", r.X + 370, side, 14, tone, true);
                    }
                } else if (item.Change != null) {
                    TextAt(g, item.Name, r.X + 19, side, 19, tone, true);
                    Line(g, tone, 2, 340, side - 5, 335, side, 340, side + 5); Line(g, tone, 2, 539, side - 5, 544, side, 539, side + 5);
                    // Selector rows show their current value right-aligned between the arrows: the
                    // setting's description from prefs on Settings, or the era name on the New
                    // page.
                    TextAt(g, page == Page.Settings ? prefs.Description(i) : eras[era], 352, side, 18, tone, false, 171, false, true);
                } else {
                    Emblem(g, r.X + 33, side, item.Icon, active ? ink : gold);
                    // Name width depends on the page, so names never run under the right-aligned
                    // hints. Friend rows with a hint get 211, rows narrower than 180 reserve 72,
                    // and wider ones reserve 106.
                    int nameWidth = page == Page.Worlds ? 202 : page >= Page.Friends ? item.Hint != "" ? 211 : r.Width - (r.Width < 180 ? 72 : 106) : 310;
                    TextAt(g, item.Name, r.X + 63, side, home ? 23 : 20, tone, true, nameWidth);
                    // A hint is drawn right-aligned and ending 21 units before the row's edge.
                    // Focused wide rows without a hint show an arrow instead.
                    if (item.Hint != "") TextAt(g, item.Hint, r.Right - 224, side + 1, home ? 13 : 15, active ? ink : mist, home, 203, false, true);
                    else if (active && r.Width >= 180) Emblem(g, r.Right - 32, side, 10, ink);
                }
            }
        }
        DrawMusic(g);
        // The message line sits above the key hints on Home and above the Back button elsewhere,
        // slightly lower on Friends. An error always hides feedback.
        int errorY = home ? 634 : page == Page.Friends ? 631 : 618;
        if (error != "") TextAt(g, error, 80, errorY, 16, Color.FromArgb(255, 185, 143), true, 580);
        else if (feedback != "") TextAt(g, feedback, 80, errorY, 16, gold, true, 540);
        // The location caption switches to the next image halfway through the crossfade.
        int previewEra = blend < .5 ? index : (index + 1) % 3;
        TextAt(g, spots[previewEra], 896, 646, 15, gold, true, 294, false, true);
        // Three progress bars: earlier images are full, the current one fills with its time, and
        // later ones are empty. For example, 3.25 seconds fills 25.5 of its 51 units.
        if (home) for (int i = 0; i < 3; i++) {
            int x = 1023 + i * 58;
            Line(g, Color.FromArgb(112, white), 2, x, 618, x + 51, 618);
            if (i == index) using (var pen = new Pen(gold, 3)) g.DrawLine(pen, x, 618, x + (float)(51 * cyclePosition / Period), 618);
            if (i < index) Line(g, gold, 3, x, 618, x + 51, 618);
        }
        // Shows the graphics tier name and frame cap taken from prefs.
        TextAt(g, prefs.Choices[0][prefs.Tier] + "    /    " + prefs.Cap + " FPS target", 905, 672, 17, white, false, 285, false, true);
        Diamond(g, 1219, 660, 12, gold); Diamond(g, 1219, 660, 5, gold);
    }
    protected override void OnPaint(PaintEventArgs e) {
        // Each paint adds the real time since the previous one, capped at 0.05 seconds, so a stall
        // advances the animation only a little.
        if (travel.IsRunning) { playhead += Math.Min(.05, travel.Elapsed.TotalSeconds); travel.Restart(); }
        // Maps the 1280×720 logical scene onto the real client size. This is the same ratio At and
        // OverMusic undo for the mouse.
        e.Graphics.ScaleTransform(ClientSize.Width / 1280f, ClientSize.Height / 720f);
        Scene(e.Graphics);
    }
    /// <summary>
    /// Writes one full loop of the Home animation as numbered bitmaps, from 0000.bmp to 1169.bmp,
    /// at 60 frames per second.
    /// </summary>
    void Preview(string folder) {
        checking = true;
        using (var bitmap = new Bitmap(1280, 720, PixelFormat.Format24bppRgb))
        using (var graph = Graphics.FromImage(bitmap)) {
            for (int frame = 0; frame < 3 * Period * PreviewHz; frame++) {
                playhead = frame / (double)PreviewHz;
                Scene(graph);
                bitmap.Save(System.IO.Path.Combine(folder, frame.ToString("D4") + ".bmp"), ImageFormat.Bmp);
            }
        }
    }
    /// <summary>
    /// Drives the menu through its screens and routes without user input. Each check throws on the
    /// first mismatch, which Main then writes to failure.txt. On success, every recorded launch and
    /// the hardware summary go to checked.txt.
    /// </summary>
    void Check(string folder) {
        checking = true;
        var launches = new List<string>();
        // Each launching step must have recorded a command line starting with the expected prefix.
        // The line is then consumed so the next check cannot match a stale one.
        Action<string> take = prefix => {
            if (lastLaunch == null || !lastLaunch.StartsWith(prefix)) throw new Exception("Unexpected route " + lastLaunch);
            launches.Add(lastLaunch); lastLaunch = null;
        };
        // When test saves exist, the third slot must read as a second-era save with seed 836207,
        // and resuming it must pass -RiftSlot=2.
        if (System.IO.Directory.Exists(saves)) {
            Open(Page.Worlds);
            if (items[2].Icon != 0 || items[2].Name.IndexOf(eras[1]) < 0 || !items[2].Hint.Contains("836207"))
                throw new Exception("Reload city");
            items[2].Click(); take("Riftwild Game.exe -NinthBell -RiftSlot=2 -RiftQuality=");
        }
        // Screenshots of each fixed screen are saved as PNG files named after the page.
        foreach (Page screen in new[] { Page.Home, Page.Worlds, Page.New, Page.Online, Page.Tutorial, Page.Settings }) {
            Open(screen); using (var bitmap = new Bitmap(1280, 720)) using (var graph = Graphics.FromImage(bitmap)) {
                Scene(graph); bitmap.Save(System.IO.Path.Combine(folder, screen + ".png"), ImageFormat.Png); }
        }
        // Exercises Endpoint's default port, port bans, trailing text, first-octet, octet-range
        // and port-range rules.
        if (Endpoint("127.0.0.1") != "127.0.0.1:7777" || Endpoint("1.2.3.4:3100") != null ||
            Endpoint("1.2.3.4:7777 -exec") != null || Endpoint("255.2.3.4") != null ||
            Endpoint("1.2.3.999") != null || Endpoint("1.2.3.4:88888") != null)
            throw new Exception("Address validation");

        Open(Page.Home);
        items[0].Click();
        if (page != Page.Worlds) throw new Exception("Atlas");
        items[1].Click();
        if (page != Page.New) throw new Exception("Empty slot");
        // Steps the era to 1, enters a seed and generates. The tail ends with a space, so
        // prefs.Launch is expected to add nothing more for a new world in this setup.
        Cycle(1); Edit("836207"); items[2].Click();
        take("Riftwild Game.exe -NinthBell -RiftSlot=1 -RiftEra=2 -RiftSeed=836207 ");
        Open(Page.Online); Edit("127.0.0.1:47934");
        // Enter in the address field moves focus to Join session and activates it, checking the
        // keyboard route.
        var enter = new Message(); ProcessCmdKey(ref enter, Keys.Return);
        take("Riftwild Game.exe 127.0.0.1:47934 -RiftQuality=");
        items[2].Click(); take("Play with Friends.cmd ");
        items[3].Click(); take("Riftwild Game.exe -RiftwildOnline ");
        Open(Page.Tutorial); items[0].Click(); take("Riftwild Game.exe -RiftTutorial ");
        Open(Page.Home); items[2].Click(); take(timebreak + " ");
        items[3].Click(); take("Riftwild Game.exe  -RiftQuality=");

        var keyboard = new Message();
        // From the first Home row, Up wraps to Settings and Enter opens it.
        foreach (Keys key in new[] { Keys.Up, Keys.Return }) ProcessCmdKey(ref keyboard, key);
        if (page != Page.Settings) throw new Exception("Keyboard navigation to settings");
        // Steps each of the five settings once. Each change saves at once, and the reloaded
        // options must contain the expected flags.
        for (int i = 0; i < 5; i++) { focus = i; Cycle(1); }
        if (!new Preferences(folder).Options().Contains("-RiftQuality=Lite -RiftFPS=30 -RiftAdaptive=0 -d3d11 -ResX=960 -ResY=540 -windowed"))
            throw new Exception("Graphics persistence");
        ProcessCmdKey(ref keyboard, Keys.Escape);
        if (page != Page.Home) throw new Exception("Back from settings");
        CheckFriends(folder);
        CheckEditions(folder);
        CheckMusic(folder);
        // The check also records the detected hardware.
        launches.Add(prefs.PC.GPU + " / " + prefs.PC.Video + " MiB VRAM / " + prefs.PC.Ram + " MiB RAM");
        System.IO.File.WriteAllLines(System.IO.Path.Combine(folder, "checked.txt"), launches);
    }

    /// <summary>
    /// Adds a friend-screen button at any position, 54 units high. Add's standard bounds are
    /// replaced right after.
    /// </summary>
    void FriendButton(int x, int y, int width, string label, int icon, Action action) {
        Add(y, label, "", icon, action); items[items.Count - 1].Bounds = new Rectangle(x, y, width, 54);
    }
    /// <summary>
    /// Moves the list four entries at a time. A step that would start before 0 or past the last
    /// entry is ignored, leaving the page as it is.
    /// </summary>
    void TurnList(int direction) {
        int next = first + direction * perPage;
        if (next < 0 || next >= friends.Entries.Count) return;
        first = next; Open(Page.Friends);
        // Item 0 is Add a friend, so focus 1 puts the first contact of the new page under the
        // keyboard.
        if (friends.Entries.Count > 0) focus = 1;
    }
    void CopyFriend(string value) {
        try {
            // Copying replaces the error with confirmation feedback. A busy clipboard keeps the
            // previous text and reports it.
            if (checking) testClipboard = value; else Clipboard.SetText(value);
            feedback = "Friend code copied."; error = "";
        } catch (ExternalException) {
            error = "Clipboard is busy. Try copying again.";
        }
    }
    void PasteFriend() {
        // Pasting always targets the code field, regardless of the current focus.
        focus = 0;
        try { Edit((checking ? testClipboard : Clipboard.GetText()).Trim()); }
        catch (ExternalException) {
            error = "Clipboard is busy. Try pasting again.";
        }
    }
    /// <summary>
    /// Updates the AddFriend field named by focus: 0 is the code, anything else the nickname.
    /// </summary>
    void EditFriend(string value) {
        feedback = ""; error = "";
        if (focus == 0) {
            // Codes may contain up to 24 letters, digits, spaces and hyphens. Anything else clears
            // the field rather than keeping a partial code.
            if (!Regex.IsMatch(value, "^[a-zA-Z0-9 -]{0,24}\\z")) {
                code = ""; error = "Use the code from your friend's Friends menu."; return;
            }
            // A code FriendBook.Normalize accepts is stored in its form; otherwise the uppercased
            // text is kept so the user can keep typing.
            code = FriendBook.Normalize(value) ?? value.ToUpperInvariant();
        } else if (FriendBook.ValidName(value)) nickname = value;
        else error = "Use a short nickname of up to 24 letters or numbers.";
    }
    void FriendMenu() {
        switch (page) {
            case Page.Friends: {
                // Reloads the list on every visit. An empty return value means success, and any
                // other text is the error to show.
                error = friends.Refresh(null, null);
                // On a failed load only Try again is offered, and the side panel is left out
                // because DrawFriends also stops when there is no personal code.
                if (error != "") { Add(208, "Try again", "", 13, () => Open(Page.Friends)); return; }
                // Clamps first after removals to the last full page start. For example, five
                // entries with first 8 give 4; with no entries, (0 - 1) / 4 truncates to 0.
                if (first >= friends.Entries.Count) first = Math.Max(0, (friends.Entries.Count - 1) / perPage * perPage);
                Add(207, "Add a friend", "", 1, () => { code = nickname = ""; Open(Page.AddFriend); });
                for (int i = first; i < first + perPage && i < friends.Entries.Count; i++) {
                    var entry = friends.Entries[i];
                    // Each row shows the nickname with the code as its hint. The closure captures
                    // its own entry, so the clicked row opens that contact.
                    Add(308 + (i - first) * 63, entry.Value, entry.Key, 13, () => { selected = entry; Open(Page.Contact); });
                }
                if (first > 0) FriendButton(78, 561, 222, "Previous", 0, () => TurnList(-1));
                if (first + perPage < friends.Entries.Count) FriendButton(365, 561, 203, "Next", 0, () => TurnList(1));
                break;
            }
            case Page.AddFriend:
                FriendButton(78, 237, 337, "", 9, () => focus = 0);
                Add(356, "", "", 9, () => focus = 1);
                Add(455, "Save friend", "", 13, () => {
                    // Both fields are checked before anything is saved. Focus moves to the field
                    // at fault.
                    if (FriendBook.Normalize(code) == null) { error = "Check the friend code and try again."; focus = 0; return; }
                    if (nickname.Trim() == "") { error = "Choose a nickname first."; focus = 1; return; }
                    // Saving goes through Refresh with a code and nickname, and non-empty text is
                    // the reason it was refused.
                    error = friends.Refresh(code, nickname);
                    if (error != "") {
                        // If there is still no personal code the list cannot be used, so the
                        // screen switches to Friends and the message is restored after Open clears
                        // it. Otherwise the form stays open on the code field.
                        if (friends.Mine == null) { string alert = error; Open(Page.Friends); error = alert; } else focus = 0;
                        return;
                    }
                    // Returns to the first page, where the check expects the new contact to appear
                    // first, and confirms only if reloading the list succeeded.
                    first = 0; Open(Page.Friends); if (error == "") { focus = 1; feedback = "Friend saved on this PC."; }
                });
                // Added after Save friend, so Enter from the nickname field, which moves focus to
                // the next item, reaches Save rather than Paste.
                FriendButton(427, 237, 141, "Paste", 14, PasteFriend);
                break;
            case Page.Contact:
                Add(342, "Copy friend code", "", 14, () => CopyFriend(selected.Key));
                Add(410, "Remove friend", "", 8, () => Open(Page.RemoveFriend)); break;
            case Page.RemoveFriend:
                // Keep friend reuses Back, which returns from RemoveFriend to Contact.
                Add(342, "Keep friend", "", 13, Back);
                Add(410, "Confirm removal", "", 8, () => {
                    // Removal uses Refresh with only the code. The removal error takes priority
                    // over a reload error, and success is reported only when both succeed.
                    string alert = friends.Refresh(selected.Key, null); Open(Page.Friends);
                    if (alert != "") error = alert; else if (error == "") feedback = "Friend removed from this PC.";
                }); return;
        }
        // The side panel's buttons appear on Friends, AddFriend and Contact.
        FriendButton(743, 301, 387, "Copy my code", 14, () => CopyFriend(friends.Mine));
        FriendButton(743, 477, 387, "Open Timebreak", 3, () => Play("", timebreak));
    }
    void DrawFriends(Graphics g) {
        // Nothing extra is drawn when the list failed to load; the failure message and Try again
        // cover that screen.
        if (page == Page.Friends && friends.Mine == null) {
            return;
        }
        if (page == Page.Friends) {
            int count = friends.Entries.Count;
            TextAt(g, "SAVED FRIENDS     /     " + count, 80, 287, 14, gold, true);
            if (count == 0) {
                Box(g, Color.FromArgb(176, ink), new Rectangle(78, 309, 490, 170));
                Emblem(g, 116, 353, 13, gold);
                TextAt(g, "Your list is empty", 147, 353, 22, white, true);
                TextAt(g, "Share your code, then add your friend's code", 108, 403, 18, mist);
                TextAt(g, "and choose a nickname for them.", 108, 430, 18, mist);
            } else if (count > perPage) TextAt(g, "Page " + (first / perPage + 1) + " of " + ((count - 1) / perPage + 1), 378, 287, 15, mist, true, 189, false, true);
        } else if (page == Page.AddFriend) {
            TextAt(g, "FRIEND CODE", 80, 216, 14, gold, true);
            TextAt(g, "NICKNAME", 80, 334, 14, gold, true);
            TextAt(g, "Use Ctrl + V to paste. Delete clears a field.", 80, 552, 16, mist);
        } else {
            Box(g, Color.FromArgb(182, ink), new Rectangle(78, 207, 490, 116));
            Emblem(g, 118, 251, 13, gold);
            TextAt(g, selected.Value, 151, 248, 26, white, true, 395);
            TextAt(g, selected.Key, 151, 288, 19, gold, true);
            // The confirmation screen shows the contact card but not the side panel, matching
            // FriendMenu's early return.
            if (page == Page.RemoveFriend) return;
        }
        Box(g, Color.FromArgb(235, 8, 30, 33), new Rectangle(708, 200, 458, 368));
        Line(g, Color.FromArgb(155, gold), 1, 708, 200, 1166, 200);
        TextAt(g, "YOUR FRIEND CODE", 743, 233, 14, gold, true);
        TextAt(g, friends.Mine, 743, 269, 28, white, true);
        Line(g, Color.FromArgb(100, gold), 1, 743, 379, 1130, 379);
        TextAt(g, "TIMEBREAK     /     SAME-PC TEST", 743, 405, 14, gold, true);
        TextAt(g, "Open Party to create a room or paste", 743, 434, 17, white);
        TextAt(g, "a separate 16-character room code.", 743, 456, 17, white);
    }
    /// <summary>
    /// i is the item index. On AddFriend item 0 is the code field and item 1 the nickname field, so
    /// it also picks which value is drawn.
    /// </summary>
    void DrawFriendInput(Graphics g, int i, Rectangle r, bool chosen, Color color) {
        string value = i == 0 ? code : nickname;
        string display = value == "" ? i == 0 ? "RW-XXXX-XXXX-XXXX" : "Up to 24 characters" : value;
        TextAt(g, display + (chosen ? "  |" : ""), r.X + 19, r.Y + r.Height / 2, 20, value == "" ? Color.FromArgb(166, color) : color, false, r.Width - 31);
    }
    /// <summary>
    /// Runs the friend flow against a fresh, uniquely named folder and drives it through simulated
    /// clicks and keys. Along the way it checks own-code and duplicate refusal, paging,
    /// persistence, copying, removal and protection of an unreadable list.
    /// </summary>
    void CheckFriends(string folder) {
        string friendFolder = System.IO.Path.Combine(folder, "FriendTest-" + Guid.NewGuid().ToString("N"));
        friends = new FriendBook(friendFolder);
        var message = new Message();
        Action<Keys> key = k => ProcessCmdKey(ref message, k);
        Action<string> tap = title => {
            Item button = items.Find(item => item.Name == title);
            if (button == null) throw new Exception("Missing button " + title);
            Rectangle r = button.Bounds;
            // Clicks are aimed at the centre of the button, converted from logical units back to
            // window pixels, so they go through At like a real mouse.
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, (r.X + r.Width / 2) * ClientSize.Width / 1280,
                (r.Y + r.Height / 2) * ClientSize.Height / 720, 0));
        };
        Action<string> shot = name => { using (var bitmap = new Bitmap(1280, 720)) using (var graph = Graphics.FromImage(bitmap)) {
            Scene(graph); bitmap.Save(System.IO.Path.Combine(folder, name + ".png"), ImageFormat.Png); } };

        tap("Friends");
        if (page != Page.Friends || error != "") throw new Exception("Open friends " + error);
        shot("Friends-empty");
        tap("Copy my code");
        string own = testClipboard;
        if (FriendBook.Normalize(own) == null || own != friends.Mine) throw new Exception("Copy personal code");
        tap("Add a friend");
        tap("Paste"); key(Keys.Return);
        Edit("Sage"); key(Keys.Return);
        if (page != Page.AddFriend || !error.Contains("own code")) throw new Exception("Reject own code");
        // A bare 16-character code must be refused as a friend code.
        testClipboard = "1234567890abcdef"; key(Keys.V | Keys.Control); tap("Save friend");
        if (page != Page.AddFriend || error == "") throw new Exception("Reject room code");

        string[] names = { "Sage Moon", "Elían", "Orin", "Maple", "Juniper" };
        foreach (string name in names) {
            var identity = new FriendBook(System.IO.Path.Combine(friendFolder, name));
            if (identity.Refresh(null, null) != "") throw new Exception("Create second identity");
            if (page != Page.AddFriend) tap("Add a friend");
            // Each identity's code is pasted without hyphens and in lower case, so the check also
            // covers how codes are normalized.
            testClipboard = identity.Mine.Replace("-", "").ToLowerInvariant();
            // After pasting, Enter moves to the nickname field and Delete clears it before typing.
            key(Keys.V | Keys.Control); key(Keys.Return); key(Keys.Delete);
            foreach (char typed in name) OnKeyPress(new KeyPressEventArgs(typed));
            if (name == names[0]) shot("AddFriend");
            key(Keys.Return);
            if (page != Page.Friends || friends.Entries[0].Value != name || friends.Entries[0].Key != identity.Mine)
                throw new Exception("Save friend " + error);
        }
        string last = friends.Entries[0].Key;

        tap("Add a friend"); tap("Paste"); key(Keys.Return); Edit("Double"); key(Keys.Return);
        if (!error.Contains("already") || friends.Entries.Count != 5) throw new Exception("Reject duplicate code");
        key(Keys.Escape);

        // A new FriendBook on the same folder must read back the same personal code and all five
        // contacts.
        friends = new FriendBook(friendFolder);
        Open(Page.Friends);
        if (friends.Mine != own || friends.Entries.Count != 5) throw new Exception("Reload local identity");
        key(Keys.Down); shot("Friends");
        key(Keys.Right);
        // Paging right from the first page must show the fifth contact, the first one added, as
        // the first row.
        if (first != 4 || items[focus].Name != names[0]) throw new Exception("Page friends");
        tap("Previous"); tap(names[4]);
        if (page != Page.Contact) throw new Exception("Friend details");
        shot("Contact");
        tap("Copy friend code");
        if (testClipboard != last) throw new Exception("Copy contact code");
        tap("Open Timebreak");
        if (lastLaunch != timebreak + " ") throw new Exception("Open Timebreak from friends");
        lastLaunch = null;
        tap("Remove friend"); shot("RemoveFriend");
        key(Keys.Escape);
        if (page != Page.Contact || friends.Entries.Count != 5) throw new Exception("Cancel removal");
        tap("Remove friend"); tap("Confirm removal");
        if (page != Page.Friends || friends.Entries.Count != 4 ||
            friends.Entries.Exists(entry => entry.Key == last)) throw new Exception("Confirm removal");
        if (friends.Refresh(null, null) != "" || friends.Entries.Count != 4 || friends.Mine != own) throw new Exception("Persist removal");
        key(Keys.Escape);
        if (page != Page.Home) throw new Exception("Return from Friends");

        string damaged = System.IO.Path.Combine(friendFolder, "damaged");
        System.IO.Directory.CreateDirectory(damaged);
        string list = System.IO.Path.Combine(damaged, "Friends.txt");
        System.IO.File.WriteAllText(list, "unreadable");
        // A list file that cannot be read must produce an error and must not be rewritten.
        if (new FriendBook(damaged).Refresh(null, null) == "" || System.IO.File.ReadAllText(list) != "unreadable")
            throw new Exception("Protect unreadable friends list");

        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "friends-checked.txt"),
            "Passed mouse, keyboard, isolated clipboard, add, self, duplicate, invalid room, paging, reload, copy, Timebreak route, cancel, removal and unreadable file protection.");
    }
    /// <summary>
    /// Editions has three actions. The Aurora toggle is moved to the right-hand card and focused,
    /// so Enter acts on it directly.
    /// </summary>
    void EditionsMenu() {
        Add(299, "Choose a world", "", 0, () => Open(Page.Worlds));
        Add(498, "Open Timebreak", "", 3, () => Play("", timebreak));
        Add(495, prefs.Aurora ? "Use original style" : "Try Aurora for free", "", 15, ToggleAurora);
        items[2].Bounds = new Rectangle(660, 495, 487, 57); focus = 2;
    }
    void ToggleAurora() {
        // The choice is flipped first, because Save writes the current prefs state.
        prefs.Aurora = !prefs.Aurora;
        // Open runs before feedback is set because Open clears messages.
        try { prefs.Save(); Open(Page.Editions); feedback = prefs.Aurora
                ? "Aurora equipped for your next campaign launch." : "Original ride style restored."; }
        catch (Exception error) {
            // Only file errors are handled: the choice is reverted so memory matches the file. Any
            // other exception is rethrown.
            if (!(error is System.IO.IOException || error is UnauthorizedAccessException)) throw;
            prefs.Aurora = !prefs.Aurora;
            this.error = "Could not save your ride style. Try again.";
        }
    }
    /// <summary>
    /// Draws the two price panels and the cosmetic card. Only the swatch label depends on state,
    /// prefs.Aurora.
    /// </summary>
    void DrawEditions(Graphics g) {
        Color mint = Color.FromArgb(142, 242, 225), panel = Color.FromArgb(232, 8, 30, 33);
        Box(g, panel, new Rectangle(78, 202, 490, 163));
        Box(g, panel, new Rectangle(78, 398, 490, 166));
        for (int i = 0; i < 2; i++) {
            int y = 202 + i * 196;
            Line(g, Color.FromArgb(161, gold), 1, 78, y, 568, y);
            TextAt(g, i == 0 ? "The Ninth Bell" : "Timebreak", 103, y + 36, 27, white, true, 288, true);
            TextAt(g, i == 0 ? "$19.99" : "Free", 377, y + 36, 26, gold, true, 165, false, true);
            TextAt(g, i == 0 ? "One-time purchase   /   Solo or local co-op" : "4v4 playtest   /   Three eras in one match", 103, y + 75, 17, mist);
        }
        var card = new Rectangle(625, 125, 558, 463);
        using (var brush = new LinearGradientBrush(card, Color.FromArgb(252, 25, 36, 61), Color.FromArgb(243, 7, 40, 45), 80)) g.FillRectangle(brush, card);
        Line(g, mint, 1, 625, 125, 1183, 125);
        GraphicsState clip = g.Save();
        // The decorative stripes and dots are clipped to the top 150 units of the card.
        g.SetClip(new Rectangle(626, 126, 556, 150));
        for (int i = 0; i < 70; i++) {
            // Seventy 9-unit columns follow a sum of two waves, with heights from 74 to 92. The
            // first 42 use one colour and the rest another.
            int x = 626 + i * 8, y = 142 + (int)(21 * Math.Sin(i * .13) + 14 * Math.Cos(i * .28)), height = 74 + i * 17 % 19;
            Color color = i < 42 ? Color.FromArgb(76, 215, 204) : Color.FromArgb(170, 128, 233);
            using (var brush = new LinearGradientBrush(new Rectangle(x, y, 9, height), Color.FromArgb(0, color), Color.FromArgb(49 + i * 13 % 25, color), 90)) g.FillRectangle(brush, x, y, 9, height);
        }
        // Twenty-seven small dots whose positions come from multiplying the index and wrapping it
        // inside the clip area.
        for (int i = 0; i < 27; i++) Box(g, Color.FromArgb(162, white), new Rectangle(635 + 147 * i % 538, 131 + 71 * i % 83, 2, 2));
        g.Restore(clip);
        TextAt(g, "OPTIONAL COSMETICS", 660, 163, 15, mint, true);
        TextAt(g, "Aurora", 657, 207, 41, white, true, 275, true);
        TextAt(g, "$9.99", 946, 207, 29, white, true, 201, false, true);
        TextAt(g, "CAMPAIGN    /    APPEARANCE ONLY", 660, 258, 14, mist, true);
        Rectangle swatch = new Rectangle(1019, 241, 128, 32);
        Box(g, prefs.Aurora ? mint : Color.FromArgb(77, mint), swatch);
        TextAt(g, prefs.Aurora ? "EQUIPPED" : "ORIGINAL", 1047, 256, 14, prefs.Aurora ? ink : white, true);
        string[] rides = { "Dragon saddle", "Sports car livery", "Hovercar fins" };
        for (int i = 0; i < 3; i++) {
            int y = 305 + i * 39;
            Diamond(g, 670, y, 6, mint); TextAt(g, eras[i], 695, y, 17, mist);
            TextAt(g, rides[i], 895, y, 19, white, true, 256);
        }
        Line(g, Color.FromArgb(100, mint), 1, 660, 411, 1147, 411);
        TextAt(g, "In a campaign, press T and choose 1, 2 or 3.", 660, 438, 18, mist);
        TextAt(g, "Press Enter, then H to call your ride.", 660, 463, 18, mist);
        TextAt(g, "PREVIEW ONLY     /     No purchases or charges", 80, 586, 15, gold, true);
    }
    /// <summary>
    /// Checks that Aurora starts off, that an older five-line settings file still loads, and that
    /// the toggle persists and changes only the cosmetic line. It also checks that campaign
    /// launches append -RiftAurora exactly once and only for campaigns.
    /// </summary>
    void CheckEditions(string folder) {
        string file = System.IO.Path.Combine(folder, "Wayfinder.ini");
        string[] original = System.IO.File.ReadAllLines(file);
        if (original.Length != 6 || prefs.Aurora) throw new Exception("Aurora must start off");
        string legacy = System.IO.Path.Combine(folder, "Legacy");
        System.IO.Directory.CreateDirectory(legacy);
        // The legacy copy keeps the first five of the six lines, and must load with Aurora off and
        // the same options.
        System.IO.File.WriteAllLines(System.IO.Path.Combine(legacy, "Wayfinder.ini"), new ArraySegment<string>(original, 0, 5));
        Preferences old = new Preferences(legacy);
        if (old.Aurora || old.Options() != prefs.Options()) throw new Exception("Old Wayfinder settings");

        var message = new Message();
        Action<Keys> key = k => ProcessCmdKey(ref message, k);
        Action<string> shot = name => { using (var bitmap = new Bitmap(1280, 720)) using (var graph = Graphics.FromImage(bitmap)) {
            Scene(graph); bitmap.Save(System.IO.Path.Combine(folder, name + ".png"), ImageFormat.Png); } };
        Open(Page.Home);
        // From the first Home row, Up twice reaches row 6, Editions.
        key(Keys.Up); key(Keys.Up); key(Keys.Return);
        if (page != Page.Editions || focus != 2) throw new Exception("Editions route");
        shot("Editions");
        key(Keys.Return);
        Preferences selected = new Preferences(folder);
        if (!prefs.Aurora || !selected.Aurora || selected.Options() != old.Options()) throw new Exception("Aurora persistence");
        shot("Aurora");
        string iconQuickStart = "-NinthBell" + prefs.Options();
        // Launch must add -RiftAurora only when enabled, only for a campaign start, and must not
        // repeat it when the tail already has it.
        if (old.Launch("-NinthBell", true, true, false) != iconQuickStart ||
            selected.Launch("-NinthBell", true, true, false) != iconQuickStart + " -RiftAurora" ||
            selected.Launch("-NinthBell -RiftAurora", false, true, true) != "-NinthBell -RiftAurora" ||
            selected.Launch("-RiftwildOnline", true, false, false).Contains("-RiftAurora"))
            throw new Exception("Quick launch cosmetics");
        items[1].Click();
        if (lastLaunch != timebreak + " ") throw new Exception("Editions Timebreak route");
        lastLaunch = null;
        items[0].Click();
        if (page != Page.Worlds) throw new Exception("Editions campaign route");
        // On Worlds, row 1 is expected to be an empty slot. Generating there must pass -RiftSlot=1
        // and end with -RiftAurora.
        items[1].Click(); items[2].Click();
        if (!lastLaunch.StartsWith(engine + " -NinthBell -RiftSlot=1") || !lastLaunch.EndsWith(" -RiftAurora"))
            throw new Exception("Campaign appearance");
        lastLaunch = null;
        Open(Page.Editions);
        Rectangle r = items[2].Bounds;
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, (r.X + r.Width / 2) * ClientSize.Width / 1280,
            (r.Y + r.Height / 2) * ClientSize.Height / 720, 0));
        // Toggling back must leave the settings file line for line as it was at the start.
        if (prefs.Aurora || new Preferences(folder).Aurora || !string.Equals(string.Join("|", original),
            string.Join("|", System.IO.File.ReadAllLines(file)))) throw new Exception("Restore original appearance");
        key(Keys.Escape);
        if (page != Page.Home) throw new Exception("Close editions");
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "editions-checked.txt"),
            "Passed preview, legacy settings, original default, opt-in, persistence, world selection, Timebreak, quick launch, deduplication, restore and back.");
    }
    /// <summary>
    /// Music is off unless the file holds exactly "Music=On" after trimming, so a missing or
    /// unreadable file means silence.
    /// </summary>
    void SetupMusic(string folder) {
        musicFile = System.IO.Path.Combine(folder, "MenuMusic.ini");
        try { musicEnabled = System.IO.File.ReadAllText(musicFile).Trim() == "Music=On"; }
        catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// The new state is applied even if saving it fails; the message then says it lasts for this
    /// session only.
    /// </summary>
    void ToggleMusic() {
        musicEnabled = !musicEnabled;
        try {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(musicFile));
            System.IO.File.WriteAllText(musicFile, musicEnabled ? "Music=On" : "Music=Off");
        } catch (Exception error) {
            if (!(error is System.IO.IOException || error is UnauthorizedAccessException)) throw;
            this.error = "Music changed for this session. Could not save your choice.";
        }
        UpdateMusic(); Invalidate();
    }
    /// <summary>
    /// Kept free of form state so the self-check can test every combination directly.
    /// </summary>
    static bool CanPlayMusic(bool enabled, bool visible, bool minimized, bool closing, bool automated) {
        return enabled && visible && !minimized && !closing && !automated;
    }
    /// <summary>
    /// Starting music takes two calls. The first creates the player and loads the track
    /// asynchronously, and the load callback calls this method again, which finally starts
    /// playback. If playback is not allowed, it stops any playing track and returns.
    /// </summary>
    void UpdateMusic() {
        bool play = CanPlayMusic(musicEnabled, Visible, WindowState == FormWindowState.Minimized, leaving, checking);
        if (!play) {
            if (playingMusic) { music.Stop(); playingMusic = false; }
            return;
        }
        // A load in progress is not restarted. Its callback re-evaluates the rules when it
        // finishes.
        if (loadingMusic || playingMusic) return;
        if (music == null) {
            evening = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Evening");
            // A missing resource disables music instead of failing.
            if (evening == null) { MusicUnavailable(); return; }
            music = new SoundPlayer(evening);
            loadingMusic = true;
            music.LoadCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs args) {
                // Results from a player that has since been replaced, or that arrive after
                // closing, are ignored.
                if (leaving || IsDisposed || sender != music) return;
                loadingMusic = false;
                if (args.Error != null || args.Cancelled) MusicUnavailable(); else UpdateMusic();
            };
            music.LoadAsync();
            return;
        }
        // A track that cannot be played turns music off for this session; the saved setting is not
        // changed.
        try { music.PlayLooping(); playingMusic = true; }
        catch (InvalidOperationException) { MusicUnavailable(); }
        catch (TimeoutException) { MusicUnavailable(); }
    }
    void MusicUnavailable() {
        musicEnabled = false;
        error = "Menu music is unavailable.";
        Invalidate();
    }
    void DisposeMusic() {
        // Marking leaving first makes any pending load callback return without touching the
        // disposed player.
        leaving = true;
        if (music != null) {
            if (playingMusic) music.Stop();
            music.Dispose(); music = null; playingMusic = false;
        }
        if (evening != null) { evening.Dispose(); evening = null; }
    }
    bool OverMusic(Point p) {
        // Guards against a zero client size, such as while minimized, before dividing by it.
        return ClientSize.Width > 0 && ClientSize.Height > 0 &&
            speaker.Contains(p.X * 1280 / ClientSize.Width, p.Y * 720 / ClientSize.Height);
    }
    protected override void OnKeyUp(KeyEventArgs e) {
        if (e.KeyCode == Keys.F7) musicKeyHeld = false;
        base.OnKeyUp(e);
    }
    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        if (overSpeaker) { overSpeaker = false; Invalidate(); }
    }
    void DrawMusic(Graphics g) {
        GraphicsState state = g.Save(); g.TranslateTransform(speaker.X, speaker.Y);
        // Hovering inverts the toggle's colours. Otherwise gold means music is on and white means
        // it is off.
        Color color = overSpeaker ? ink : musicEnabled ? gold : white;
        Box(g, overSpeaker ? gold : Color.FromArgb(193, ink), new Rectangle(0, 0, speaker.Width, speaker.Height));
        Line(g, color, 1.8f, 13, 17, 18, 17, 24, 12, 24, 30, 18, 25, 13, 25, 13, 17);
        if (musicEnabled) using (var pen = new Pen(color, 1.8f)) {
            g.DrawArc(pen, 21, 15, 12, 12, -51, 102);
            g.DrawArc(pen, 17, 11, 21, 20, -51, 102);
        } else { Line(g, color, 1.8f, 29, 17, 37, 25); Line(g, color, 1.8f, 37, 17, 29, 25); }
        TextAt(g, musicEnabled ? "Music on" : "Music off", 48, 21, 17, color, true, 95);
        Box(g, Color.FromArgb(40, color), new Rectangle(143, 9, 32, 24));
        TextAt(g, "F7", 151, 21, 14, color, true, 25);
        g.Restore(state);
    }
    /// <summary>
    /// Checks that music starts off and the embedded track has the expected header fields. It also
    /// checks the playback rules, that the toggle overlaps no item, and that F7 works while editing
    /// without touching the field. Finally, the setting persists apart from the graphics file, and
    /// automated runs never create a player.
    /// </summary>
    void CheckMusic(string folder) {
        string file = System.IO.Path.Combine(folder, "Wayfinder.ini");
        string before = System.IO.File.ReadAllText(file);
        if (musicEnabled || playingMusic || music != null) throw new Exception("Expected silent launch");
        using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Evening"))
        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream)) {
            // Reads the first three 32-bit header fields. The second must not exceed the stream
            // length minus 8.
            if (reader.ReadUInt32() != 0x46464952 || reader.ReadUInt32() > stream.Length - 8 ||
                reader.ReadUInt32() != 0x45564157) throw new Exception("Embedded menu track");
        }
        if (!CanPlayMusic(true, true, false, false, false) ||
            CanPlayMusic(false, true, false, false, false) ||
            CanPlayMusic(true, false, false, false, false) ||
            CanPlayMusic(true, true, true, false, false) ||
            CanPlayMusic(true, true, false, true, false) ||
            CanPlayMusic(true, true, false, false, true))
            throw new Exception("Music visibility rules");
        foreach (Page screen in new[] { Page.Home, Page.Online, Page.Settings, Page.Editions, Page.Friends, Page.AddFriend }) {
            Open(screen);
            // The speaker is not in items, so an overlapping item would be covered and would steal
            // its clicks.
            if (items.Exists(i => speaker.IntersectsWith(i.Bounds))) throw new Exception("Speaker button overlap");
        }
        var message = new Message();
        Edit("RW-ABCD");
        ProcessCmdKey(ref message, Keys.F7);
        if (!musicEnabled || Input != "RW-ABCD" || focus != 0) throw new Exception("Music shortcut while editing");
        // With the repeat bit set, F7 must not toggle again. Checking mode must keep the player
        // from being created.
        message.LParam = (IntPtr)0x40000000; ProcessCmdKey(ref message, Keys.F7);
        if (!musicEnabled || music != null) throw new Exception("Silent tests or F7 repeat");
        musicEnabled = false; SetupMusic(folder);
        if (!musicEnabled) throw new Exception("Saved music preference");
        Open(Page.Home);
        using (var bitmap = new Bitmap(1280, 720))
        using (var graph = Graphics.FromImage(bitmap)) {
            Scene(graph); bitmap.Save(System.IO.Path.Combine(folder, "Music.png"), ImageFormat.Png);
        }
        // Clicks inside the speaker box must toggle music off without changing page or focus.
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, (speaker.X + 24) * ClientSize.Width / 1280, (speaker.Y + 22) * ClientSize.Height / 720, 0));
        if (musicEnabled || page != Page.Home || focus != 0) throw new Exception("Speaker button");
        musicEnabled = true; SetupMusic(folder);
        if (musicEnabled || music != null || playingMusic || System.IO.File.ReadAllText(file) != before)
            throw new Exception("Keep audio independent of graphics and cosmetics");
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "music-checked.txt"),
            "Silent checks passed. WAV header, default mute, visible state, minimize, close, automated mode, F7, held key, input focus, hit boxes, saved toggle and independent preferences.");
    }
}
