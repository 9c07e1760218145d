/*
 * Runs each job of the program through Form1 as Program makes it: on one STA thread with the form
 * shown, real controls clicked, the message loop pumped, and the real ffmpeg reached through
 * stubs/ffmpeg.exe on PATH. Modal boxes and folder dialogs are answered from a timer on the UI
 * thread, in the order queued in answers ("OK" when none is left).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VideoCorruptionDetection.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root folder, queues and
    /// form, and Dispose removes that folder afterwards.
    /// </summary>
    public class FormJobTests : IDisposable
    {
        /// <summary>
        /// Lets reflection reach Form1's private fields and the protected OnDragDrop that the tests
        /// drive directly.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        // The folder dialog's tree reaches only folders under the home folder. The space in the name
        // checks that a path reaches ffmpeg as one argument.
        private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "vcd test " + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Where Form1 is expected to keep its window position once XDG_DATA_HOME points under
        /// root.
        /// </summary>
        private readonly string settingsFile;
        /// <summary>
        /// Consumed one per modal box by AnswerOpenBox: an existing folder path is selected in a
        /// folder dialog, any other string is the text of the button to press.
        /// </summary>
        private readonly Queue<string> answers = new Queue<string>();
        /// <summary>
        /// Caption of each modal box answered, in the order they opened; tests check it after
        /// OnForm returns.
        /// </summary>
        private readonly List<string> captions = new List<string>();
        /// <summary>
        /// A box can still be open on the next 50 ms tick; remembering it keeps it from being
        /// counted or answered twice.
        /// </summary>
        private readonly HashSet<Form> answered = new HashSet<Form>();
        /// <summary>
        /// Each text workerInfoLabel takes during a test, recorded from its TextChanged event.
        /// </summary>
        private readonly List<string> workerInfoTexts = new List<string>();
        /// <summary>
        /// Set on the UI thread by OnForm; Get, Click and Drop all act on this instance.
        /// </summary>
        private Form1 form;

        public FormJobTests()
        {
            // Made before any form exists, so the settings path and the videos share one folder
            // that Dispose removes.
            Directory.CreateDirectory(root);
            // Mono takes the local application data folder from XDG_DATA_HOME, so the real user's
            // settings.json is never read or written.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            // Only the path is fixed here; the file appears when a form closes and saves its
            // position.
            settingsFile = Path.Combine(root, "data", "VideoCorruptionDetection", "settings.json");
        }

        /// <summary>
        /// Recursive, so the test videos, saved lists and settings go with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void StartOpensTheTitledWindowWithFFmpegFound()
        {
            OnForm(() =>
            {
                Assert.Equal("VideoCorruptionDetection v1.1", form.Text);
                // Only the file name is compared because the folder depends on where the stub lies
                // on PATH.
                string ffmpeg = Get<string>("ffmpegPath");
                Assert.Equal("ffmpeg.exe", Path.GetFileName(ffmpeg));
                Assert.True(File.Exists(ffmpeg));
                Assert.True(Get<GroupBox>("controlFrame").Visible && Get<RichTextBox>("resultText").Visible);
            });
        }

        [Fact]
        public void ScanLogsEachDamagedFileWithItsReasonAndCountsProgress()
        {
            // Subfolders are scanned by default, so the run finds three videos: good.mp4, bad.mp4
            // and sub/deep.avi.
            string folder = Folder("videos");
            CleanVideo(Path.Combine(folder, "good.mp4"));
            DamagedVideo(Path.Combine(folder, "bad.mp4"));
            DamagedVideo(Path.Combine(Folder("videos", "sub"), "deep.avi"));

            OnForm(() =>
            {
                Drop(folder);
                Scan();
                string log = Get<RichTextBox>("resultText").Text;
                // RichTextBox.Text joins lines with \n, so the file name and its reason line are
                // matched as one string.
                Assert.Contains("[破損検出] bad.mp4\n -> 理由: 致命的なデータ破損: ", log);
                Assert.Contains("[破損検出] deep.avi", log);
                // ffmpeg's own error message is carried into the logged reason.
                Assert.Contains("Invalid data found when processing input", log);
                Assert.DoesNotContain("good.mp4", log);
                // One progress step per video found, the clean one included, so both the maximum
                // and the final value are 3.
                Assert.Equal(3, Get<ProgressBar>("progressBar").Maximum);
                Assert.Equal(3, Get<ProgressBar>("progressBar").Value);
                Assert.Equal("スキャンが完了しました。", Get<Label>("statusLabel").Text);
                // At the end of a run the controls return to idle: browsing allowed, pause and
                // stop disabled.
                Assert.True(Get<Button>("browseBtn").Enabled && !Get<Button>("pauseBtn").Enabled && !Get<Button>("stopBtn").Enabled);
            });
            // Read after the form closed: the run raised exactly one modal box, the one reporting
            // the saved list.
            Assert.Equal(new[] { "保存完了" }, captions);
        }

        [Fact]
        public void StartWithoutFFmpegShowsTheErrorAndExitsWithCode1()
        {
            // Runs this test assembly under mono as a child process; its Main below starts the
            // program. The path is quoted in case it contains spaces.
            var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(FormJobTests).Assembly.CodeBase).LocalPath + "\"") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            // A narrow PATH, so the child's lookup does not reach stubs/ffmpeg.exe.
            start.EnvironmentVariables["PATH"] = "/usr/bin:/bin";
            using (var app = Process.Start(start))
            {
                // Killed after 30 s so a program stuck on its window does not outlive the test.
                bool exited = app.WaitForExit(30000);
                if (!exited) app.Kill();
                Assert.True(exited, "the program did not end");
                Assert.Equal(1, app.ExitCode);
                // The child prints one caption per box it closes, so the whole output must be that
                // single error caption.
                Assert.Equal("エラー", app.StandardOutput.ReadToEnd().Trim());
            }
        }

        // Run by the test above as a process of its own: starts the program through its Main and
        // closes each modal box, printing its caption.
        public static void Main()
        {
            // The parent reads with StandardOutputEncoding UTF-8, so the Japanese caption arrives
            // intact.
            Console.OutputEncoding = Encoding.UTF8;
            // A Windows Forms timer ticks from whatever message loop runs on this thread,
            // including the one a modal box runs, so it can close boxes the program opens before
            // Application.Run.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // ToList takes a copy because closing a box changes Application.OpenForms during
                // the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Console.WriteLine(box.Text);
                    box.Close();
                }
            };
            timer.Start();
            // Calls the program's own Main, so start-up runs exactly as when the program is
            // launched.
            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
        }

        [Fact]
        public void ClosingSavesTheWindowPositionAndTheNextStartRestoresIt()
        {
            // Closing the form in OnForm's finally writes the new position; the second OnForm then
            // makes a fresh Form1 that reads it back.
            OnForm(() => form.Location = new Point(120, 90));
            // Checks the raw JSON text, which has no space after the colon.
            Assert.Contains("\"X\":120", File.ReadAllText(settingsFile));
            OnForm(() =>
            {
                Assert.Equal(FormStartPosition.Manual, form.StartPosition);
                Assert.Equal(new Point(120, 90), form.Location);
            });
        }

        /// <summary>
        /// A cut-off file, a file without Y, and a position far off every screen must each leave
        /// the default centred start.
        /// </summary>
        [Theory]
        [InlineData("{\"X\":120,")]
        [InlineData("{\"X\":120}")]
        [InlineData("{\"X\":-30000,\"Y\":-30000}")]
        public void UnusableSavedPositionLeavesTheWindowCentred(string json)
        {
            // The form does not exist yet, so the settings folder is made here before the file is
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            File.WriteAllText(settingsFile, json);
            OnForm(() => Assert.Equal(FormStartPosition.CenterScreen, form.StartPosition));
        }

        [Fact]
        public void DropAndBrowseAddEachExistingFolderOnce()
        {
            // Three distinct folders; browsed is later both browsed and dropped to check that it
            // is added once.
            string first = Folder("first"), second = Folder("second"), browsed = Folder("browsed");
            string file = Path.Combine(first, "clip.mp4");
            // Exists but is a file, so the drop must reject it for that reason and not as a
            // missing path.
            File.WriteAllText(file, "");
            // The folder dialog opened by browseBtn gets this folder selected and then OK pressed.
            answers.Enqueue(browsed);

            OnForm(() =>
            {
                // Of these five paths only first and second are kept: the file, the missing folder
                // and the second first are skipped.
                Drop(first, file, Path.Combine(root, "missing"), first, second);
                Click("browseBtn");
                Drop(browsed);
                // The list keeps the order in which folders were first added.
                Assert.Equal(new[] { first, second, browsed }, Get<ListBox>("folderListBox").Items.Cast<string>());
            });
            // Only the folder dialog opened; the skipped paths raised no message box.
            Assert.Single(captions);
        }

        [Fact]
        public void ClearEmptiesTheList()
        {
            OnForm(() =>
            {
                Drop(Folder("a"), Folder("b"));
                Click("clearListBtn");
                Assert.Empty(Get<ListBox>("folderListBox").Items);
            });
        }

        [Fact]
        public void StartIsRefusedWithoutFoldersAndMoveWithoutDestination()
        {
            OnForm(() =>
            {
                // The first refusal comes from the empty list; the second, after a folder is
                // added, from move mode without a destination.
                Click("startBtn");
                Drop(Folder("videos"));
                Get<RadioButton>("moveRb").Checked = true;
                Click("startBtn");
                // Neither refused start wrote anything to the log.
                Assert.Equal("", Get<RichTextBox>("resultText").Text);
            });
            Assert.Equal(new[] { "確認", "確認" }, captions);
        }

        [Fact]
        public void ScanWithoutSubfoldersSkipsFilesBelowAndMatchesExtensionsInAnyCase()
        {
            string folder = Folder("videos");
            // Upper-case extension, which must still count as a video.
            DamagedVideo(Path.Combine(folder, "LOUD.MP4"));
            // Same damaged bytes, but the .txt extension keeps it out of the scan.
            DamagedVideo(Path.Combine(folder, "notes.txt"));
            DamagedVideo(Path.Combine(Folder("videos", "sub"), "deep.mp4"));

            OnForm(() =>
            {
                Drop(folder);
                // Unchecked after the drop and before Start, so the run looks only at files
                // directly in the folder.
                Get<CheckBox>("subfolderCb").Checked = false;
                Scan();
                string log = Get<RichTextBox>("resultText").Text;
                Assert.Contains("[破損検出] LOUD.MP4", log);
                Assert.DoesNotContain("notes.txt", log);
                Assert.DoesNotContain("deep.mp4", log);
                // Only LOUD.MP4 is counted, so the progress bar has a single step.
                Assert.Equal(1, Get<ProgressBar>("progressBar").Maximum);
            });
        }

        [Fact]
        public void ScanEndsWithANoticeWhenNoVideoOrNoDamageIsFound()
        {
            string folder = Folder("videos");
            // A folder with no video at all, giving the first notice.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

            OnForm(() =>
            {
                Drop(folder);
                Scan();
                Assert.Contains("対象の動画ファイルが見つかりませんでした。", Get<RichTextBox>("resultText").Text);
                // Made on the UI thread between runs, so the second scan finds one clean video and
                // reports no damage.
                CleanVideo(Path.Combine(folder, "good.mp4"));
                Scan();
                Assert.Contains("破損した動画は見つかりませんでした。", Get<RichTextBox>("resultText").Text);
            });
            // Each notice also shows one completion box.
            Assert.Equal(new[] { "完了", "完了" }, captions);
        }

        [Fact]
        public void SingleModeRunsOneWorkerAndAutomaticModeFindsNoDriveLetter()
        {
            // root sits under the home folder, a path with no drive letter, so automatic mode
            // reports UNKNOWN and uses one worker.
            string folder = Folder("videos");
            DamagedVideo(Path.Combine(folder, "bad.mp4"));

            OnForm(() =>
            {
                Drop(folder);
                Get<RadioButton>("singleRb").Checked = true;
                Scan();
                Assert.Contains("[モード] シングル処理 (1並列)", Get<RichTextBox>("resultText").Text);
                Get<RadioButton>("parallelRb").Checked = true;
                Scan();
                Assert.Contains("[モード] オートマチック判定 (UNKNOWN -> 1並列で実行)", Get<RichTextBox>("resultText").Text);
            });
            // Each run sets the label to its worker count at the start and back to "-" when it
            // ends, giving two entries per run.
            Assert.Equal(new[] { "並列処理数: 1", "並列処理数: -", "並列処理数: 1 (UNKNOWN)", "並列処理数: -" }, workerInfoTexts);
        }

        [Fact]
        public void PauseHoldsTheRunAndLocksTheListUntilResume()
        {
            string folder = Folder("videos");
            // One damaged video, so the run has exactly one step to hold.
            DamagedVideo(Path.Combine(folder, "bad.mp4"));

            OnForm(() =>
            {
                Drop(folder);
                Click("startBtn");
                // Pressed straight after Start, before the run can finish its only file.
                Click("pauseBtn");
                var until = DateTime.Now.AddSeconds(1);
                // Pumps messages for about a second, time enough for the run to advance had the
                // pause not held it.
                WaitUntil(() => DateTime.Now > until);
                Assert.Equal("一時停止中...", Get<Label>("statusLabel").Text);
                Assert.Equal("▶ 再開", Get<Button>("pauseBtn").Text);
                Assert.Equal(0, Get<ProgressBar>("progressBar").Value);
                // Both the drop and Clear must be ignored while paused, leaving only the first
                // folder in the list.
                Drop(Folder("late"));
                Click("clearListBtn");
                Assert.Equal(new[] { folder }, Get<ListBox>("folderListBox").Items.Cast<string>());

                // The same button resumes; the run then finishes its one file.
                Click("pauseBtn");
                WaitUntil(() => Get<Button>("startBtn").Enabled);
                Assert.Equal(1, Get<ProgressBar>("progressBar").Value);
                Assert.Contains("[破損検出] bad.mp4", Get<RichTextBox>("resultText").Text);
            });
        }

        [Fact]
        public void StopAfterYesCancelsTheRunAndActsOnNoResult()
        {
            string folder = Folder("videos");
            string bad = Path.Combine(folder, "bad.mp4");
            DamagedVideo(bad);
            // Answers the stop confirmation, the first box this test raises.
            answers.Enqueue("Yes");

            OnForm(() =>
            {
                Drop(folder);
                // Delete mode makes any action on the results visible: the damaged file still
                // existing afterwards shows nothing was deleted.
                Get<RadioButton>("deleteRb").Checked = true;
                Click("startBtn");
                // Pausing first keeps the run from finishing before Stop is pressed.
                Click("pauseBtn");
                Click("stopBtn");
                WaitUntil(() => Get<Button>("startBtn").Enabled);
                Assert.Contains("【処理中止】ユーザーによってスキャンが完全に停止されました。", Get<RichTextBox>("resultText").Text);
                Assert.Equal("処理が中止されました", Get<Label>("statusLabel").Text);
            });
            // Only the stop confirmation appeared; no delete confirmation followed the cancelled
            // run.
            Assert.Equal(new[] { "中止の確認" }, captions);
            Assert.True(File.Exists(bad));
        }

        [Fact]
        public void SaveWritesTheDamagedPathsInOrderIntoTheFirstListedFolder()
        {
            // Folder b is listed first though it sorts after a, so the list's location and its
            // line order can be told apart.
            string first = Folder("b"), second = Folder("a");
            DamagedVideo(Path.Combine(first, "z.mp4"));
            DamagedVideo(Path.Combine(second, "y.mp4"));
            DamagedVideo(Path.Combine(second, "x.mov"));
            CleanVideo(Path.Combine(second, "good.mp4"));

            OnForm(() =>
            {
                Drop(first, second);
                Scan();
            });
            // Single fails if the list is missing or written twice.
            string list = Directory.GetFiles(first, "corrupted_files_list_*.txt").Single();
            Assert.Matches(@"corrupted_files_list_\d{8}_\d{6}\.txt$", list);
            // Lines are in ordinal path order: root/a/x.mov, root/a/y.mp4, root/b/z.mp4; the clean
            // video is absent.
            Assert.Equal(new[] { Path.Combine(second, "x.mov"), Path.Combine(second, "y.mp4"), Path.Combine(first, "z.mp4") }, File.ReadAllLines(list));
            // Nothing is written into the second listed folder.
            Assert.Empty(Directory.GetFiles(second, "*.txt"));
        }

        [Fact]
        public void MoveTakesDamagedFilesToTheChosenFolderWithoutOverwriting()
        {
            string folder = Folder("videos"), dest = Folder("quarantine");
            DamagedVideo(Path.Combine(folder, "bad.mp4"));
            // Occupies the name the moved file would take, so the move must choose another.
            File.WriteAllText(Path.Combine(dest, "bad.mp4"), "taken");
            // Answers the folder dialog opened by destFolderBtn.
            answers.Enqueue(dest);

            OnForm(() =>
            {
                Drop(folder);
                // The destination button is enabled only once move mode is chosen.
                Assert.False(Get<Button>("destFolderBtn").Enabled);
                Get<RadioButton>("moveRb").Checked = true;
                Click("destFolderBtn");
                Assert.Equal(dest, Get<Label>("destFolderLabel").Text);
                Scan();
                // One file moved and none failed.
                Assert.Contains("成功: 1件\n失敗: 0件", Get<RichTextBox>("resultText").Text);
            });
            // The first caption is the folder dialog's own title.
            Assert.Equal(new[] { "Browse For Folder", "移動完了" }, captions);
            Assert.False(File.Exists(Path.Combine(folder, "bad.mp4")));
            Assert.Equal("taken", File.ReadAllText(Path.Combine(dest, "bad.mp4")));
            // The moved file gets the suffix _1 before its extension, leaving the existing bad.mp4
            // untouched.
            Assert.True(File.Exists(Path.Combine(dest, "bad_1.mp4")));
        }

        [Fact]
        public void MoveSameTakesEachDamagedFileIntoAFolderBesideIt()
        {
            string folder = Folder("videos"), sub = Folder("videos", "sub");
            DamagedVideo(Path.Combine(folder, "bad.mp4"));
            DamagedVideo(Path.Combine(sub, "worse.mkv"));
            // Pre-fills the folder beside bad.mp4 with a file of the same name to force a renamed
            // move.
            File.WriteAllText(Path.Combine(Folder("videos", "破損ファイル"), "bad.mp4"), "taken");

            OnForm(() =>
            {
                Drop(folder);
                Get<RadioButton>("moveSameRb").Checked = true;
                Scan();
            });
            Assert.Equal(new[] { "移動完了" }, captions);
            // Each damaged file goes into a folder of that name in its own folder, renamed to
            // bad_1.mp4 where the name is taken.
            Assert.True(File.Exists(Path.Combine(folder, "破損ファイル", "bad_1.mp4")));
            Assert.True(File.Exists(Path.Combine(sub, "破損ファイル", "worse.mkv")));
            // GetFiles is not recursive, so this checks that no file is left directly in videos or
            // sub.
            Assert.Empty(Directory.GetFiles(folder).Concat(Directory.GetFiles(sub)));
        }

        [Fact]
        public void DeleteRemovesDamagedFilesOnlyAfterYes()
        {
            string folder = Folder("videos");
            string bad = Path.Combine(folder, "bad.mp4"), good = Path.Combine(folder, "good.mp4");
            DamagedVideo(bad);
            CleanVideo(good);
            // The first run's final confirmation is refused and the second accepted.
            answers.Enqueue("No");
            answers.Enqueue("Yes");

            OnForm(() =>
            {
                Drop(folder);
                Get<RadioButton>("deleteRb").Checked = true;
                Scan();
                // After No the damaged file is still there.
                Assert.True(File.Exists(bad));
                Scan();
                Assert.Contains("[削除成功] bad.mp4", Get<RichTextBox>("resultText").Text);
            });
            // Only the accepted run went on to its completion box.
            Assert.Equal(new[] { "最終確認", "最終確認", "完了" }, captions);
            Assert.False(File.Exists(bad));
            Assert.True(File.Exists(good));
        }

        // Runs body on the UI thread with Form1 shown as Program shows it and the modal boxes
        // answered; the form is closed afterwards.
        private void OnForm(Action body)
        {
            // Set on the UI thread and read here only after done is signalled.
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                // Queued to the shared UI thread; this test thread only waits.
                uiThreadWork.Add(() =>
                {
                    // Made inside the action so it belongs to the UI thread whose message loop
                    // ticks it.
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    try
                    {
                        form = new Form1();
                        form.Show();
                        // Hooked after Show, so only label changes from then on are recorded.
                        Get<Label>("workerInfoLabel").TextChanged += (s, e) => workerInfoTexts.Add(Get<Label>("workerInfoLabel").Text);
                        timer.Tick += AnswerOpenBox;
                        timer.Start();
                        // Lets messages posted while showing the form run before the test body.
                        Application.DoEvents();
                        body();
                    }
                    catch (Exception e) { failure = e; }
                    finally
                    {
                        timer.Dispose();
                        // Closing the form saves its position, which the position tests rely on.
                        form?.Close();
                        done.Set();
                    }
                });
                // Fails the test if the body and the form's close do not end within two minutes.
                Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the form hung");
            }
            // Rethrown on the test thread, the UI thread's failure kept as inner exception, so
            // xUnit reports it.
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        // Mono's WinForms hands every await continuation to the thread that made the first form, so
        // all tests share one STA thread, as the program has one.
        private static readonly BlockingCollection<Action> uiThreadWork = StartUiThread();

        /// <summary>
        /// One background STA thread runs queued actions in order for the whole test run; being
        /// background, it does not keep the process alive.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// For example, with answers holding No then Yes, the first new modal box gets No, the
        /// second Yes and any later box OK.
        /// </summary>
        private void AnswerOpenBox(object sender, EventArgs e)
        {
            // A copy, because pressing a button can close a box and change Application.OpenForms.
            foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!box.Modal || !answered.Add(box)) continue;
                captions.Add(box.Text);
                string answer = answers.Count > 0 ? answers.Dequeue() : "OK";
                // A folder answer means the box is a folder dialog: its tree is given the path and
                // OK is pressed.
                if (Directory.Exists(answer))
                {
                    // The folder dialog holds one TreeView, whose SelectedPath is set by
                    // reflection whether public or not.
                    var tree = box.Controls.OfType<TreeView>().Single();
                    tree.GetType().GetProperty("SelectedPath", Hidden | BindingFlags.Public).SetValue(tree, answer);
                    answer = "OK";
                }
                // A box without the expected button is closed, and its caption fails the test.
                var button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer);
                if (button == null) box.Close();
                else button.PerformClick();
            }
        }

        /// <summary>
        /// Reads a private field of the current form by name, so renaming a field in Form1 breaks
        /// these tests.
        /// </summary>
        private T Get<T>(string field) => (T)typeof(Form1).GetField(field, Hidden).GetValue(form);

        /// <summary>
        /// Raises the button's Click as a user's click would, on the calling UI thread.
        /// </summary>
        private void Click(string button) => Get<Button>(button).PerformClick();

        /// <summary>
        /// Calls the form's OnDragDrop with these paths as file-drop data, as a real drop onto the
        /// window would, with Copy as both allowed and chosen effect.
        /// </summary>
        private void Drop(params string[] paths) =>
            typeof(Control).GetMethod("OnDragDrop", Hidden).Invoke(form, new object[] {
                new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });

        // Clicks Start and pumps the message loop until the run has unlocked the controls again.
        private void Scan()
        {
            // Start is disabled while a run goes on, so its being enabled again marks the end; if
            // the start is refused it returns at once.
            Click("startBtn");
            WaitUntil(() => Get<Button>("startBtn").Enabled);
        }

        /// <summary>
        /// Pumps the message loop every 10 ms so the form's continuations can run on this same
        /// thread; fails after 30 s.
        /// </summary>
        private static void WaitUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private string Folder(params string[] names)
        {
            // For example, Folder("videos", "sub") gives root/videos/sub, made with any missing
            // parents.
            string path = Path.Combine(new[] { root }.Concat(names).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        private static void CleanVideo(string path)
        {
            // ffmpeg encodes a one-second 160x120 test pattern at 10 frames per second in the
            // format of the file's extension; the quotes keep the spaced path one argument and -y
            // overwrites an existing file.
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg.exe", "-v error -f lavfi -i testsrc=duration=1:size=160x120:rate=10 -y \"" + path + "\"") { UseShellExecute = false }))
                ffmpeg.WaitForExit();
        }

        private static void DamagedVideo(string path)
        {
            var bytes = new byte[4096];
            // Seeded with the path's length, so the same path gives the same bytes on each run;
            // the tests expect the scan to report such a file as damaged.
            new Random(path.Length).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
        }
    }
}
