using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CalviNo {
  // The project's tests. `App.exe --selftest DIR` drives a real App the way Main starts it, records
  // only into DIR, prints one line a check and last "N passed, N failed", and returns the failures.
  // The sound checks play tones into PulseAudio: the default sink is the PC's sound, and the sink
  // "mic" is the one whose monitor is the default source (the README's test command sets both up).
  static class SelfTest {
    static int passed, failed;

    static void Check(string what, bool ok, object seen) {
      if (ok) passed++; else failed++;
      Console.WriteLine((ok ? "ok  " : "NG  ") + what + (ok ? "" : "  (" + seen + ")"));
    }

    static void Pump(double seconds, Func<bool> done) {
      for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until && !done(); Thread.Sleep(20)) Application.DoEvents();
    }

    static string Tool(string exe, string args) {
      StringBuilder err = new StringBuilder();
      using (Process p = new Process { StartInfo = new ProcessStartInfo(exe, args) {
               UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } }) {
        p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
        p.Start(); p.BeginErrorReadLine();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        lock (err) return output + err;
      }
    }

    static double Seconds(string f) {
      double d;
      return double.TryParse(Tool("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + f + "\"").Trim(),
                             NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : -1;
    }

    // The loudest sound between from and to seconds, in dB; -91 is silence.
    static double Loudest(string f, double from, double to) {
      Match m = Regex.Match(Tool("ffmpeg", "-ss " + from + " -t " + (to - from) + " -i \"" + f + "\" -vn -af volumedetect -f null -"),
                            @"max_volume: (-?[\d.]+|-inf) dB");
      return m.Success && m.Groups[1].Value != "-inf" ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -91;
    }

    static Process Tone(string sink, double seconds) {
      return Process.Start(new ProcessStartInfo("ffmpeg", "-v error -re -f lavfi -i sine=frequency=440:duration=" + seconds +
        " -f pulse -buffer_duration 100 " + (sink != null ? "-device " + sink + " " : "") + "tone") { UseShellExecute = false });
    }

    static List<string> Files(string dir) { return new List<string>(Directory.GetFiles(dir, "*.mp4")); }

    // The files a recording left: those in dir that were not there before.
    static List<string> New(string dir, List<string> before) {
      List<string> l = Files(dir);
      l.RemoveAll(before.Contains);
      l.Sort();
      return l;
    }

    static void Hotkey(App a, int id) {
      typeof(App).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(a, new object[] { Message.Create(a.Handle, 0x0312, new IntPtr(id), IntPtr.Zero) });
    }

    // Waits until App's Ended has run: Toggle() disables 録画開始 while saving, and Ended enables it.
    static void Saved(App a) { Pump(30, () => a.go.Enabled && !a.rec.Running); }

    // Chooses 範囲を選ぶ… as a user does, with the picker on as outside tests. The first picker that
    // opens is dragged across drag, or closed as Esc does when drag is empty; any picker after it is
    // closed too, and after three the picker is turned off so that a run with that fault still ends.
    // Returns how many pickers opened.
    static int Pick(App a, Rectangle drag) {
      int opened = 0;
      Form seen = null;
      System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 200 };
      t.Tick += delegate {
        Form p = null;
        foreach (Form f in Application.OpenForms) if (f is Picker && f.Visible && f != seen) p = f;
        if (p == null) return;
        seen = p;
        if (++opened >= 3) App.Testing = true;
        if (opened > 1 || drag.IsEmpty) { p.Close(); return; }
        MethodInfo down = typeof(Picker).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo up = typeof(Picker).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic);
        down.Invoke(p, new object[] { new MouseEventArgs(MouseButtons.Left, 1, drag.Left, drag.Top, 0) });
        up.Invoke(p, new object[] { new MouseEventArgs(MouseButtons.Left, 1, drag.Right, drag.Bottom, 0) });
      };
      t.Start();
      App.Testing = false;
      a.what.SelectedIndex = a.what.Items.Count - 1;
      App.Testing = true;
      t.Dispose();
      return opened;
    }

    static App Open(string dir) {
      App a = new App();
      a.dirBox.Text = dir;
      a.Show();
      Pump(0.5, () => false);
      return a;
    }

    public static int Run(string[] args) {
      string dir = Path.GetFullPath(args[1]);
      Directory.CreateDirectory(dir);
      App.Testing = true;
      App.Conf = Path.Combine(dir, "screen-record.txt");
      LogicRules();

      // Auto-stop and split need minutes of recording, so that run goes on beside the others.
      string longDir = Path.Combine(dir, "long");
      Directory.CreateDirectory(longDir);
      Rec longRec = new Rec { Area = new Rectangle(0, 0, 321, 241), Fps = 15, SplitMin = 1, StopMin = 2, SysAudio = true, Dir = longDir };
      longRec.Start();

      App a = Open(dir);
      int items = Screen.AllScreens.Length + (Screen.AllScreens.Length > 1 ? 2 : 1);
      Check("起動: 録るものに画面と範囲が並ぶ", a.what.Items.Count == items, a.what.Items.Count);
      a.quality.SelectedIndex = 0;
      string light = a.info.Text;
      a.quality.SelectedIndex = 2;
      Check("起動: 見積もりが画質で変わる", light.Contains("1時間で約") && light != a.info.Text, light + " / " + a.info.Text);

      // Region: the dragged area is chosen, and choosing the item again then pressing Esc keeps it;
      // either way the picker opens once.
      int first = Pick(a, new Rectangle(100, 100, 400, 300));
      string picked = a.info.Text;
      a.what.SelectedIndex = 0;
      int again = Pick(a, Rectangle.Empty);
      Check("範囲: ドラッグした範囲が選ばれ、選び直しを Esc でやめても残る", first == 1 && again == 1 && picked.StartsWith("400×300") &&
            a.what.SelectedIndex == a.what.Items.Count - 1, first + " " + again + " " + a.what.SelectedIndex + " " + picked);
      a.what.SelectedIndex = 0;

      // Recording: the PC's sound plays a tone, and the file gets the screen and that sound.
      a.fps.SelectedIndex = 0; a.sysChk.Checked = true; a.micChk.Checked = true; a.stopBox.Text = "";
      List<string> before = Files(dir);
      using (Process t = Tone(null, 4)) {
        a.go.PerformClick();
        Pump(4, () => false);
        a.go.PerformClick();
        Saved(a);
      }
      List<string> got = New(dir, before);
      string streams = got.Count == 1 ? Tool("ffprobe", "-v error -show_entries stream=codec_type -of csv=p=0 \"" + got[0] + "\"") : "";
      Check("録画: 保存しました", a.status.Text.StartsWith("保存しました"), a.status.Text);
      Check("録画: mp4 に映像と音", streams.Contains("video") && streams.Contains("audio"), got.Count + " files " + streams);
      double loud = got.Count == 1 ? Loudest(got[0], 1, 3) : -91;
      Check("録画: パソコンの音が入る", loud > -30, loud);

      a.stopBox.Text = "abc";
      before = Files(dir);
      a.go.PerformClick();
      Check("自動で止める: abc は断る", a.status.Text.StartsWith("「自動で止める」は") && !a.rec.Running && New(dir, before).Count == 0, a.status.Text);

      // Hotkeys start, pause and stop; the microphone hears a tone and is muted after the pause.
      a.stopBox.Text = ""; a.sysChk.Checked = false;
      before = Files(dir);
      using (Process t = Tone("mic", 9)) {
        Pump(0.5, () => false);
        Hotkey(a, 1);
        Check("ホットキー: Ctrl+Alt+R で録画が始まる", a.rec.Running, a.status.Text);
        Pump(2, () => false);
        Hotkey(a, 2);
        Pump(3, () => false);
        Hotkey(a, 2); Hotkey(a, 3);
        Pump(2, () => false);
        Hotkey(a, 1);
        Saved(a);
      }
      got = New(dir, before);
      double len = got.Count == 1 ? Seconds(got[0]) : -1;
      Check("一時停止: 止めた分は時間にもファイルにも入らない", Math.Abs(a.rec.Elapsed.TotalSeconds - 4) < 0.6 && Math.Abs(len - 4) < 0.7,
            a.rec.Elapsed + " / " + len + "s");
      loud = got.Count == 1 ? Loudest(got[0], 0.5, 1.8) : -91;
      double muted = got.Count == 1 ? Loudest(got[0], 2.5, len) : 0;
      Check("マイク: 入れている間は聞こえ、切ると無音", loud > -30 && muted < -60, loud + " / " + muted + " (" + got.Count + " files)");

      a.what.SelectedIndex = 0; a.quality.SelectedIndex = 0; a.fps.SelectedIndex = 2; a.split.SelectedIndex = 3;
      a.sysChk.Checked = false; a.micChk.Checked = true; a.shrink.Checked = false; a.hideChk.Checked = false; a.stopBox.Text = "1:30";
      a.SaveConf();
      using (App b = new App()) {
        string want = "0 0 2 3 False True False False 1:30 " + dir;
        string seen = b.what.SelectedIndex + " " + b.quality.SelectedIndex + " " + b.fps.SelectedIndex + " " + b.split.SelectedIndex + " " +
          b.sysChk.Checked + " " + b.micChk.Checked + " " + b.shrink.Checked + " " + b.hideChk.Checked + " " + b.stopBox.Text + " " + b.dirBox.Text;
        Check("設定: 次の起動で同じ選択が戻る", seen == want, seen);
      }

      // Closing the window while recording saves what was recorded.
      a.stopBox.Text = "";
      before = Files(dir);
      a.go.PerformClick();
      Pump(2, () => false);
      a.Close();
      got = New(dir, before);
      len = got.Count == 1 ? Seconds(got[0]) : -1;
      Check("閉じる: 録画中に閉じても保存される", len > 1.5, len + "s, " + got.Count + " files");

      string crashDir = Path.Combine(dir, "crash");
      Directory.CreateDirectory(crashDir);
      // Under Mono the child is App.exe run by mono; on Windows it is App.exe itself.
      bool mono = Type.GetType("Mono.Runtime") != null;
      string exe = Application.ExecutablePath;
      // ffmpeg outlives the App and closes the file, so the file is also copied mid-recording, as a
      // power cut would leave it; that copy must play as well.
      string cut = Path.Combine(dir, "cut.part");
      using (Process child = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--crashtest \"" + crashDir + "\" 6") { UseShellExecute = false })) {
        Thread.Sleep(5500);
        got = Files(crashDir);
        if (got.Count == 1) File.Copy(got[0], cut);
        child.WaitForExit();
      }
      got = Files(crashDir);
      string played = got.Count == 1 ? Tool("ffmpeg", "-v error -i \"" + got[0] + "\" -f null -").Trim() : "";
      len = got.Count == 1 ? Seconds(got[0]) : -1;
      Check("落ちても: 残ったファイルが最後まで再生でき、約6秒", played == "" && Math.Abs(len - 6) < 1.5, got.Count + " files, " + len + "s " + played);
      len = File.Exists(cut) ? Seconds(cut) : -1;
      Check("落ちても: 途中で切れたファイルも再生できる", len > 1, len + "s");

      Pump(180, () => !longRec.Running);
      got = Files(longDir);
      got.Sort();
      Check("自動で止める: 2分で止まる", !longRec.Running && Math.Abs(longRec.Elapsed.TotalSeconds - 120) < 1, longRec.Elapsed + " " + longRec.Error);
      List<double> lens = got.ConvertAll(Seconds);
      Check("区切る: 1分ごとに2つのファイル", got.Count == 2 && longRec.Part == 2 && Math.Abs(lens[0] - 60) < 1 && Math.Abs(lens[1] - 60) < 1,
            got.Count + " files " + string.Join("s ", lens) + "s");

      Console.WriteLine(passed + " passed, " + failed + " failed");
      return failed;
    }

    static void LogicRules() {
      int[] minutes = { Logic.ParseMinutes(""), Logic.ParseMinutes("90"), Logic.ParseMinutes("1:30"), Logic.ParseMinutes("2時間"),
                        Logic.ParseMinutes("abc"), Logic.ParseMinutes("1:75"), Logic.ParseMinutes("-5") };
      Check("ParseMinutes: 空 / 90 / 1:30 / 2時間 と読めない形", string.Join(",", minutes) == "0,90,90,120,-1,-1,-1", string.Join(",", minutes));
      Size big = Logic.Scale(3840, 2160, 1920), odd = Logic.Scale(1001, 601, 1920), kept = Logic.Scale(3840, 2160, 0);
      Check("Scale: 幅1920に縮め、辺は偶数", big == new Size(1920, 1080) && odd == new Size(1000, 600) && kept == new Size(3840, 2160), big + " " + odd + " " + kept);
      Dictionary<string, string> d = Logic.Load(Logic.Save(new Dictionary<string, string> { { "dir", @"C:\a=b\録画" }, { "q", "2" } }) + "junk\n");
      Check("Save→Load: = を含むフォルダも戻る", d.Count == 2 && d["dir"] == @"C:\a=b\録画" && d["q"] == "2", Logic.Save(d));
      d = new Dictionary<string, string> { { "q", "7" }, { "fps", "x" }, { "sys", "yes" } };
      Check("Int / Bool: 範囲外や読めない値は既定", Logic.Int(d, "q", 1, 0, 2) == 1 && Logic.Int(d, "fps", 1, 0, 2) == 1 && Logic.Bool(d, "sys", true), Logic.Save(d));
    }

    // `App.exe --crashtest DIR SECONDS`: records the primary screen into DIR and, after SECONDS,
    // dies without stopping anything, as a crash would.
    public static int Crash(string[] args) {
      App.Testing = true;
      App.Conf = Path.Combine(args[1], "screen-record.txt");
      App a = Open(args[1]);
      a.what.SelectedIndex = Array.FindIndex(Screen.AllScreens, s => s.Primary);
      a.go.PerformClick();
      Pump(double.Parse(args[2], CultureInfo.InvariantCulture), () => false);
      Process.GetCurrentProcess().Kill();
      return 1;
    }
  }
}
