using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalviNo {
  // The level bar beside パソコンの音 and マイク. App's Tick sets Value (0–100) every 500 ms.
  class Meter : Control {
    int value;

    public Meter() {
      Size = new Size(60, 10);
      DoubleBuffered = true;
      BackColor = Color.FromArgb(235, 228, 218);
    }

    public int Value {
      get { return value; }
      // Most ticks bring the same value, and repainting only on a change keeps the idle window quiet.
      set { if (this.value != value) { this.value = value; Invalidate(); } }
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      using (SolidBrush b = new SolidBrush(App.Accent))
        e.Graphics.FillRectangle(b, 0, 0, Width * value / 100, Height);
    }
  }
}
