/*
 * Shows a fixed dialog that runs Engine.Update on a worker thread, once automatically when the
 * window first appears and again on each button click. Progress reports from the worker are posted
 * back to the UI thread into the label and the bar. A failure is logged, explained in the label
 * and shown in a message box. The busy flag links the click handler to FormClosing, so an update
 * can't be started twice or abandoned by closing the window.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelraLia
{
    public class PatcherWindow : Form
    {
        /// <summary>
        /// busy is only read and written on the UI thread: the handler sets it before its first
        /// await and clears it in finally, so a second click during a run returns at once.
        /// </summary>
        Label state; ProgressBar bar; CrystalButton update; bool busy;
        public PatcherWindow()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F); Text = "BRAVANIX · Actualizare client";
            ClientSize = new Size(560, 190); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(7, 20, 31); ForeColor = Color.FromArgb(211, 231, 241);
            state = new Label { Text = "Pregătesc verificarea actualizărilor…", Location = new Point(26, 22), Size = new Size(508, 70), ForeColor = Color.FromArgb(184, 208, 222) };
            bar = new ProgressBar { Location = new Point(26, 98), Size = new Size(508, 10), Style = ProgressBarStyle.Continuous };
            update = new CrystalButton { Primary = true, Text = "Verifică actualizările", Location = new Point(314, 124), Size = new Size(220, 45) };
            Controls.Add(state); Controls.Add(bar); Controls.Add(update);
            update.Click += async delegate
            {
                // busy also makes FormClosing refuse to close while an update runs.
                if (busy) return; busy = true;
                // The button stays disabled until finally runs, whether the update succeeds or
                // throws.
                update.Enabled = false;
                try
                {
                    await Task.Run(() => Engine.Update((message, value) =>
                    {
                        // Status arrives on a worker thread and is marshalled to the UI.
                        // ProgressBar throws for values outside 0..100, hence the clamp.
                        if (!IsDisposed) BeginInvoke(new Action(() => { state.Text = message; bar.Value = Math.Max(0, Math.Min(100, value)); }));
                    }));
                }
                catch (Exception ex)
                {
                    Engine.Log(ex);
                    // After the await the handler is back on the UI thread, so the label can be
                    // set directly here, unlike inside the progress callback.
                    state.Text = Engine.Explain(ex);
                    MessageBox.Show(this, state.Text, "BRAVANIX · Actualizare");
                }
                finally { busy = false; update.Enabled = true; }
            };
            // The installer tells the user that starting this program starts the update check.
            Shown += delegate { update.PerformClick(); };
            FormClosing += (sender, e) => { if (busy) { e.Cancel = true; MessageBox.Show(this, "Așteaptă terminarea actualizării.", "BRAVANIX"); } };
        }
    }

    static class PatcherProgram
    {
        [STAThread] static void Main()
        {
            // The .NET Framework 4.5 default protocols do not include TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the window closes, and FormClosing delays that while an update is
            // busy.
            Application.Run(new PatcherWindow());
        }
    }
}
