using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Engine.Root, PublicKey.Xml and the stand-in's WebRequest prefixes are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraLia.Tests
{
    static class Folder
    {
        /// <summary>A new temporary folder holding the given files: relative path, then content.</summary>
        public static string With(params string[] files)
        {
            string root = Path.Combine(Path.GetTempPath(), "bravanix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            for (int i = 0; i < files.Length; i += 2)
            {
                string file = Path.Combine(root, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, files[i + 1]);
            }
            return root;
        }
    }

    /// <summary>
    /// One UI thread for every test. Mono posts all await continuations of Windows Forms to the
    /// first thread that made a WindowsFormsSynchronizationContext, so the windows live there.
    /// </summary>
    static class Ui
    {
        static readonly Control invoker = Start();
        static Control Start()
        {
            Control control = null; var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                control = new Control(); control.CreateControl(); ready.Set(); Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.WaitOne();
            return control;
        }
        public static T Run<T>(Func<T> action) { return (T)invoker.Invoke(action); }
        public static void Run(Action action) { invoker.Invoke(action); }
        public static void Post(Action action) { invoker.BeginInvoke(action); }
    }
}
