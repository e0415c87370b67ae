using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace CalviNo {
  // The rules behind the estimate line, the auto-stop box, the status line and the settings file.
  // Rec uses the same numbers, so the estimate matches the files it writes.
  static class Logic {
    // The AAC rate Rec asks ffmpeg for; MBPerHour counts it when any sound is on.
    public const int AudioKbps = 128;

    public static Size Scale(int w, int h, int maxW) {
      if (maxW > 0 && w > maxW) { h = (int)((long)h * maxW / w); w = maxW; }
      // H.264 with yuv420p needs even sides, so an odd side loses its last pixel.
      return new Size(w & ~1, h & ~1);
    }

    public static int Kbps(int w, int h, int fps, int quality) {
      // Bits per pixel per frame for 軽量 / 標準 / 高画質. Screen content compresses well, so these
      // sit far below what camera video needs.
      double bpp = new double[] { 0.04, 0.08, 0.14 }[Math.Max(0, quality)];
      return (int)((double)w * h * fps * bpp / 1000);
    }

    public static int MBPerHour(int kbps, bool audio) {
      return (int)((kbps + (audio ? AudioKbps : 0)) * 1000L / 8 * 3600 / 1048576);
    }

    public static double HoursLeft(long freeBytes, int mbPerHour) { return (double)freeBytes / 1048576 / Math.Max(1, mbPerHour); }

    public static string Size(long bytes) {
      if (bytes < 1073741824L) return bytes / 1048576 + "MB";
      return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + "GB";
    }

    public static string Dur(TimeSpan t) { return (int)t.TotalHours + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00"); }

    // The forms the 自動で止める tooltip names: 90 / 1:30 / 2時間. Empty means no auto-stop (0);
    // anything else is -1, which Toggle() answers with its message.
    public static int ParseMinutes(string s) {
      s = (s ?? "").Trim();
      if (s.Length == 0) return 0;
      int h, m;
      string[] p = s.Split(':');
      if (p.Length == 2) return Num(p[0], out h) && Num(p[1], out m) && m < 60 ? h * 60 + m : -1;
      if (s.EndsWith("時間")) return Num(s.Substring(0, s.Length - 2), out h) ? h * 60 : -1;
      return Num(s, out m) ? m : -1;
    }

    // Plain digits only: no sign, no spaces, and small enough that hours in minutes cannot overflow.
    static bool Num(string s, out int v) { return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) && v < 100000; }

    // -60 dB and below rest at 0 and full scale is 100, so quiet speech still moves the bar.
    public static int Meter(float peak) {
      if (peak <= 0) return 0;
      return (int)Math.Round(Math.Max(0, Math.Min(100, (20 * Math.Log10(peak) + 60) * 100 / 60)));
    }

    public static string Save(Dictionary<string, string> d) {
      StringBuilder b = new StringBuilder();
      foreach (KeyValuePair<string, string> kv in d) b.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
      return b.ToString();
    }

    public static Dictionary<string, string> Load(string text) {
      Dictionary<string, string> d = new Dictionary<string, string>();
      foreach (string line in text.Split('\n')) {
        // Only the first '=' splits, since a folder path may hold more.
        int i = line.IndexOf('=');
        if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).TrimEnd('\r');
      }
      return d;
    }

    public static int Int(Dictionary<string, string> d, string key, int def, int min, int max) {
      string s; int v;
      return d.TryGetValue(key, out s) && int.TryParse(s, out v) && v >= min && v <= max ? v : def;
    }

    public static bool Bool(Dictionary<string, string> d, string key, bool def) {
      string s;
      if (!d.TryGetValue(key, out s)) return def;
      return s == "1" ? true : s == "0" ? false : def;
    }
  }
}
