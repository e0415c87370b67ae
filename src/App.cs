/*
 * Builds the main window of a screen recorder: the user picks a screen, all screens or a custom
 * region, sets audio, quality, frame rate, splitting and an auto-stop time, and the form turns
 * those choices into a Rec object that does the recording. Toggle starts and stops it, a 500 ms
 * timer polls the recorder for the status line and level meters, and Ended restores the form once
 * the recorder reports that it is finished. Global hotkeys, a tray icon and a border window for
 * partial areas let recording continue while the form is hidden. Settings persist as key/value
 * text through Logic.Save and Logic.Load, and a named mutex allows one instance per session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalviNo {
  class App : Form {
    /// <summary>
    /// Settings file under the per-user local application data folder; SaveConf creates its
    /// directory on demand.
    /// </summary>
    public static string Conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                             "SolsavikTools", "screen-record.txt");
    /// <summary>
    /// When set, the form skips the region picker, the close confirmation, hotkey registration, the
    /// border window, hiding itself and reappearing after a recording, so it can be driven without
    /// user interaction.
    /// </summary>
    public static bool Testing;

    public static readonly Color Bg = Color.FromArgb(255, 253, 248), Accent = Color.FromArgb(214, 92, 60),
                                Sub = Color.FromArgb(110, 100, 90);

    public readonly ComboBox what, quality, fps, split;
    public readonly CheckBox sysChk, micChk, shrink, hideChk;
    public readonly TextBox dirBox, stopBox;
    public readonly Button go, pause, micBtn;
    public readonly Label info, status;
    readonly LinkLabel openDir, playLast;
    readonly Meter sysM, micM;
    readonly NotifyIcon tray;
    readonly System.Windows.Forms.Timer tick;

    /// <summary>
    /// Null until the first Toggle; every handler checks both null and Running before using it.
    /// </summary>
    public Rec rec;
    Rectangle region;
    string lastFile;
    /// <summary>
    /// Together with watchAt, tracks the last byte count Tick saw and when it changed; -1
    /// guarantees the first Tick of a recording counts as a change.
    /// </summary>
    long watchBytes = -1;
    DateTime watchAt;
    Border border;
    /// <summary>
    /// Hotkey hint or conflict notice set in OnHandleCreated and appended to the info line by Info.
    /// </summary>
    string hotNote = "";
    // Set while code rebuilds 録るもの, so that restoring the region item does not reopen the picker.
    bool refilling;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr v);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool RegisterHotKey(IntPtr h, int id, int mods, int vk);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr h, int id);

    // 起動直後と録画停止後に使っていた分のごみを畳む。
    // 作業セットが小さくなる（仮想メモリは減らない）。
    static void Trim() {
      try {
        GC.Collect();
        SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle,
                                 new IntPtr(-1), new IntPtr(-1));
      } catch (Exception) { }
    }

    /// <summary>
    /// Load order matters: LoadConf runs before the event handlers are attached, so restoring
    /// settings never opens the picker or fires Info repeatedly; a single Info call at the end
    /// draws the estimate.
    /// </summary>
    public App() {
      what = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
      sysChk = new CheckBox { Text = "パソコンの音", AutoSize = true, Checked = true };
      micChk = new CheckBox { Text = "マイク", AutoSize = true };
      quality = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
      fps = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
      split = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
      shrink = new CheckBox { Text = "大きい画面は幅1920に縮める（軽く・小さく）",
                              AutoSize = true, Checked = true };
      hideChk = new CheckBox { Text = "録画中はこの窓をしまう", AutoSize = true, Checked = true };
      dirBox = new TextBox { Width = 270, ReadOnly = true };
      stopBox = new TextBox { Width = 70 };
      go = new Button { Text = "● 録画開始", Height = 46, Width = 190,
                        FlatStyle = FlatStyle.Flat, ForeColor = Color.White,
                        Font = new Font("Yu Gothic UI", 12f, FontStyle.Bold) };
      pause = new Button { Text = "‖ 一時停止", Height = 46, Width = 100, Enabled = false };
      micBtn = new Button { Text = "マイクを切る", Height = 46, Width = 100, Enabled = false };
      info = new Label { AutoSize = true, ForeColor = Sub };
      status = new Label { AutoSize = true,
                           Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) };
      openDir = new LinkLabel { Text = "フォルダを開く", AutoSize = true };
      playLast = new LinkLabel { Text = "", AutoSize = true, Visible = false };
      sysM = new Meter(); micM = new Meter();
      tray = new NotifyIcon { Text = "ネコ長時間録画" };
      tick = new System.Windows.Forms.Timer { Interval = 500 };

      Text = "ネコ長時間録画";
      Font = new Font("Yu Gothic UI", 9.5f);
      AutoScaleMode = AutoScaleMode.Dpi;
      BackColor = Bg;
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); tray.Icon = Icon; } catch (Exception) { }
      go.BackColor = Accent;
      go.FlatAppearance.BorderSize = 0;

      quality.Items.AddRange(new object[] { "軽量（小さい）", "標準", "高画質" });
      fps.Items.AddRange(new object[] { "15コマ/秒", "30コマ/秒", "60コマ/秒" });
      split.Items.AddRange(new object[] { "15分ごと", "30分ごと", "60分ごと", "区切らない" });

      var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                                       WrapContents = false, Padding = new Padding(14, 10, 14, 8),
                                       AutoSize = true };
      body.Controls.Add(Row(Lbl("録るもの"), what));
      body.Controls.Add(Row(Lbl("音"), sysChk, sysM, micChk, micM));
      body.Controls.Add(Row(Lbl("画質"), quality, fps));
      body.Controls.Add(Row(Lbl(""), shrink));
      body.Controls.Add(Row(Lbl("保存先"), dirBox, Btn("変える", PickDir), openDir));
      body.Controls.Add(Row(Lbl("区切る"), split, InlineLbl("自動で止める"), stopBox, InlineLbl("分")));
      body.Controls.Add(Row(Lbl(""), info));
      body.Controls.Add(Row(go, pause, micBtn));
      body.Controls.Add(Row(status));
      body.Controls.Add(Row(playLast));
      body.Controls.Add(Row(hideChk));
      Controls.Add(body);
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      sysM.Margin = micM.Margin = new Padding(2, 8, 14, 0);

      new ToolTip().SetToolTip(stopBox, "空なら自分で止めるまで録ります。例: 90 / 1:30 / 2時間");
      // FillWhat runs here with an empty region; LoadConf rebuilds the list once more after it may
      // have read a saved region.
      FillWhat(); LoadConf();

      // The last item is always the region entry, so selecting it opens the picker unless code is
      // rebuilding the list.
      what.SelectedIndexChanged += delegate {
        if (what.SelectedIndex == what.Items.Count - 1 && !Testing && !refilling) PickRegion();
        Info();
      };
      foreach (ComboBox c in new ComboBox[] { quality, fps, split })
        c.SelectedIndexChanged += delegate { Info(); };
      sysChk.CheckedChanged += delegate { Info(); };
      micChk.CheckedChanged += delegate { Info(); };
      shrink.CheckedChanged += delegate { Info(); };
      go.Click += delegate { Toggle(); };
      pause.Click += delegate { DoPause(); };
      micBtn.Click += delegate { MicToggle(); };
      openDir.LinkClicked += delegate {
        try { Directory.CreateDirectory(dirBox.Text);
              System.Diagnostics.Process.Start("explorer.exe", "\"" + dirBox.Text + "\""); } catch (Exception) { }
      };
      playLast.LinkClicked += delegate {
        if (lastFile != null && File.Exists(lastFile))
          System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + lastFile + "\"");
      };
      tick.Tick += delegate { Tick(); };
      tray.DoubleClick += delegate { ShowMe(); };
      var menu = new ContextMenuStrip();
      menu.Items.Add("止める", null, delegate { if (rec != null && rec.Running) Toggle(); });
      menu.Items.Add("一時停止・再開", null, delegate { DoPause(); });
      menu.Items.Add("窓を出す", null, delegate { ShowMe(); });
      tray.ContextMenuStrip = menu;

      DisplayChangedHook();
      // Cancelling the confirmation keeps the form open and recording; otherwise the recorder is
      // stopped and awaited before settings are saved and the tray icon is removed.
      FormClosing += delegate(object o, FormClosingEventArgs e) {
        if (rec != null && rec.Running && !Testing &&
            MessageBox.Show(this, "録画中です。止めて閉じますか？（ここまでの分は保存されます）",
              "ネコ長時間録画", MessageBoxButtons.OKCancel) != DialogResult.OK) { e.Cancel = true; return; }
        if (rec != null && rec.Running) { rec.Stop(); rec.Wait(); }
        SaveConf();
        tray.Visible = false;
        if (border != null) border.Close();
      };
      Info();
    }

    static Label Lbl(string t) { return new Label { Text = t, Width = 70, Margin = new Padding(0, 7, 4, 0), ForeColor = Sub }; }
    static Label InlineLbl(string t) { return new Label { Text = t, AutoSize = true, Margin = new Padding(10, 7, 2, 0), ForeColor = Sub }; }
    static Button Btn(string t, Action a) {
      Button b = new Button { Text = t, AutoSize = true, Height = 27 };
      b.Click += delegate { a(); }; return b;
    }
    static FlowLayoutPanel Row(params Control[] cs) {
      FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
      p.Controls.AddRange(cs); return p;
    }

    /// <summary>
    /// Item layout that Area relies on: one item per screen in Screen.AllScreens order, then "all
    /// screens" only when there are two or more, then the region item last. With two monitors,
    /// indexes 0 and 1 are screens, 2 is the combined desktop and 3 is the region.
    /// </summary>
    void FillWhat() {
      what.Items.Clear();
      Screen[] ss = Screen.AllScreens;
      for (int i = 0; i < ss.Length; i++)
        what.Items.Add("画面" + (i + 1) + (ss[i].Primary ? "（メイン）" : "") + "  " + ss[i].Bounds.Width + "×" + ss[i].Bounds.Height);
      if (ss.Length > 1) what.Items.Add("全部の画面をまとめて");
      what.Items.Add(region.Width > 0 ? "選んだ範囲  " + region.Width + "×" + region.Height + "（選び直す時はもう一度）" : "範囲を選ぶ…");
      // Defaults to the primary screen; LoadConf and PickRegion may replace this selection
      // afterwards.
      what.SelectedIndex = Array.FindIndex(ss, s => s.Primary);
    }

    /// <summary>
    /// Maps the selected index back to pixels using the layout built in FillWhat. A region entry
    /// with no region yet falls back to the primary screen, so the result is never empty.
    /// </summary>
    Rectangle Area() {
      Screen[] ss = Screen.AllScreens;
      int sel = what.SelectedIndex;
      if (sel >= 0 && sel < ss.Length) return ss[sel].Bounds;
      if (ss.Length > 1 && sel == ss.Length) return SystemInformation.VirtualScreen;
      if (region.Width <= 0) return Screen.PrimaryScreen.Bounds;
      return region;
    }

    /// <summary>
    /// Regions smaller than 16×16, including a cancelled pick, leave the old region in place. If a
    /// region exists after the pick, the region item is reselected; otherwise selection falls back
    /// to index 0, the first screen.
    /// </summary>
    void PickRegion() {
      Rectangle r = Picker.Pick();
      if (r.Width >= 16 && r.Height >= 16) region = r;
      int old = region.Width > 0 ? what.Items.Count - 1 : 0;
      // FillWhat relabels the region item with its new size, and refilling keeps that rebuild from
      // reopening the picker.
      refilling = true; FillWhat(); what.SelectedIndex = region.Width > 0 ? what.Items.Count - 1 : old; refilling = false;
    }

    void PickDir() {
      using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "録画を保存するフォルダ", SelectedPath = dirBox.Text }) {
        if (d.ShowDialog(this) == DialogResult.OK) { dirBox.Text = d.SelectedPath; Info(); }
      }
    }

    public static string DefaultDir() {
      string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
      // A Videos folder whose path contains "OneDrive" in any letter case is swapped for the user
      // profile folder, and so is an empty path.
      if (string.IsNullOrEmpty(dir) || dir.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0)
        dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      return Path.Combine(dir, "ネコ録画");
    }

    /// <summary>
    /// Index to frames per second; Math.Max turns an unselected -1 into the first entry, so index 2
    /// gives 60 and -1 gives 15.
    /// </summary>
    int Fps() { return new int[] { 15, 30, 60 }[Math.Max(0, fps.SelectedIndex)]; }
    /// <summary>
    /// The fourth item yields 0, which is passed to Rec as SplitMin for the no-split choice.
    /// </summary>
    int SplitMin() { return new int[] { 15, 30, 60, 0 }[Math.Max(0, split.SelectedIndex)]; }

    /// <summary>
    /// Refreshes the size estimate shown under the settings; it returns early while recording so
    /// the line stays frozen until Ended calls it again.
    /// </summary>
    public void Info() {
      if (rec != null && rec.Running) return;
      Rectangle a = Area();
      Size s = Logic.Scale(a.Width, a.Height, shrink.Checked ? 1920 : 0);
      int mb = Logic.MBPerHour(Logic.Kbps(s.Width, s.Height, Fps(), quality.SelectedIndex), sysChk.Checked || micChk.Checked);
      // The cast to long matters: 3000 MB times 1048576 is larger than int.MaxValue and would
      // overflow in int arithmetic.
      string t = s.Width + "×" + s.Height + "・1時間で約" + Logic.Size((long)mb * 1048576L);
      try {
        // The drive is taken from the root of the full save path; any failure, such as an
        // unreachable path, just omits the hours-left part.
        DriveInfo d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dirBox.Text)));
        t += "・空きで あと約" + Logic.HoursLeft(d.AvailableFreeSpace, mb).ToString("0") + "時間";
      } catch (Exception) { }
      info.Text = t + hotNote;
    }

    /// <summary>
    /// Stopping only asks the recorder to stop and disables the button; the UI is restored later in
    /// Ended, when the recorder raises its Ended event.
    /// </summary>
    public void Toggle() {
      if (rec != null && rec.Running) { go.Enabled = false; status.Text = "保存しています…"; rec.Stop(); return; }
      int min = Logic.ParseMinutes(stopBox.Text);
      // A negative result from ParseMinutes means the auto-stop text could not be read, so nothing
      // starts.
      if (min < 0) { status.ForeColor = Accent; status.Text = "「自動で止める」は 90 か 1:30 の形で（空なら自分で止める）"; return; }
      try { Directory.CreateDirectory(dirBox.Text); } catch (Exception) { }
      rec = new Rec { Area = Area(), Fps = Fps(), Quality = quality.SelectedIndex,
                      SplitMin = SplitMin(), StopMin = min, SysAudio = sysChk.Checked, Mic = micChk.Checked,
                      Dir = dirBox.Text, MaxWidth = shrink.Checked ? 1920 : 0 };
      // BeginInvoke runs Ended on the UI thread whichever thread raises the event; the try absorbs
      // the exception thrown once the form's handle is gone.
      rec.Ended += delegate { try { BeginInvoke(new Action(Ended)); } catch (Exception) { } };
      if (!rec.Start()) { status.ForeColor = Accent; status.Text = rec.Error; return; }
      SaveConf();
      go.Text = "■ 止める"; go.BackColor = Color.FromArgb(70, 70, 70);
      pause.Enabled = true; micBtn.Enabled = rec.Mic;
      pause.Text = "‖ 一時停止"; micBtn.Text = "マイクを切る";
      // Settings are locked during recording because Rec already holds copies of them; the save
      // folder has no entry here because its text box is read-only and changes only through the
      // dialog.
      foreach (Control c in new Control[] { what, sysChk, micChk, quality, fps, split, shrink, stopBox }) c.Enabled = false;
      watchBytes = -1; watchAt = DateTime.Now;
      playLast.Visible = false;
      status.ForeColor = Accent;
      tray.Visible = true;
      tick.Start(); Tick();
      // The border is shown only when the recorded area is not exactly one screen's bounds, that
      // is, for a custom region or the combined desktop.
      if (Area() != Screen.FromRectangle(Area()).Bounds && !Testing) { border = new Border(rec.Area); border.Show(); }
      if (hideChk.Checked && !Testing) { this.Hide(); tray.ShowBalloonTip(2000, "録画を始めました", "止める時は Ctrl+Alt+R か、ここのネコを右クリック", ToolTipIcon.None); }
    }

    /// <summary>
    /// Restores the form after the recorder finishes, whether it was stopped normally or ended with
    /// an error.
    /// </summary>
    void Ended() {
      // One last Tick after the timer stops brings the meters back to zero.
      tick.Stop(); Tick();
      tray.Visible = false;
      if (border != null) { border.Close(); border = null; }
      go.Text = "● 録画開始"; go.BackColor = Accent; go.Enabled = true;
      pause.Enabled = micBtn.Enabled = false;
      foreach (Control c in new Control[] { what, sysChk, micChk, quality, fps, split, shrink, stopBox }) c.Enabled = true;
      // The recorder's current file becomes the target of the "show in folder" link.
      lastFile = rec.CurrentFile;
      // Green means no error was reported; otherwise the error text replaces the saved message,
      // and duration and size are shown either way.
      status.ForeColor = rec.Error != null ? Accent : Color.FromArgb(30, 110, 50);
      status.Text = (rec.Error ?? "保存しました") + "（" + Logic.Dur(rec.Elapsed) + "・" + Logic.Size(rec.Bytes) + (rec.Part > 1 ? "・" + rec.Part + "個のファイル" : "") + "）";
      if (lastFile != null) { playLast.Text = "▶ " + Path.GetFileName(lastFile) + " をフォルダで見る"; playLast.Visible = true; }
      Info();
      if (!Testing) ShowMe();
      // 録画の間は重くなるので、終わったら少し置いてから畳む
      System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 2000 };
      // A one-shot timer: it stops and disposes itself on its first tick, then trims.
      t.Tick += delegate { t.Stop(); t.Dispose(); Trim(); };
      t.Start();
    }

    void DoPause() {
      if (rec == null || !rec.Running) return;
      rec.Pause(!rec.Paused);
      pause.Text = rec.Paused ? "▶ 再開" : "‖ 一時停止"; Tick();
    }

    /// <summary>
    /// Only allowed when the recording was started with the microphone on; muting flips a flag on
    /// the recorder rather than ending the microphone capture.
    /// </summary>
    void MicToggle() {
      if (rec == null || !rec.Running || !rec.Mic) return;
      rec.MicMuted = !rec.MicMuted;
      micBtn.Text = rec.MicMuted ? "マイクを入れる" : "マイクを切る";
    }

    void ShowMe() { Show(); WindowState = FormWindowState.Normal; Activate(); }

    /// <summary>
    /// Meters are fed zero when nothing is recording, which is why Ended calls Tick once more after
    /// stopping the timer.
    /// </summary>
    void Tick() {
      sysM.Value = Logic.Meter(rec != null && rec.Running ? rec.SysPeak : 0);
      micM.Value = Logic.Meter(rec != null && rec.Running ? rec.MicPeak : 0);
      if (rec == null || !rec.Running) return;
      string t = (rec.Paused ? "一時停止中 " : "● 録画中 ") + Logic.Dur(rec.Elapsed) + "・保存済み " + Logic.Size(rec.Bytes) + (rec.Part > 1 ? "・" + rec.Part + "個目" : "");
      // 10秒以上ふえていなかったら声をかける
      if (rec.Paused || rec.Bytes != watchBytes) { watchBytes = rec.Bytes; watchAt = DateTime.Now; }
      else if ((DateTime.Now - watchAt).TotalSeconds >= 10) {
        // The warning replaces the normal status text but keeps the elapsed time; a pause resets
        // the watch, so paused time never triggers it.
        t = "⚠ 書き込みが止まっています（" + Logic.Dur(rec.Elapsed) + "）";
        // The beep fires when the stalled seconds are a multiple of ten; with a 500 ms tick, the
        // same whole second can match on two ticks.
        if ((int)(DateTime.Now - watchAt).TotalSeconds % 10 == 0) System.Media.SystemSounds.Exclamation.Play();
      }
      // LowDisk and Note come from the recorder; the note goes on a second line of the status
      // label.
      if (rec.LowDisk) t += "・⚠ 空きが少なくなっています";
      if (rec.Note != null) t = t + "\n" + rec.Note;
      status.Text = t;
      tray.Text = (rec.Paused ? "一時停止中 " : "録画中 ") + Logic.Dur(rec.Elapsed);
    }

    // ---- 入力 ----
    protected override void OnHandleCreated(EventArgs e) {
      // Hotkeys need a window handle, so they are registered here and not in the constructor; a
      // failed registration usually means another program holds that key.
      base.OnHandleCreated(e);
      if (Testing) return;
      List<string> used = new List<string>();
      // RegisterHotKey: Ctrl=2 / Alt=1 / R=0x52 / P=0x50 / M=0x4D
      if (!RegisterHotKey(Handle, 1, 2 | 1, 0x52)) used.Add("Ctrl+Alt+R");
      if (!RegisterHotKey(Handle, 2, 2 | 1, 0x50)) used.Add("Ctrl+Alt+P");
      if (!RegisterHotKey(Handle, 3, 2 | 1, 0x4D)) used.Add("Ctrl+Alt+M");
      hotNote = used.Count > 0 ? "\nほかのアプリが使っているキー: " + string.Join("・", used) + "（ボタンで操作してください）"
        : "\nCtrl+Alt+R 開始/停止・Ctrl+Alt+P 一時停止・Ctrl+Alt+M マイク";
      // The handle comes after the constructor's Info(), so the line is redrawn with the hint.
      Info();
    }
    /// <summary>
    /// Frees ids 1 to 3 before the handle is gone; unregistering an id that was never registered
    /// simply fails with no other effect.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e) {
      for (int i = 1; i <= 3; i++) UnregisterHotKey(Handle, i);
      base.OnHandleDestroyed(e);
    }
    protected override void WndProc(ref Message m) {
      // 0x0312 is WM_HOTKEY, and WParam carries the id given to RegisterHotKey, so ids 1, 2 and 3
      // map to start/stop, pause and microphone.
      if (m.Msg == 0x0312) {
        int id = m.WParam.ToInt32();
        if (id == 1) Toggle(); else if (id == 2) DoPause(); else if (id == 3) MicToggle();
        return;
      }
      base.WndProc(ref m);
    }

    /// <summary>
    /// The display event can arrive on another thread, so the rebuild is marshalled onto the UI
    /// thread; the previous index is kept only if it still exists in the new list.
    /// </summary>
    void DisplayChangedHook() {
      SystemEvents.DisplaySettingsChanged += delegate {
        // 録画中はさわらない。画面を付け外ししても変えてほしくない
        try { BeginInvoke(new Action(() => { if (rec == null || !rec.Running) { int keep = what.SelectedIndex; refilling = true; FillWhat(); if (keep < what.Items.Count) what.SelectedIndex = keep; refilling = false; Info(); } })); } catch (Exception) { }
      };
    }

    // ---- 設定 ----
    public void SaveConf() {
      try {
        // Region is stored as "x,y,w,h"; an unset region saves as 0,0,0,0, which LoadConf rejects
        // because its width is not positive.
        Dictionary<string, string> d = new Dictionary<string, string> {
          {"what", "" + what.SelectedIndex}, {"sys", sysChk.Checked ? "1" : "0"}, {"mic", micChk.Checked ? "1" : "0"},
          {"q", "" + quality.SelectedIndex}, {"fps", "" + fps.SelectedIndex}, {"split", "" + split.SelectedIndex},
          {"shrink", shrink.Checked ? "1" : "0"}, {"hide", hideChk.Checked ? "1" : "0"},
          {"dir", dirBox.Text}, {"stop", stopBox.Text},
          {"region", region.X + "," + region.Y + "," + region.Width + "," + region.Height}
        };
        Directory.CreateDirectory(Path.GetDirectoryName(Conf));
        File.WriteAllText(Conf, Logic.Save(d));
      } catch (Exception) { }
    }

    /// <summary>
    /// A missing file is read as empty text, and a load failure gives an empty dictionary, so every
    /// setting falls back to its default below.
    /// </summary>
    void LoadConf() {
      Dictionary<string, string> d;
      try { d = Logic.Load(File.Exists(Conf) ? File.ReadAllText(Conf) : ""); }
      catch (Exception) { d = new Dictionary<string, string>(); }
      string v;
      if (d.TryGetValue("region", out v)) {
        string[] p = v.Split(',');
        int x, y, w, h;
        // A saved region is accepted only when it has four integers, a positive width and still
        // overlaps the current desktop, so a region on a disconnected monitor is dropped.
        if (p.Length == 4 && int.TryParse(p[0], out x) && int.TryParse(p[1], out y) && int.TryParse(p[2], out w) && int.TryParse(p[3], out h) && w > 0)
          if (SystemInformation.VirtualScreen.IntersectsWith(new Rectangle(x, y, w, h))) region = new Rectangle(x, y, w, h);
      }
      FillWhat();
      int a = Logic.Int(d, "what", what.SelectedIndex, 0, what.Items.Count - 1);
      // The saved index is clamped to the list; it is applied unless it points at the region item
      // while no region is known, in which case the primary screen stays selected.
      if (a < what.Items.Count - 1 || region.Width > 0) what.SelectedIndex = a;
      sysChk.Checked = Logic.Bool(d, "sys", true);
      micChk.Checked = Logic.Bool(d, "mic", false);
      shrink.Checked = Logic.Bool(d, "shrink", true);
      hideChk.Checked = Logic.Bool(d, "hide", true);
      // Defaults are the middle quality, 30 fps and 15-minute splitting.
      quality.SelectedIndex = Logic.Int(d, "q", 1, 0, 2);
      fps.SelectedIndex = Logic.Int(d, "fps", 1, 0, 2);
      split.SelectedIndex = Logic.Int(d, "split", 0, 0, 3);
      // An empty saved folder counts as missing and falls back to DefaultDir.
      dirBox.Text = d.TryGetValue("dir", out v) && v.Length > 0 ? v : DefaultDir();
      stopBox.Text = d.TryGetValue("stop", out v) ? v : "";
    }

    [STAThread]
    static int Main(string[] args) {
      // -4 asks for per-monitor v2 DPI awareness, so screen bounds are reported in physical
      // pixels; failure, such as on systems without this API, is ignored.
      try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      // Test modes return their own exit code and bypass the single-instance check.
      if (args.Length >= 2 && args[0] == "--selftest")
        return SelfTest.Run(args);
      if (args.Length >= 3 && args[0] == "--crashtest")
        return SelfTest.Crash(args);
      bool first;
      // first is false when another process already owns the named mutex, in which case a notice
      // is shown and this instance exits.
      using (new Mutex(true, "SolsavikTools.screen-record", out first)) {
        if (!first) { MessageBox.Show("ネコ長時間録画はもう開いています（画面右下のネコか、タスクバーを見てください）", "ネコ長時間録画"); return 0; }
        App ap = new App();
        // Trims memory once, 2.5 seconds after the window first appears.
        ap.Shown += delegate {
          System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 2500 };
          t.Tick += delegate { t.Stop(); Trim(); };
          t.Start();
        };
        Application.Run(ap);
      }
      return 0;
    }
  }
}
