using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CalviNo {
  // The recorder behind 録画開始. Screen frames go to ffmpeg's standard input and the mixed sound
  // over a loopback TCP connection; ffmpeg writes fragmented MP4, so a file cut off by a crash
  // still plays. Video and sound both follow one recording clock that stops while paused.
  class Rec {
    public Rectangle Area;
    public int Fps, Quality, SplitMin, StopMin, MaxWidth;
    public bool SysAudio, Mic, MicMuted;
    public string Dir;

    public bool Running { get; private set; }
    public bool Paused { get; private set; }
    public int Part { get; private set; }
    public string CurrentFile { get; private set; }
    public float SysPeak, MicPeak;
    public bool LowDisk;
    public string Note, Error;
    public event Action Ended;

    readonly Stopwatch clock = new Stopwatch();
    readonly List<IWaveIn> captures = new List<IWaveIn>();
    MixingSampleProvider mixer;
    VolumeSampleProvider micVol;
    TcpListener listener;
    Process ff;
    Stream vin;
    Thread video, sound;
    Size size;
    int kbps;
    byte[] frame;
    long frames, doneBytes;
    TimeSpan partStart, endAt;
    volatile bool stopAsked, ending;
    string ffErr;

    public TimeSpan Elapsed { get { lock (clock) return clock.Elapsed; } }

    public long Bytes {
      get {
        long b = doneBytes;
        try { b += new FileInfo(CurrentFile).Length; } catch (Exception) { }
        return b;
      }
    }

    public bool Start() {
      size = Logic.Scale(Area.Width, Area.Height, MaxWidth);
      kbps = Logic.Kbps(size.Width, size.Height, Fps, Quality);
      frame = new byte[Area.Width * Area.Height * 4];
      try {
        if (SysAudio || Mic) {
          listener = new TcpListener(IPAddress.Loopback, 0);
          listener.Start();
          mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)) { ReadFully = true };
          if (SysAudio) Add(() => new WasapiLoopbackCapture(), "パソコンの音", false, p => SysPeak = p);
          if (Mic) Add(() => new WasapiCapture(), "マイク", true, p => MicPeak = p);
        }
        NewPart(TimeSpan.Zero);
      } catch (Exception e) {
        Error = e is System.ComponentModel.Win32Exception ? "ffmpeg が見つかりません（App.exe の横か PATH に置いてください）"
          : "録画を始められません: " + e.Message;
        try { if (new FileInfo(CurrentFile).Length == 0) File.Delete(CurrentFile); } catch (Exception) { }
        Close();
        return false;
      }
      Running = true;
      clock.Start();
      video = new Thread(Loop) { IsBackground = true };
      video.Start();
      return true;
    }

    public void Stop() { stopAsked = true; }
    public void Wait() { if (video != null) video.Join(); }

    public void Pause(bool p) {
      lock (clock) { Paused = p; if (p) clock.Stop(); else clock.Start(); }
    }

    // One sound device into the mixer: buffered as it arrives, brought to 48 kHz stereo float,
    // measured for its meter. A device that cannot be opened only leaves a Note.
    void Add(Func<IWaveIn> open, string name, bool mic, Action<float> peak) {
      IWaveIn c = null;
      try {
        c = open();
        BufferedWaveProvider b = new BufferedWaveProvider(c.WaveFormat) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(2) };
        // Sound that arrives while paused is dropped, so the file has no gap.
        c.DataAvailable += (o, e) => { if (!Paused) b.AddSamples(e.Buffer, 0, e.BytesRecorded); };
        c.RecordingStopped += (o, e) => { if (e.Exception != null) Note = "⚠ " + name + "が録れていません（" + e.Exception.Message + "）"; };
        c.StartRecording();
        captures.Add(c);
        ISampleProvider s = b.ToSampleProvider();
        if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
        if (s.WaveFormat.Channels > 2) s = new MultiplexingSampleProvider(new[] { s }, 2);
        if (s.WaveFormat.SampleRate != 48000) s = new WdlResamplingSampleProvider(s, 48000);
        if (mic) s = micVol = new VolumeSampleProvider(s);
        MeteringSampleProvider m = new MeteringSampleProvider(s, 4800);
        m.StreamVolume += (o, e) => peak(Math.Max(e.MaxSampleValues[0], e.MaxSampleValues[1]));
        mixer.AddMixerInput(m);
      } catch (Exception e) {
        Note = "⚠ " + name + "を開けませんでした（" + e.Message + "）。なしで録っています";
        if (c != null) { captures.Remove(c); try { c.Dispose(); } catch (Exception) { } }
      }
    }

    // A part is one file and one ffmpeg. The file is created here first, so an unwritable folder
    // fails before anything runs and no earlier file is ever overwritten.
    void NewPart(TimeSpan start) {
      if (CurrentFile != null) doneBytes += new FileInfo(CurrentFile).Length;
      string name = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), f = Path.Combine(Dir, name + ".mp4");
      for (int i = 2; File.Exists(f); i++) f = Path.Combine(Dir, name + "_" + i + ".mp4");
      using (new FileStream(f, FileMode.CreateNew)) { }
      CurrentFile = f;
      Part++;
      string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
      string a = "-hide_banner -loglevel error -y -f rawvideo -pix_fmt bgra -s " + Area.Width + "x" + Area.Height + " -r " + Fps + " -i -";
      if (mixer != null) a += " -f f32le -ar 48000 -ac 2 -i tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
      a += " -vf scale=" + size.Width + ":" + size.Height + " -c:v libx264 -preset veryfast -b:v " + kbps + "k -pix_fmt yuv420p -g " + Fps * 2;
      if (mixer != null) a += " -c:a aac -b:a " + Logic.AudioKbps + "k";
      // Each fragment is flushed to the file as soon as it is complete, so the file grows every two
      // seconds even on a still screen, and a crash loses at most that much.
      a += " -flush_packets 1 -movflags +frag_keyframe+empty_moov \"" + f + "\"";
      Process p = new Process { StartInfo = new ProcessStartInfo(File.Exists(exe) ? exe : "ffmpeg", a) {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true } };
      p.ErrorDataReceived += (o, e) => { if (e.Data != null) ffErr = e.Data; };
      p.Start();
      p.BeginErrorReadLine();
      ff = p; vin = p.StandardInput.BaseStream;
      partStart = start; frames = 0; ending = false;
      if (mixer != null) { sound = new Thread(() => Sound(p, start)) { IsBackground = true }; sound.Start(); }
    }

    // Finishes the current part at recorded time end: the last frames, then both inputs closed, so
    // ffmpeg completes the file.
    void EndPart(TimeSpan end) {
      endAt = end; ending = true;
      try { for (long want = (long)((end - partStart).TotalSeconds * Fps); frames < want; frames++) vin.Write(frame, 0, frame.Length); }
      finally {
        try { vin.Close(); } catch (Exception) { }
        if (sound != null) sound.Join();
        ff.WaitForExit();
      }
    }

    void Loop() {
      Bitmap bmp = new Bitmap(Area.Width, Area.Height, PixelFormat.Format32bppArgb);
      DateTime diskAt = DateTime.MinValue;
      try {
        while (true) {
          TimeSpan t = Elapsed;
          if (stopAsked || StopMin > 0 && t.TotalMinutes >= StopMin) break;
          if (SplitMin > 0 && (t - partStart).TotalMinutes >= SplitMin) { EndPart(t); NewPart(t); }
          if (ff.HasExited) throw new IOException();
          // Frames follow the clock, not the speed of the grabs: a late grab writes the last frame
          // again, so the video keeps real time.
          long want = (long)((t - partStart).TotalSeconds * Fps) + 1;
          if (frames < want) {
            Grab(bmp);
            for (; frames < want; frames++) vin.Write(frame, 0, frame.Length);
          } else Thread.Sleep(5);
          if ((DateTime.Now - diskAt).TotalSeconds >= 5) {
            diskAt = DateTime.Now;
            // Low means less than about 30 minutes at this rate.
            try { LowDisk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir))).AvailableFreeSpace < (long)Logic.MBPerHour(kbps, mixer != null) * 1048576 / 2; } catch (Exception) { }
          }
        }
        lock (clock) clock.Stop();
        EndPart(Elapsed);
      } catch (Exception e) {
        Error = "録画が止まりました（" + (ffErr ?? (ff.HasExited ? "ffmpeg が終了しました" : e.Message)) + "）";
        try { EndPart(Elapsed); } catch (Exception) { }
      } finally {
        lock (clock) clock.Stop();
        bmp.Dispose();
        Close();
        Running = false;
        if (Ended != null) Ended();
      }
    }

    void Grab(Bitmap bmp) {
      // A grab can fail while Windows shows a secure desktop (a UAC prompt, a locked screen); the
      // last frame then stands in.
      try {
        using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(Area.Location, Point.Empty, Area.Size);
        BitmapData d = bmp.LockBits(new Rectangle(Point.Empty, Area.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(d.Scan0, frame, 0, frame.Length);
        bmp.UnlockBits(d);
      } catch (Exception) { }
    }

    // Sends one part's sound to its ffmpeg, as much as the recording clock has run, until the
    // part ends. It stays 100 ms behind the clock so that sound still on its way is not replaced
    // by silence.
    void Sound(Process p, TimeSpan start) {
      TcpClient c = null;
      try {
        while (!listener.Pending()) { if (p.HasExited) return; Thread.Sleep(10); }
        c = listener.AcceptTcpClient();
        NetworkStream s = c.GetStream();
        float[] f = new float[9600];
        byte[] b = new byte[f.Length * 4];
        for (long sent = 0; ; Thread.Sleep(20)) {
          bool last = ending;
          if (micVol != null) micVol.Volume = MicMuted ? 0 : 1;
          if (Paused) SysPeak = MicPeak = 0;
          TimeSpan upTo = last ? endAt - start : Elapsed - start - TimeSpan.FromMilliseconds(100);
          for (long due = (long)(upTo.TotalSeconds * 48000) * 2; sent < due; ) {
            int n = (int)Math.Min(f.Length, due - sent);
            mixer.Read(f, 0, n);
            Buffer.BlockCopy(f, 0, b, 0, n * 4);
            s.Write(b, 0, n * 4);
            sent += n;
          }
          if (last) break;
        }
      } catch (Exception) {
        // A failed write means ffmpeg is gone; the video side notices and ends the recording.
      } finally { if (c != null) c.Close(); }
    }

    void Close() {
      foreach (IWaveIn c in captures) try { c.StopRecording(); c.Dispose(); } catch (Exception) { }
      captures.Clear();
      if (listener != null) listener.Stop();
    }
  }
}
