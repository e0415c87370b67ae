using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalviNo {
  // The outline shown while a region or the combined screens are recorded. The frame lies just
  // outside the area, so it never appears in the recording.
  class Border : Form {
    const int W = 3;

    public Border(Rectangle area) {
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      ShowInTaskbar = false;
      TopMost = true;
      BackColor = App.Accent;
      Rectangle outer = Rectangle.Inflate(area, W, W);
      Bounds = outer;
      // The window is shaped to the frame alone, so the area inside stays visible and clickable.
      Region frame = new Region(new Rectangle(0, 0, outer.Width, outer.Height));
      frame.Exclude(new Rectangle(W, W, area.Width, area.Height));
      Region = frame;
    }

    protected override bool ShowWithoutActivation { get { return true; } }
  }
}
