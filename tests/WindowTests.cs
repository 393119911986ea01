/*
 * Drives PatcherWindow and CrystalButton on the UI thread that Ui.Run and Ui.Post reach.
 * RunPatcher posts Show without waiting, because the Shown handler may block in a modal message
 * box. It then polls a tick callback on the UI thread until the callback reports done. The
 * CrystalButton tests call its non-public handlers through reflection to check when Click fires
 * and that each visual state paints differently.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelraLia.Stubs;
using Xunit;

namespace MelraLia.Tests
{
    public class WindowTests
    {
        /// <summary>Shows the patcher window; tick sees it every 100 ms until it returns true, and the window then closes.</summary>
        static void RunPatcher(Func<PatcherWindow, bool> tick)
        {
            // The window is created on the UI thread so that its handle and controls belong to
            // that thread.
            var window = Ui.Run(() => new PatcherWindow());
            // Shown runs the update, which may show a message box before Show returns.
            Ui.Post(window.Show);
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // Each check runs on the UI thread, and the loop fails the test after 60 seconds
            // instead of hanging.
            while (!Ui.Run(() => tick(window))) { Assert.True(DateTime.UtcNow < deadline); Thread.Sleep(100); }
            Ui.Run(() => window.Close());
        }

        [Fact]
        public void PatcherWindowUpdatesOnShowAndThroughItsButton()
        {
            using (var standIn = new StandIn())
            {
                PublicKey.Xml = standIn.PublicKeyXml;
                // The root's Client.exe differs from the served one, so the automatic first run
                // downloads 1 file and the button's run downloads 0.
                standIn.ServeUpdate(Folder.With("Client.exe", "client 2"));
                Engine.Root = Folder.With("Client.exe", "client 1", "pack/root", "pack");
                var states = new List<string>();
                RunPatcher(window =>
                {
                    var button = window.Controls.OfType<CrystalButton>().Single();
                    // While the button is disabled an update is still running, so the label is
                    // read only after a run has finished.
                    if (!button.Enabled) return false;
                    states.Add(window.Controls.OfType<Label>().Single().Text);
                    if (states.Count == 1) button.PerformClick();
                    return states.Count == 2;
                });
                Assert.EndsWith(" · 1 fisiere descarcate.", states[0]);
                Assert.EndsWith(" · 0 fisiere descarcate.", states[1]);
            }
        }

        [Fact]
        public void PatcherWindowLogsAndExplainsAFailure()
        {
            // An empty root has no BRAVANIX.exe, so Update throws and the handler shows its
            // message box.
            Engine.Root = Folder.With();
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRAVANIX", "Logs", "patcher.log");
            // Only log text written after this length is checked, so lines from earlier runs don't
            // count.
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            string state = null;
            RunPatcher(window =>
            {
                // The message box is a second open form; closing it lets the update handler finish.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window);
                if (box != null) { state = window.Controls.OfType<Label>().Single().Text; box.Close(); }
                // The button is enabled again only in the handler's finally, after the box has
                // closed.
                return state != null && window.Controls.OfType<CrystalButton>().Single().Enabled;
            });
            Assert.StartsWith("Porneste BRAVANIX.exe", state);
            Assert.Contains("IOException: Porneste BRAVANIX.exe", File.ReadAllText(log).Substring((int)before));
        }

        static void Call(Control control, string method, params object[] args)
        {
            // The method is looked up on CrystalButton, so its non-public overrides such as
            // OnKeyDown can be called directly.
            typeof(CrystalButton).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, args);
        }

        [Fact]
        public void CrystalButtonClicksOnlyWhenItShould() { Ui.Run(ClicksOnlyWhenItShould); }
        static void ClicksOnlyWhenItShould()
        {
            using (var form = new Form())
            {
                var button = new CrystalButton { Text = "OK", Size = new Size(100, 45) };
                form.Controls.Add(button); form.Show();
                int clicks = 0; button.Click += delegate { clicks++; };

                // Space clicks on a key up that follows a key down, so the second, lone key up
                // adds nothing.
                Call(button, "OnKeyDown", new KeyEventArgs(Keys.Space)); Call(button, "OnKeyUp", new KeyEventArgs(Keys.Space));
                Call(button, "OnKeyUp", new KeyEventArgs(Keys.Space));
                Assert.Equal(1, clicks);
                // Releasing at x 150 is outside the 100-wide button, so there is no click;
                // releasing at (50, 20) is inside and clicks.
                Call(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)); Call(button, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 150, 5, 0));
                Assert.Equal(1, clicks);
                Call(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)); Call(button, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 50, 20, 0));
                Assert.Equal(2, clicks);
                Call(button, "ProcessDialogKey", Keys.Return);
                button.AccessibilityObject.DoDefaultAction();
                // Enter through ProcessDialogKey and the accessibility default action each click
                // once, giving 4.
                Assert.Equal(4, clicks);

                button.Enabled = false; button.PerformClick(); button.AccessibilityObject.DoDefaultAction();
                button.Enabled = true; button.Visible = false; button.PerformClick();
                // Neither a disabled nor a hidden button clicks, whether through PerformClick or
                // accessibility.
                Assert.Equal(4, clicks);

                button.Visible = true; button.DialogResult = DialogResult.Cancel; button.PerformClick();
                // A click copies the button's DialogResult to the form.
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
            }
        }

        static Color Pixel(CrystalButton button, int x, int y)
        {
            using (var bitmap = new Bitmap(button.Width, button.Height)) { button.DrawToBitmap(bitmap, button.ClientRectangle); return bitmap.GetPixel(x, y); }
        }

        [Fact]
        public void CrystalButtonPaintsItsStatesAndGlyph() { Ui.Run(PaintsItsStatesAndGlyph); }
        static void PaintsItsStatesAndGlyph()
        {
            using (var form = new Form())
            {
                var button = new CrystalButton { Primary = true, Size = new Size(100, 45) };
                form.Controls.Add(button); form.Show();
                Color normal = Pixel(button, 12, 10);
                Call(button, "OnMouseEnter", EventArgs.Empty); Color hover = Pixel(button, 12, 10);
                Call(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)); Color pressed = Pixel(button, 12, 10);
                button.Enabled = false; Color disabled = Pixel(button, 12, 10);
                // The normal, hover, pressed and disabled colours must all differ at the face
                // pixel (12, 10).
                Assert.Equal(4, new[] { normal, hover, pressed, disabled }.Distinct().Count());
                Color face = Pixel(button, 50, 22);
                button.Glyph = "close";
                // The centre pixel (50, 22) must change once the close glyph is drawn.
                Assert.NotEqual(face, Pixel(button, 50, 22));
            }
        }
    }
}
