using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalviNo {
  // The region chooser behind 範囲を選ぶ…: a dimmed window over every screen, dragged across with
  // the left button.
  class Picker : Form {
    Point from, to;
    bool dragging;
    Rectangle result = Rectangle.Empty;

    Picker() {
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.Manual;
      Bounds = SystemInformation.VirtualScreen;
      TopMost = true;
      ShowInTaskbar = false;
      BackColor = Color.Black;
      Opacity = 0.4;
      Cursor = Cursors.Cross;
      DoubleBuffered = true;
      KeyPreview = true;
    }

    // Screen coordinates of the dragged area, whichever way it was dragged; Rectangle.Empty when
    // Esc or the right button cancels.
    public static Rectangle Pick() {
      using (Picker p = new Picker()) { p.ShowDialog(); return p.result; }
    }

    Rectangle Dragged() {
      return new Rectangle(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
    }

    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); }

    protected override void OnMouseDown(MouseEventArgs e) {
      if (e.Button == MouseButtons.Right) { Close(); return; }
      if (e.Button == MouseButtons.Left) { from = to = e.Location; dragging = true; }
    }

    protected override void OnMouseMove(MouseEventArgs e) { if (dragging) { to = e.Location; Invalidate(); } }

    protected override void OnMouseUp(MouseEventArgs e) {
      if (!dragging || e.Button != MouseButtons.Left) return;
      to = e.Location;
      Rectangle r = Dragged();
      r.Offset(Bounds.Location);
      result = r;
      Close();
    }

    protected override void OnPaint(PaintEventArgs e) {
      if (dragging)
        using (Pen p = new Pen(Color.White, 2)) e.Graphics.DrawRectangle(p, Dragged());
    }
  }
}
