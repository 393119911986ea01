/*
 * Draws a custom-painted push button as either a rounded, gradient-filled box with centered text
 * or, when Glyph is set, a line-drawn icon, and raises Click from its own mouse, keyboard and
 * accessibility handling. The over and pressed flags are set by the input handlers, cleared on
 * capture loss, focus loss or disable, and read by OnPaint to choose colors. Every click path
 * (mouse release, Space release, Enter, accessibility action) ends in PerformClick, which checks
 * Enabled and Visible before OnClick. OnClick then copies DialogResult to the containing form.
 * OnPaintBackground paints the parent beneath the button so its rounded corners show what lies
 * behind.
 */
namespace MelraLia {
    public sealed class CrystalButton : System.Windows.Forms.Control, System.Windows.Forms.IButtonControl {
        /// <summary>
        /// Selects the palette. When true, OnPaint uses the light gradient with dark text; when
        /// false, the dark gradient with light text.
        /// </summary>
        public bool Primary;
        /// <summary>
        /// A null or empty value draws Text; any other value draws an icon picked by DrawGlyph and
        /// changes the design height used for scaling from 45 to 29 pixels.
        /// </summary>
        public string Glyph;
        private bool over;
        private bool pressed;
        public System.Windows.Forms.DialogResult DialogResult {
            get;
            set;
        }
        /// <summary>
        /// Takes no action on the value; it only queues a repaint.
        /// </summary>
        public void NotifyDefault(bool value) {
            this.Invalidate();
        }
        /// <summary>
        /// Single gate for every click path, so a hidden or disabled button never raises Click even
        /// if a key or accessibility call reaches it.
        /// </summary>
        public void PerformClick() {
            if (this.Enabled && this.Visible) {
                this.OnClick(System.EventArgs.Empty);
            }
        }
        public CrystalButton() {
            // Standard clicks are turned off below so the base Control never raises Click on its
            // own; Click comes only from PerformClick, avoiding a second Click on mouse release.
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.Selectable | System.Windows.Forms.ControlStyles.SupportsTransparentBackColor | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(System.Windows.Forms.ControlStyles.StandardClick | System.Windows.Forms.ControlStyles.StandardDoubleClick, false);
            this.BackColor = System.Drawing.Color.Transparent;
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.TabStop = true;
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            // The size is given in pixels, so text height is fixed in device pixels rather than
            // points.
            this.Font = new System.Drawing.Font("Segoe UI", 9.0f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        }
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button == System.Windows.Forms.MouseButtons.Left && this.Enabled) {
                this.Focus();
                this.pressed = true;
                // Capturing the mouse makes OnMouseUp arrive even when the button is released
                // outside the control, so the pressed look can be cleared.
                this.Capture = true;
                this.Invalidate();
            }
        }
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) {
            // Decided before the state is reset: a click needs a press that started here, the left
            // button, and a release inside the bounds, so dragging off the control and releasing
            // cancels it.
            bool invoke = this.pressed && e.Button == System.Windows.Forms.MouseButtons.Left && this.ClientRectangle.Contains(e.Location);
            this.pressed = false;
            // Releasing capture also raises OnMouseCaptureChanged, which clears pressed again;
            // both paths leave the same state.
            this.Capture = false;
            base.OnMouseUp(e);
            this.Invalidate();
            if (invoke) {
                this.PerformClick();
            }
        }
        protected override void OnMouseCaptureChanged(System.EventArgs e) {
            base.OnMouseCaptureChanged(e);
            // Covers capture taken away by something else, for example another window, so the
            // button does not stay drawn as pressed.
            if (!this.Capture) {
                this.pressed = false;
                this.Invalidate();
            }
        }
        protected override bool IsInputKey(System.Windows.Forms.Keys keyData) {
            // Marks Space as an input key so it reaches OnKeyDown instead of being consumed as a
            // dialog key.
            return (keyData & System.Windows.Forms.Keys.KeyCode) == System.Windows.Forms.Keys.Space || base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode == System.Windows.Forms.Keys.Space) {
                this.pressed = true;
                // Stops a KeyPress for the space character from following.
                e.SuppressKeyPress = true;
                this.Invalidate();
            }
        }
        protected override void OnKeyUp(System.Windows.Forms.KeyEventArgs e) {
            base.OnKeyUp(e);
            // Requires the pressed flag, so a Space release without a matching press here, such as
            // after focus moved in, does not click.
            if (e.KeyCode == System.Windows.Forms.Keys.Space && this.pressed) {
                this.pressed = false;
                e.Handled = true;
                this.Invalidate();
                this.PerformClick();
            }
        }
        protected override bool ProcessDialogKey(System.Windows.Forms.Keys keyData) {
            // Enter clicks whenever the button is enabled and has focus; returning true stops the
            // key from going on to the form, for example to an AcceptButton.
            if ((keyData & System.Windows.Forms.Keys.KeyCode) == System.Windows.Forms.Keys.Return && this.Enabled) {
                this.PerformClick();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }
        protected override void OnClick(System.EventArgs e) {
            base.OnClick(e);
            // Setting a form's DialogResult to anything but None closes it when it is shown
            // modally, so this button can act as OK or Cancel.
            if (this.DialogResult != System.Windows.Forms.DialogResult.None && this.FindForm() != null) {
                this.FindForm().DialogResult = this.DialogResult;
            }
        }
        protected override System.Windows.Forms.AccessibleObject CreateAccessibilityInstance() {
            return new CrystalAccessibleObject(this);
        }
        /// <summary>
        /// Builds a rounded rectangle clockwise from four quarter arcs, top-left (180 to 270
        /// degrees), top-right, bottom-right, bottom-left; CloseFigure adds the straight edges
        /// between them. With radius 5 each corner arc sits in a 10 by 10 box.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath ButtonShape(System.Drawing.RectangleF r, float radius) {
            System.Drawing.Drawing2D.GraphicsPath shape = new System.Drawing.Drawing2D.GraphicsPath();
            float diameter = radius * 2.0f;
            shape.AddArc(r.X, r.Y, diameter, diameter, 180.0f, 90.0f);
            shape.AddArc(r.Right - diameter, r.Y, diameter, diameter, 270.0f, 90.0f);
            shape.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0.0f, 90.0f);
            shape.AddArc(r.X, r.Bottom - diameter, diameter, diameter, 90.0f, 90.0f);
            shape.CloseFigure();
            return shape;
        }
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e) {
            // Without a parent there is nothing to show through, so a fixed color fills the area.
            if (this.Parent == null) {
                e.Graphics.Clear(System.Drawing.Color.FromArgb(3, 14, 25));
                return;
            }
            System.Drawing.Drawing2D.GraphicsState state = e.Graphics.Save();
            try {
                // Shifts drawing into the parent's coordinates so the parent paints the part of
                // itself that lies under this control; for a button at (40, 10), parent point (40,
                // 10) lands on our (0, 0).
                e.Graphics.TranslateTransform(-this.Left, -this.Top);
                System.Drawing.Rectangle visibleRect = e.ClipRectangle;
                // The clip is moved the same way so the parent gets the dirty area in its own
                // coordinates.
                visibleRect.Offset(this.Left, this.Top);
                using (System.Windows.Forms.PaintEventArgs pe = new System.Windows.Forms.PaintEventArgs(e.Graphics, visibleRect)) {
                    this.InvokePaintBackground(this.Parent, pe);
                    this.InvokePaint(this.Parent, pe);
                }
            }
            finally {
                // Restoring the state keeps the translation from leaking into OnPaint, which uses
                // the same Graphics.
                e.Graphics.Restore(state);
            }
        }
        protected override void OnMouseEnter(System.EventArgs e) {
            this.over = true;
            this.Invalidate();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(System.EventArgs e) {
            this.over = false;
            this.Invalidate();
            base.OnMouseLeave(e);
        }
        protected override void OnGotFocus(System.EventArgs e) {
            base.OnGotFocus(e);
            this.Invalidate();
        }
        protected override void OnLostFocus(System.EventArgs e) {
            // Focus loss ends any press in progress, so a held Space or mouse press cannot leave
            // the button stuck down.
            this.pressed = false;
            this.Capture = false;
            base.OnLostFocus(e);
            this.Invalidate();
        }
        protected override void OnEnabledChanged(System.EventArgs e) {
            // Disabling mid-press clears the press so re-enabling does not show a stale pressed
            // state.
            if (!this.Enabled) {
                this.pressed = false;
                this.Capture = false;
            }
            this.Invalidate();
            base.OnEnabledChanged(e);
        }
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            System.Drawing.Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            float maxX = this.Width - 1;
            float maxY = this.Height - 1;
            bool glyphButton = (this.Glyph != null) && (this.Glyph.Length > 0);
            // Sizes scale from a design height: a 45-pixel text button or a 29-pixel glyph button
            // gets scale 1.0. A 90-pixel text button gets 2.0, margin 4 and radius 10. A 20-pixel
            // text button gets about 0.44, and the floors hold margin at 2 and radius at 4.
            float designScale = this.Height / (glyphButton ? 29.0f : 45.0f);
            float outerMargin = System.Math.Max(2.0f, designScale * 2.0f);
            float cornerRadius = System.Math.Max(4.0f, 5.0f * designScale);
            // Uses Width - 1 and Height - 1 so the stroked outline stays inside the pixel grid;
            // for Width 100 and margin 2 the box spans x 2 to 97.
            System.Drawing.RectangleF outer = new System.Drawing.RectangleF(outerMargin, outerMargin, maxX - outerMargin * 2.0f, maxY - outerMargin * 2.0f);
            using (System.Drawing.Drawing2D.GraphicsPath path = ButtonShape(outer, cornerRadius)) {
                System.Drawing.Color light = this.Primary ? System.Drawing.Color.FromArgb(218, 237, 246) : System.Drawing.Color.FromArgb(39, 69, 88);
                System.Drawing.Color dark = this.Primary ? System.Drawing.Color.FromArgb(128, 173, 197) : System.Drawing.Color.FromArgb(8, 26, 40);
                // Color priority runs hover, then press, then disabled, each step overriding the
                // one before. Pressing swaps the two ends so the gradient runs dark to light, and
                // disabled replaces everything with fixed colors.
                if (this.over && this.Enabled) {
                    light = this.Primary ? System.Drawing.Color.FromArgb(240, 252, 255) : System.Drawing.Color.FromArgb(54, 91, 114);
                    dark = this.Primary ? System.Drawing.Color.FromArgb(171, 219, 236) : System.Drawing.Color.FromArgb(14, 43, 62);
                }
                if (this.pressed && this.Enabled) {
                    System.Drawing.Color swapColor = light;
                    light = dark;
                    dark = swapColor;
                }
                if (!this.Enabled) {
                    light = System.Drawing.Color.FromArgb(49, 65, 79);
                    dark = System.Drawing.Color.FromArgb(24, 37, 49);
                }
                // The gradient runs top to bottom over the whole control height, not just the
                // rounded box.
                using (System.Drawing.Drawing2D.LinearGradientBrush fill = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.PointF(0f, 0f), new System.Drawing.PointF(0f, this.Height), light, dark)) {
                    g.FillPath(fill, path);
                }
                // A wider backing pen is stroked first and the edge pen over it on the same path,
                // so the backing shows as a ring around the colored edge.
                using (System.Drawing.Pen backing = new System.Drawing.Pen(System.Drawing.Color.FromArgb(2, 9, 16), System.Math.Max(2.0f, designScale * 3.0f))) {
                    g.DrawPath(backing, path);
                }
                // The edge is highlighted when the pointer is over the button or it has focus.
                // Width is at least 1.2 pixels, or 1.15 times the scale.
                using (System.Drawing.Pen edge = new System.Drawing.Pen(this.Enabled ? (this.over || this.Focused ? System.Drawing.Color.FromArgb(158, 223, 247) : System.Drawing.Color.FromArgb(109, 150, 173)) : System.Drawing.Color.FromArgb(67, 86, 101), System.Math.Max(1.2f, designScale * 1.15f))) {
                    g.DrawPath(edge, path);
                }
                System.Drawing.RectangleF inner = outer;
                // The inner outline is inset by at least 1 pixel and given a radius smaller by one
                // scale unit (minimum 2) so it follows the outer curve; at scale 1 that is a 1.25
                // inset and radius 4.
                float innerDelta = System.Math.Max(1.0f, designScale * 1.25f);
                inner.Inflate(-innerDelta, -innerDelta);
                using (System.Drawing.Drawing2D.GraphicsPath innerPath = ButtonShape(inner, System.Math.Max(2.0f, cornerRadius - designScale))) {
                    // The inner line blends from a translucent color at its top to a more opaque
                    // one at its bottom, across the inset box only.
                    using (System.Drawing.Drawing2D.LinearGradientBrush innerGlow = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.PointF(0f, inner.Top), new System.Drawing.PointF(0f, inner.Bottom), System.Drawing.Color.FromArgb(100, 202, 232, 247), System.Drawing.Color.FromArgb(180, 1, 9, 17)))
                    using (System.Drawing.Pen glow = new System.Drawing.Pen(innerGlow, System.Math.Max(1.0f, designScale * 0.85f))) {
                        g.DrawPath(glow, innerPath);
                    }
                }
            }
            System.Drawing.Color fg;
            if (!this.Enabled) {
                fg = System.Drawing.Color.FromArgb(117, 143, 157);
            }
            else if (this.Primary) {
                fg = System.Drawing.Color.FromArgb(7, 28, 43);
            }
            else {
                fg = System.Drawing.Color.FromArgb(201, 226, 240);
            }
            if (glyphButton) {
                // The icon gets the central half of the control, a quarter of the width and height
                // in from each side; a 29 by 29 button gives a 14.5-pixel square at 7.25.
                DrawGlyph(g, this.Glyph, new System.Drawing.RectangleF(this.Width * 0.25f, this.Height * 0.25f, this.Width * 0.5f, this.Height * 0.5f), fg);
            }
            else {
                using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(fg))
                using (System.Drawing.StringFormat format = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center }) {
                    // Text is centered both ways in the client area, inset 4 pixels left and right
                    // and 1 pixel top and bottom.
                    g.DrawString(this.Text, this.Font, textBrush, new System.Drawing.RectangleF(4f, 1f, this.Width - 8, this.Height - 2), format);
                }
            }
        }
        /// <summary>
        /// Picks the icon by exact, case-sensitive string match. Any unrecognized name falls to the
        /// last branch, a circle with a narrow vertical ellipse and a horizontal line through the
        /// middle.
        /// </summary>
        private static void DrawGlyph(System.Drawing.Graphics g, string kind, System.Drawing.RectangleF r, System.Drawing.Color color) {
            float cx = r.X + r.Width / 2.0f;
            float cy = r.Y + r.Height / 2.0f;
            // Stroke width tracks icon height with a floor: a 14.5-pixel icon gives 1.595, raised
            // to 1.65.
            using (System.Drawing.Pen pen = new System.Drawing.Pen(color, System.Math.Max(1.65f, r.Height * 0.11f))) {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                if (kind == "home") {
                    g.DrawLines(pen, new[] { new System.Drawing.PointF(r.X, r.Y + r.Height * 0.44f), new System.Drawing.PointF(cx, r.Y), new System.Drawing.PointF(r.Right, r.Y + r.Height * 0.44f) });
                    g.DrawLines(pen, new[] { new System.Drawing.PointF(r.X + r.Width * 0.17f, r.Y + r.Height * 0.37f), new System.Drawing.PointF(r.X + r.Width * 0.17f, r.Bottom), new System.Drawing.PointF(r.Right - r.Width * 0.17f, r.Bottom), new System.Drawing.PointF(r.Right - r.Width * 0.17f, r.Y + r.Height * 0.37f) });
                    g.DrawRectangle(pen, cx - r.Width * 0.12f, r.Y + r.Height * 0.60f, r.Width * 0.24f, r.Height * 0.40f);
                }
                else if (kind == "news") {
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    g.DrawRectangle(pen, r.X + r.Width * 0.20f, r.Y + r.Height * 0.20f, r.Width * 0.22f, r.Height * 0.24f);
                    g.DrawLine(pen, cx + r.Width * 0.10f, r.Y + r.Height * 0.22f, r.Right - r.Width * 0.15f, r.Y + r.Height * 0.22f);
                    g.DrawLine(pen, cx + r.Width * 0.10f, r.Y + r.Height * 0.43f, r.Right - r.Width * 0.15f, r.Y + r.Height * 0.43f);
                    g.DrawLine(pen, r.X + r.Width * 0.20f, r.Y + r.Height * 0.64f, r.Right - r.Width * 0.15f, r.Y + r.Height * 0.64f);
                    g.DrawLine(pen, r.X + r.Width * 0.20f, r.Y + r.Height * 0.81f, r.Right - r.Width * 0.15f, r.Y + r.Height * 0.81f);
                }
                else if (kind == "chat") {
                    g.DrawLines(pen, new[] { new System.Drawing.PointF(r.X, r.Y), new System.Drawing.PointF(r.Right - r.Width * 0.15f, r.Y), new System.Drawing.PointF(r.Right - r.Width * 0.15f, r.Y + r.Height * 0.63f), new System.Drawing.PointF(cx, r.Y + r.Height * 0.63f), new System.Drawing.PointF(r.X + r.Width * 0.18f, r.Y + r.Height * 0.86f), new System.Drawing.PointF(r.X + r.Width * 0.18f, r.Y + r.Height * 0.63f), new System.Drawing.PointF(r.X, r.Y + r.Height * 0.63f), new System.Drawing.PointF(r.X, r.Y) });
                    g.DrawLines(pen, new[] { new System.Drawing.PointF(r.Right, r.Y + r.Height * 0.28f), new System.Drawing.PointF(r.Right, r.Bottom), new System.Drawing.PointF(cx + r.Width * 0.10f, r.Bottom) });
                }
                else if (kind == "sliders") {
                    for (int k = 0; k < 3; k++) {
                        // Three tracks at 12, 50 and 88 percent of the width. The middle knob sits
                        // low (68 percent) and the outer two high (30 percent).
                        float x = r.X + r.Width * (0.12f + k * 0.38f);
                        float knobY = r.Y + r.Height * (k == 1 ? 0.68f : 0.30f);
                        // Each track stops 13 percent of the height above and below its knob,
                        // which has a 12 percent radius, leaving a small gap around the circle.
                        g.DrawLine(pen, x, r.Y, x, knobY - r.Height * 0.13f);
                        g.DrawLine(pen, x, knobY + r.Height * 0.13f, x, r.Bottom);
                        g.DrawEllipse(pen, x - r.Width * 0.12f, knobY - r.Height * 0.12f, r.Width * 0.24f, r.Height * 0.24f);
                    }
                }
                else if (kind == "close") {
                    g.DrawLine(pen, r.X, r.Y, r.Right, r.Bottom);
                    g.DrawLine(pen, r.Right, r.Y, r.X, r.Bottom);
                }
                else if (kind == "min") {
                    g.DrawLine(pen, r.X, cy, r.Right, cy);
                }
                else if (kind == "gear") {
                    g.DrawEllipse(pen, r);
                    g.DrawEllipse(pen, cx - r.Width * 0.17f, cy - r.Height * 0.17f, r.Width * 0.34f, r.Height * 0.34f);
                    for (int k = 0; k < 8; k++) {
                        // Eight spokes, one every 45 degrees. Each runs from 0.35 to 0.62 of the
                        // icon size out from the center, so it crosses and extends past the outer
                        // ring at 0.5.
                        double angle = k * System.Math.PI / 4.0;
                        g.DrawLine(pen, cx + (float)System.Math.Cos(angle) * r.Width * 0.35f, cy + (float)System.Math.Sin(angle) * r.Height * 0.35f, cx + (float)System.Math.Cos(angle) * r.Width * 0.62f, cy + (float)System.Math.Sin(angle) * r.Height * 0.62f);
                    }
                }
                else if (kind == "people") {
                    g.DrawEllipse(pen, cx - r.Width * 0.20f, r.Y, r.Width * 0.40f, r.Height * 0.40f);
                    // Sweeping 180 degrees from 180 draws the top half of an ellipse, since angles
                    // run clockwise from the x axis. It forms a shoulder curve under the head
                    // circle.
                    g.DrawArc(pen, r.X, r.Y + r.Height * 0.35f, r.Width, r.Height, 180.0f, 180.0f);
                }
                else {
                    g.DrawEllipse(pen, r);
                    g.DrawEllipse(pen, cx - r.Width * 0.2f, r.Y, r.Width * 0.4f, r.Height);
                    g.DrawLine(pen, r.X, cy, r.Right, cy);
                }
            }
        }
        /// <summary>
        /// Exposes the button to accessibility clients with a fixed default-action name. Performing
        /// that action goes through PerformClick, so it obeys the same Enabled and Visible checks
        /// as a real click.
        /// </summary>
        private sealed class CrystalAccessibleObject : System.Windows.Forms.Control.ControlAccessibleObject {
            private readonly CrystalButton owner;
            public CrystalAccessibleObject(CrystalButton b) : base(b) {
                this.owner = b;
            }
            public override string DefaultAction {
                get {
                    return "Apasa";
                }
            }
            public override void DoDefaultAction() {
                this.owner.PerformClick();
            }
        }
    }
}
