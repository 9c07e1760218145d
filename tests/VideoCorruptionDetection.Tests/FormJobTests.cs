/*
 * Runs each job of the program through Form1 as Program makes it: on a thread of its own with the
 * form shown, real controls clicked, the message loop pumped, and the real ffmpeg reached through
 * stubs/ffmpeg.exe on PATH. Modal boxes and folder dialogs are answered from a timer on the UI
 * thread, in the order given to Answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VideoCorruptionDetection.Tests
{
    public class FormJobTests : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        // The folder dialog's tree reaches only folders under the home folder.
        private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "vcd-test-" + Guid.NewGuid().ToString("N"));
        private readonly string settingsFile;
        private readonly Queue<string> answers = new Queue<string>();
        private readonly List<string> captions = new List<string>();
        private readonly HashSet<Form> answered = new HashSet<Form>();
        private readonly List<string> workerInfoTexts = new List<string>();
        private Form1 form;

        public FormJobTests()
        {
            Directory.CreateDirectory(root);
            // Mono takes the local application data folder from XDG_DATA_HOME, so the real user's
            // settings.json is never read or written.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            settingsFile = Path.Combine(root, "data", "VideoCorruptionDetection", "settings.json");
        }

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void StartOpensTheTitledWindowWithFFmpegFound()
        {
            OnForm(() =>
            {
                Assert.Equal("VideoCorruptionDetection v1.1", form.Text);
                string ffmpeg = Get<string>("ffmpegPath");
                Assert.Equal("ffmpeg.exe", Path.GetFileName(ffmpeg));
                Assert.True(File.Exists(ffmpeg));
                Assert.True(Get<GroupBox>("controlFrame").Visible && Get<RichTextBox>("resultText").Visible);
            });
        }

        // Runs body on a thread of its own, as Program's Main does, with Form1 shown and the modal
        // boxes answered; the form is closed afterwards.
        private void OnForm(Action body)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    form = new Form1();
                    form.Show();
                    Get<Label>("workerInfoLabel").TextChanged += (s, e) => workerInfoTexts.Add(Get<Label>("workerInfoLabel").Text);
                    using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
                    {
                        timer.Tick += AnswerOpenBox;
                        timer.Start();
                        Application.DoEvents();
                        body();
                        form.Close();
                    }
                }
                catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        private void AnswerOpenBox(object sender, EventArgs e)
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
            {
                if (box == form || !box.Visible || !answered.Add(box)) continue;
                captions.Add(box.Text);
                string answer = answers.Count > 0 ? answers.Dequeue() : "OK";
                if (Directory.Exists(answer))
                {
                    var tree = box.Controls.OfType<TreeView>().Single();
                    tree.GetType().GetProperty("SelectedPath", Hidden).SetValue(tree, answer);
                    answer = "OK";
                }
                box.Controls.OfType<Button>().Single(b => b.Text == answer).PerformClick();
            }
        }

        private T Get<T>(string field) => (T)typeof(Form1).GetField(field, Hidden).GetValue(form);

        private void Click(string button) => Get<Button>(button).PerformClick();

        private void Drop(params string[] paths) =>
            typeof(Control).GetMethod("OnDragDrop", Hidden).Invoke(form, new object[] {
                new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });

        // Clicks Start and pumps the message loop until the run has unlocked the controls again.
        private void Scan()
        {
            Click("startBtn");
            WaitUntil(() => Get<Button>("startBtn").Enabled);
        }

        private static void WaitUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private string Folder(params string[] names)
        {
            string path = Path.Combine(new[] { root }.Concat(names).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        private static void CleanVideo(string path)
        {
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg.exe", "-v error -f lavfi -i testsrc=duration=1:size=160x120:rate=10 -y \"" + path + "\"") { UseShellExecute = false }))
                ffmpeg.WaitForExit();
        }

        private static void DamagedVideo(string path)
        {
            var bytes = new byte[4096];
            new Random(path.Length).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
        }
    }
}
