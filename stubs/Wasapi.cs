// Stand-in for NAudio.Wasapi's two capture classes, for machines without Windows' sound devices.
// It reads 48 kHz stereo float from PulseAudio with parec: the default sink's monitor for the PC's
// sound (loopback), the default source for the microphone. Compiled in place of the package on
// non-Windows builds.
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi {
  public class WasapiCapture : IWaveIn {
    readonly string device;
    Process parec;

    public WasapiCapture() : this("@DEFAULT_SOURCE@") { }
    protected WasapiCapture(string device) { this.device = device; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2); }

    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs> DataAvailable;
    public event EventHandler<StoppedEventArgs> RecordingStopped;

    public void StartRecording() {
      parec = Process.Start(new ProcessStartInfo("parec", "--format=float32le --rate=48000 --channels=2 --latency-msec=20 -d " + device) {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
      Process p = parec;
      new Thread(() => {
        byte[] buf = new byte[9600];
        int n;
        try { while ((n = p.StandardOutput.BaseStream.Read(buf, 0, buf.Length)) > 0) { if (DataAvailable != null) DataAvailable(this, new WaveInEventArgs(buf, n)); } }
        catch (Exception) { }
        p.WaitForExit();
        // parec ending on its own, not through StopRecording, means the device could not be read.
        Exception e = p.ExitCode != 0 && parec == p ? new Exception(p.StandardError.ReadLine()) : null;
        if (RecordingStopped != null) RecordingStopped(this, new StoppedEventArgs(e));
      }) { IsBackground = true }.Start();
    }

    public void StopRecording() {
      Process p = parec;
      parec = null;
      try { if (p != null) p.Kill(); } catch (Exception) { }
    }

    public void Dispose() { StopRecording(); }
  }
}

namespace NAudio.Wave {
  public class WasapiLoopbackCapture : NAudio.CoreAudioApi.WasapiCapture {
    public WasapiLoopbackCapture() : base("@DEFAULT_MONITOR@") { }
  }
}
