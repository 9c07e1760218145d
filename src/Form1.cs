/*
 * Scans chosen folders for video files, decodes each one with an external ffmpeg process to find
 * corrupted data, and then saves a list of the damaged files, moves them, or deletes them. The UI
 * thread collects the settings and hands them to ProcessVideos on a background task. That method
 * lists the files per folder, picks a degree of parallelism per folder, and calls CheckSingleVideo
 * for each file. Every UI update from the background goes through InvokeUI. The isRunning, cts and
 * pauseEvent fields are shared by the buttons and the worker threads. Once the scan ends,
 * ProcessResults runs on the UI thread and applies the chosen action.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;

namespace VideoCorruptionDetection
{
    public partial class Form1 : Form
    {
        // UIコントロール
        private Label dropLabel;
        private Button browseBtn, clearListBtn;
        private ListBox folderListBox;
        private CheckBox subfolderCb;
        private GroupBox modeFrame, actionFrame, controlFrame;
        private RadioButton parallelRb, singleRb, saveRb, moveRb, moveSameRb, deleteRb;
        private Button destFolderBtn, startBtn, pauseBtn, stopBtn;
        private Label destFolderLabel, workerInfoLabel, statusLabel;
        private ProgressBar progressBar;
        private RichTextBox resultText;

        // 状態管理
        private string ffmpegPath;
        /// <summary>
        /// An empty string means no quarantine folder has been chosen yet, and StartBtn_Click
        /// refuses the "move" action in that state. Only DestFolderBtn_Click changes this field.
        /// </summary>
        private string destFolderPath = string.Empty;
        /// <summary>
        /// Set only on the UI thread. While it is true, the list, browse and drop handlers ignore
        /// input, and the pause and stop buttons act.
        /// </summary>
        private bool isRunning = false;
        /// <summary>
        /// Read from worker threads inside InvokeUI callbacks, which run on the UI thread. While it
        /// is true, progress updates are skipped so the status label keeps showing the paused text.
        /// </summary>
        private bool isPaused = false;
        /// <summary>
        /// A new source is created for each run. Its token is passed to the folder loop, to
        /// Parallel.ForEach and to every ffmpeg wait, so a single Cancel stops all of them.
        /// </summary>
        private CancellationTokenSource? cts;
        /// <summary>
        /// Starts signaled, so Wait returns at once. PauseBtn_Click resets it, which parks the
        /// folder loop and each worker before it starts the next file. ffmpeg processes that are
        /// already running are not paused.
        /// </summary>
        private readonly ManualResetEventSlim pauseEvent = new ManualResetEventSlim(true);
        // Set by a close during a run. StartBtn_Click closes the form once that run has ended.
        private bool closeAfterRun = false;

        /// <summary>
        /// Compared against Path.GetExtension without regard to case. For example, "clip.MP4" gives
        /// ".MP4", which matches ".mp4". A file with no extension gives an empty string and never
        /// matches.
        /// </summary>
        private static readonly string[] videoExtensions = new[] { ".mp4", ".mov", ".mkv", ".avi", ".wmv", ".flv", ".webm", ".ts", ".m2ts", ".mpg", ".mpeg", ".vob", ".ogv", ".3gp", ".m4v" };

        /// <summary>
        /// The controls must exist before LoadWindowPosition and CheckFFmpeg run. CheckFFmpeg may
        /// end the process before the form is ever shown.
        /// </summary>
        public Form1()
        {
            InitializeUI();
            LoadWindowPosition();
            CheckFFmpeg();
        }

        private void InitializeUI()
        {
            this.Text = "VideoCorruptionDetection v1.1";
            this.Size = new Size(620, 1050);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            // Folders can be dropped anywhere on the form. Form_DragEnter allows the copy effect,
            // and Form_DragDrop adds only entries that are existing directories.
            this.AllowDrop = true;
            this.DragEnter += Form_DragEnter;
            this.DragDrop += Form_DragDrop;
            this.Font = new Font("Meiryo UI", 9);

            // A missing or unreadable icon file is ignored, and the default icon stays.
            try { this.Icon = new Icon("app_icon.ico"); } catch { }

            // 1. ドロップエリア
            int top = 10;
            dropLabel = new Label
            {
                Text = "ここにフォルダをドラッグ＆ドロップして追加\n（複数追加可能）",
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Meiryo UI", 12, FontStyle.Bold),
                BackColor = Color.White,
                Left = 10,
                Top = top,
                Width = 580,
                Height = 120
            };
            this.Controls.Add(dropLabel);
            // The controls are laid out by hand. Each section moves the running top value down by
            // its height plus a gap, so changing one height means shifting every later section.
            top += 135;

            // 2. 追加操作ボタン
            browseBtn = new Button
            {
                Text = "📂 フォルダを参照して追加...",
                Left = 10,
                Top = top,
                Width = 400,
                Height = 30,
                Font = new Font("Meiryo UI", 9, FontStyle.Bold)
            };
            browseBtn.Click += BrowseBtn_Click;
            this.Controls.Add(browseBtn);

            clearListBtn = new Button
            {
                Text = "リストをクリア",
                Left = 420,
                Top = top,
                Width = 170,
                Height = 30
            };
            // Clearing is ignored during a run because ProcessVideos works on a copy of the list
            // made at start.
            clearListBtn.Click += (s, e) => {
                if (!isRunning) folderListBox.Items.Clear();
            };
            this.Controls.Add(clearListBtn);
            top += 40;

            // 3. ListBox
            folderListBox = new ListBox
            {
                Left = 10,
                Top = top,
                Width = 580,
                Height = 80
            };
            this.Controls.Add(folderListBox);
            top += 90;

            // 4. サブフォルダオプション
            subfolderCb = new CheckBox
            {
                Text = "サブフォルダも検索する",
                Left = 15,
                Top = top,
                Width = 575,
                Checked = true,
                Font = new Font("Meiryo UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(subfolderCb);
            top += 30;

            // 5. モード選択
            modeFrame = new GroupBox { Text = "処理モード選択", Left = 10, Top = top, Width = 580, Height = 70 };
            parallelRb = new RadioButton { Text = "オートマチック処理 (推奨: フォルダ毎に SSD=4並列, HDD=1並列 で自動判定)", Left = 15, Top = 20, Width = 550, Checked = true };
            singleRb = new RadioButton { Text = "シングル処理 (低負荷: 常に1並列)", Left = 15, Top = 40, Width = 550 };
            modeFrame.Controls.Add(parallelRb);
            modeFrame.Controls.Add(singleRb);
            this.Controls.Add(modeFrame);
            top += 80;

            // 6. アクション選択
            actionFrame = new GroupBox { Text = "検出後の処理", Left = 10, Top = top, Width = 580, Height = 155 };
            saveRb = new RadioButton { Text = "ファイルパスをリストに保存 (推奨)", Left = 15, Top = 20, Width = 400, Checked = true };
            moveRb = new RadioButton { Text = "指定した別フォルダに保存（移動して隔離）", Left = 15, Top = 45, Width = 400 };
            destFolderBtn = new Button { Text = "📂 移動先を選択", Left = 35, Top = 70, Width = 120, Height = 25, Enabled = false };
            destFolderLabel = new Label { Text = "未選択", Left = 160, Top = 74, Width = 400, ForeColor = Color.Gray };
            destFolderBtn.Click += DestFolderBtn_Click;
            // The destination button and label are active only while "move to another folder" is
            // selected. StartBtn_Click applies the same rule again when it unlocks the UI.
            moveRb.CheckedChanged += (s, e) => {
                destFolderBtn.Enabled = moveRb.Checked;
                destFolderLabel.ForeColor = moveRb.Checked ? Color.Black : Color.Gray;
            };

            moveSameRb = new RadioButton { Text = "元のフォルダ内に「破損ファイル」フォルダを作って移動", Left = 15, Top = 100, Width = 500 };
            deleteRb = new RadioButton { Text = "ファイルを削除 (復元できません！)", Left = 15, Top = 125, Width = 400 };
            actionFrame.Controls.Add(saveRb);
            actionFrame.Controls.Add(moveRb);
            actionFrame.Controls.Add(destFolderBtn);
            actionFrame.Controls.Add(destFolderLabel);
            actionFrame.Controls.Add(moveSameRb);
            actionFrame.Controls.Add(deleteRb);
            this.Controls.Add(actionFrame);
            top += 160;

            // 7. コントロールボタン
            controlFrame = new GroupBox { Text = "実行コントロール", Left = 10, Top = top, Width = 580, Height = 70 };
            startBtn = new Button { Text = "▶ 開始", Left = 20, Top = 20, Width = 150, Height = 35, Font = new Font("Meiryo UI", 10, FontStyle.Bold), BackColor = Color.LightGreen };
            pauseBtn = new Button { Text = "⏸ 一時停止", Left = 190, Top = 20, Width = 150, Height = 35, Font = new Font("Meiryo UI", 10, FontStyle.Bold), Enabled = false };
            stopBtn = new Button { Text = "⏹ 完全停止", Left = 360, Top = 20, Width = 150, Height = 35, Font = new Font("Meiryo UI", 10, FontStyle.Bold), BackColor = Color.LightPink, Enabled = false };

            startBtn.Click += StartBtn_Click;
            pauseBtn.Click += PauseBtn_Click;
            stopBtn.Click += StopBtn_Click;

            controlFrame.Controls.Add(startBtn);
            controlFrame.Controls.Add(pauseBtn);
            controlFrame.Controls.Add(stopBtn);
            this.Controls.Add(controlFrame);
            top += 80;

            // 8. ステータス・プログレス
            progressBar = new ProgressBar
            {
                Left = 10,
                Top = top,
                Width = 580,
                Height = 20
            };
            this.Controls.Add(progressBar);
            top += 25;

            workerInfoLabel = new Label
            {
                Text = "並列処理数: -",
                Left = 10,
                Top = top,
                Width = 580,
                Font = new Font("Meiryo UI", 9, FontStyle.Bold)
            };
            this.Controls.Add(workerInfoLabel);
            top += 20;

            statusLabel = new Label
            {
                Text = "準備完了",
                Left = 10,
                Top = top,
                Width = 580
            };
            this.Controls.Add(statusLabel);
            top += 25;

            // 9. ログエリア
            var groupResult = new GroupBox { Text = "ログ表示", Left = 10, Top = top, Width = 580, Height = 205 };
            resultText = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.White,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            groupResult.Controls.Add(resultText);
            this.Controls.Add(groupResult);
        }

        // ウィンドウ位置保存・復元
        private static string GetSettingsFilePath()
        {
            // Resolves to a fixed settings.json under the user's local application data folder.
            // Load and save both use this path.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VideoCorruptionDetection");
            return Path.Combine(dir, "settings.json");
        }

        /// <summary>
        /// Restores the saved top-left corner only if that point lies inside some screen's working
        /// area. In every other case, including a missing file, bad JSON, absent keys or a position
        /// left on a removed monitor, the window is centered.
        /// </summary>
        private void LoadWindowPosition()
        {
            try
            {
                string path = GetSettingsFilePath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var data = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
                    // Both "X" and "Y" must be present. A file holding only one key counts as
                    // having no saved position.
                    if (data != null && data.TryGetValue("X", out int x) && data.TryGetValue("Y", out int y))
                    {
                        // 画面外保護チェック
                        bool isVisible = false;
                        foreach (var screen in Screen.AllScreens)
                        {
                            if (screen.WorkingArea.Contains(new Point(x, y)))
                            {
                                isVisible = true;
                                break;
                            }
                        }

                        if (isVisible)
                        {
                            this.StartPosition = FormStartPosition.Manual;
                            this.Location = new Point(x, y);
                            return;
                        }
                    }
                }
            }
            catch { }
            // Reached when there is no usable position, and also after any exception that was
            // swallowed above.
            this.StartPosition = FormStartPosition.CenterScreen;
        }

        private void SaveWindowPosition()
        {
            try
            {
                string path = GetSettingsFilePath();
                string dir = Path.GetDirectoryName(path);
                if (dir != null) Directory.CreateDirectory(dir);

                // When the window is minimized or maximized, Location does not hold the normal
                // position, so RestoreBounds is used instead. Loading later places the window at
                // that normal spot.
                Point targetPos = this.WindowState == FormWindowState.Normal ? this.Location : this.RestoreBounds.Location;
                var data = new Dictionary<string, int>
                {
                    ["X"] = targetPos.X,
                    ["Y"] = targetPos.Y
                };

                string json = JsonSerializer.Serialize(data);
                File.WriteAllText(path, json);
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Saves before the base handler runs. The position is written even if a closing
            // handler later cancels the close.
            SaveWindowPosition();
            base.OnFormClosing(e);
            // A close during a run is put off and stops the run as the stop button does, so running
            // ffmpeg is killed and no worker reaches a disposed form.
            if (isRunning)
            {
                e.Cancel = closeAfterRun = true;
                cts?.Cancel();
                pauseEvent.Set();
            }
        }

        private void CheckFFmpeg()
        {
            // Runs from the constructor. The check happens once at startup, before any scan can
            // begin.
            ffmpegPath = FindFFmpeg();
            if (string.IsNullOrEmpty(ffmpegPath))
            {
                MessageBox.Show("FFmpegが見つかりませんでした。\n\n【解決策】\n1. アプリケーション(.exe)と同じフォルダに ffmpeg.exe を配置してください。\n2. (または) FFmpegをPCにインストールして環境変数PATHを設定してください。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Ends the whole process with exit code 1 once the message box is closed. A scan
                // cannot start without a decoder.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Looks first next to the executable, then in each PATH entry in order, and returns the
        /// first ffmpeg.exe found. It returns null when no candidate exists.
        /// </summary>
        private static string? FindFFmpeg()
        {
            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
            if (File.Exists(localPath)) return localPath;

            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                var paths = pathEnv.Split(Path.PathSeparator);
                foreach (var path in paths)
                {
                    // An entry with invalid characters makes Path.Combine throw. Only that entry
                    // is skipped, and the search goes on.
                    try
                    {
                        string fullPath = Path.Combine(path, "ffmpeg.exe");
                        if (File.Exists(fullPath)) return fullPath;
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the chosen folder through AddFolderToList, so a folder already listed is not added
        /// twice.
        /// </summary>
        private void BrowseBtn_Click(object ?sender, EventArgs e)
        {
            if (isRunning) return;
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                folderDialog.Description = "追加するフォルダを選択してください";
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    AddFolderToList(folderDialog.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Can only be clicked while "move" is selected and no run is active, because the button is
        /// disabled otherwise.
        /// </summary>
        private void DestFolderBtn_Click(object ?sender, EventArgs e)
        {
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                folderDialog.Description = "破損ファイルの移動先（隔離先）フォルダを選択してください";
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    destFolderPath = folderDialog.SelectedPath;
                    destFolderLabel.Text = destFolderPath;
                }
            }
        }

        private void Form_DragEnter(object ?sender, DragEventArgs e)
        {
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        private void Form_DragDrop(object ?sender, DragEventArgs e)
        {
            // Drops during a run are ignored. Dropped files, as opposed to folders, are skipped
            // below.
            if (isRunning || e.Data == null) return;
            string[]? files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files != null)
            {
                foreach (string file in files)
                {
                    if (Directory.Exists(file))
                        AddFolderToList(file);
                }
            }
        }

        private void AddFolderToList(string path)
        {
            // The match is on the exact string, with case intact. The same folder typed with
            // different case or a trailing separator is listed twice and scanned twice.
            if (!folderListBox.Items.Contains(path))
            {
                folderListBox.Items.Add(path);
            }
        }

        /// <summary>
        /// An async void handler. The UI stays responsive during the await, and the code after it
        /// runs on the UI thread once ProcessVideos returns. Because ProcessVideos shows its final
        /// dialogs through a synchronous Invoke, the controls stay locked until those dialogs are
        /// closed.
        /// </summary>
        private async void StartBtn_Click(object ?sender, EventArgs e)
        {
            if (folderListBox.Items.Count == 0)
            {
                MessageBox.Show("対象のフォルダが追加されていません。", "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the "move" action needs a destination. The other actions work next to the
            // source files or delete them.
            if (moveRb.Checked && string.IsNullOrEmpty(destFolderPath))
            {
                MessageBox.Show("ファイルの移動先フォルダが選択されていません。\n「📂 移動先を選択」ボタンから保存先を指定してください。", "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The pause event is set again so that a pause left over from an earlier stopped run
            // cannot block the new one.
            isRunning = true;
            isPaused = false;
            cts = new CancellationTokenSource();
            pauseEvent.Set();

            // UIロック
            browseBtn.Enabled = clearListBtn.Enabled = subfolderCb.Enabled = parallelRb.Enabled = singleRb.Enabled = false;
            saveRb.Enabled = moveRb.Enabled = moveSameRb.Enabled = destFolderBtn.Enabled = deleteRb.Enabled = false;
            startBtn.Enabled = false;
            pauseBtn.Enabled = stopBtn.Enabled = true;
            pauseBtn.Text = "⏸ 一時停止";

            progressBar.Value = 0;
            resultText.Clear();

            // The folders and options are copied into locals on the UI thread. The background task
            // never reads the controls, and later edits do not affect the running scan.
            List<string> targetFolders = folderListBox.Items.Cast<string>().ToList();
            bool isSingle = singleRb.Checked;

            // Maps the radio buttons to the action strings that ProcessResults compares. When none
            // of the first three is checked, the result is "delete".
            string selectedAction = saveRb.Checked ? "save" : (moveRb.Checked ? "move" : (moveSameRb.Checked ? "moveSame" : "delete"));
            bool includeSubfolders = subfolderCb.Checked;

            AddLog("処理を開始します...");

            // 非同期実行
            await Task.Run(() => ProcessVideos(targetFolders, isSingle, selectedAction, includeSubfolders));

            // UIロック解除
            isRunning = false;
            // Runs after ProcessVideos returns, whether it completed, was cancelled or found
            // nothing. The destination button is enabled again only if "move" is still selected.
            browseBtn.Enabled = clearListBtn.Enabled = subfolderCb.Enabled = parallelRb.Enabled = singleRb.Enabled = true;
            saveRb.Enabled = moveRb.Enabled = moveSameRb.Enabled = true;
            destFolderBtn.Enabled = moveRb.Checked;
            deleteRb.Enabled = true;
            startBtn.Enabled = true;
            pauseBtn.Enabled = stopBtn.Enabled = false;
            pauseBtn.Text = "⏸ 一時停止";
            // The source is disposed but the field keeps its reference. The next run replaces it
            // before it is used.
            cts?.Dispose();
            if (closeAfterRun) Close();
        }

        /// <summary>
        /// Toggles between paused and running. Pausing resets the event so threads block at their
        /// next Wait. Resuming sets it, which releases every blocked thread together.
        /// </summary>
        private void PauseBtn_Click(object ?sender, EventArgs e)
        {
            if (!isRunning) return;

            isPaused = !isPaused;
            if (isPaused)
            {
                pauseEvent.Reset();
                pauseBtn.Text = "▶ 再開";
                AddLog("\n【一時停止中】再開ボタンを押すと続きから開始します...");
                statusLabel.Text = "一時停止中...";
            }
            else
            {
                pauseEvent.Set();
                pauseBtn.Text = "⏸ 一時停止";
                AddLog("\n処理を再開しました。");
            }
        }

        private void StopBtn_Click(object ?sender, EventArgs e)
        {
            if (!isRunning) return;
            if (MessageBox.Show("処理を完全に中止しますか？", "中止の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                AddLog("\n【中止要求】処理を中断しています...");
                statusLabel.Text = "中止処理中...";
                stopBtn.Enabled = false;
                pauseBtn.Enabled = false;
                // Cancel is called before Set. Threads released from the pause wait then see a
                // cancelled token and throw instead of starting another file.
                cts?.Cancel();
                pauseEvent.Set();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It first lists all matching files per folder and sums
        /// their count, which becomes the progress maximum. It then scans folder by folder, each
        /// with its own degree of parallelism, collects damaged paths in a thread-safe bag, and
        /// returns early on cancellation.
        /// </summary>
        private void ProcessVideos(List<string> targetFolders, bool isSingle, string selectedAction, bool includeSubfolders)
        {
            // With subfolders included, a quarantine folder left inside a target folder is scanned
            // again in later runs.
            SearchOption searchOption = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var folderFileMap = new Dictionary<string, List<string>>();
            int totalFiles = 0;

            InvokeUI(() => AddLog("ファイルリストを収集中..."));

            // 1. 動画ファイルリストの抽出（C#標準API）
            try
            {
                foreach (string folder in targetFolders)
                {
                    cts!.Token.ThrowIfCancellationRequested();

                    // C#標準の拡張子フィルタリング
                    var files = Directory.EnumerateFiles(folder, "*.*", searchOption)
                                        .Where(s => videoExtensions.Any(ext => string.Equals(ext, Path.GetExtension(s), StringComparison.OrdinalIgnoreCase)))
                                        .ToList();

                    // Keyed by the folder string from the list. The scan loop looks files up with
                    // the same strings.
                    folderFileMap[folder] = files;
                    totalFiles += files.Count;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during listing ends the run before any file is checked, so no
                // results are processed.
                InvokeUI(() => {
                    AddLog("ファイル収集がキャンセルされました。");
                    statusLabel.Text = "キャンセル済み";
                });
                return;
            }
            catch (Exception ex)
            {
                // Any other error, such as a missing or inaccessible folder, ends listing at that
                // point. Folders listed before it keep their files. Folders after it have no entry
                // in the map and are skipped by the scan loop.
                InvokeUI(() => AddLog("ファイル収集中にエラーが発生しました: " + ex.Message));
            }

            // InvokeUI is synchronous, so this thread waits until the message box is closed, and
            // the UI stays locked until then.
            if (totalFiles == 0)
            {
                InvokeUI(() => {
                    AddLog("対象の動画ファイルが見つかりませんでした。");
                    statusLabel.Text = "完了";
                    MessageBox.Show("動画ファイルは見つかりませんでした。", "完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
                return;
            }

            InvokeUI(() => {
                progressBar.Maximum = totalFiles;
                AddLog($"合計 {totalFiles} 個の動画ファイルをスキャンします...\n");
            });

            // 2. 並列チェック処理
            var corruptedFiles = new ConcurrentBag<string>();
            // Shared by all workers of all folders and changed only through Interlocked.Increment.
            // Each worker gets its own running total for the progress bar.
            int processedCount = 0;

            try
            {
                foreach (string folder in targetFolders)
                {
                    cts!.Token.ThrowIfCancellationRequested();
                    // Checked once per folder before it starts, so a pause also holds the move to
                    // the next folder.
                    pauseEvent.Wait(cts.Token);

                    // Skips folders that failed during listing and folders with no video files.
                    // Neither changes the drive-type label or the log.
                    if (!folderFileMap.TryGetValue(folder, out List<string>? files)) continue;
                    if (files.Count == 0) continue;

                    // Defaults to one worker. The automatic mode raises it only when the drive
                    // reports SSD, so HDD and UNKNOWN both run one file at a time. For example, a
                    // folder on an SSD checks up to four files at once.
                    int numWorkers = 1;
                    string driveType = "";

                    if (isSingle)
                    {
                        InvokeUI(() => {
                            workerInfoLabel.Text = "並列処理数: 1";
                            AddLog("■ フォルダ: " + folder + "\n  -> [モード] シングル処理 (1並列)");
                        });
                    }
                    else
                    {
                        // Starts a PowerShell process once per folder, even when several folders
                        // share a drive.
                        driveType = GetDriveType(folder);
                        numWorkers = (driveType == "SSD") ? 4 : 1;
                        InvokeUI(() => {
                            workerInfoLabel.Text = $"並列処理数: {numWorkers} ({driveType})";
                            AddLog($"■ フォルダ: {folder}\n  -> [モード] オートマチック判定 ({driveType} -> {numWorkers}並列で実行)");
                        });
                    }

                    // The same token is passed to Parallel.ForEach, which stops handing out files
                    // once it is cancelled.
                    var options = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = numWorkers,
                        CancellationToken = cts.Token
                    };

                    Parallel.ForEach(files, options, file =>
                    {
                        // Checked before each file so a worker whose turn comes after a stop does
                        // not start ffmpeg.
                        options.CancellationToken.ThrowIfCancellationRequested();
                        pauseEvent.Wait(options.CancellationToken);

                        // Blocks this worker for as long as ffmpeg decodes the file. The result is
                        // null for a clean file, the cancel marker "スキャン中止" after a stop, or a
                        // reason string otherwise.
                        string errorMsg = CheckSingleVideo(file, options.CancellationToken);

                        // Results carrying the cancel marker are not counted as damage. An
                        // exception message from CheckSingleVideo is counted, so a file that could
                        // not be checked is handled as corrupted.
                        if (errorMsg != null && !errorMsg.Contains("スキャン中止"))
                        {
                            corruptedFiles.Add(file);
                            InvokeUI(() => {
                                AddLog($"[破損検出] {Path.GetFileName(file)}\n -> 理由: {errorMsg}\n");
                            });
                        }

                        // A file counts as processed whether it was clean, damaged or cancelled.
                        int currentCount = Interlocked.Increment(ref processedCount);
                        InvokeUI(() => {
                            // Skipped while paused, so files that finish during a pause do not
                            // overwrite the paused status. The bar catches up on the next update
                            // after resuming.
                            if (!isPaused)
                            {
                                progressBar.Value = currentCount;
                                statusLabel.Text = $"チェック中 ({currentCount}/{totalFiles}): {Path.GetFileName(file)}";
                            }
                        });
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // After a stop, nothing is sorted or acted on. Files already found damaged are
                // neither listed nor moved. A completed scan instead sorts the paths as ordinal
                // strings and runs ProcessResults on the UI thread, with the first listed folder
                // as the place for the saved list.
                InvokeUI(() => {
                    AddLog("\n【処理中止】ユーザーによってスキャンが完全に停止されました。");
                    statusLabel.Text = "処理が中止されました";
                });
                return;
            }

            // 3. ファイルパスの文字列順でソート
            var sortedCorruptedFiles = corruptedFiles.OrderBy(f => f).ToList();

            // 4. 結果処理
            InvokeUI(() => ProcessResults(sortedCorruptedFiles, selectedAction, targetFolders.First()));
        }

        /// <summary>
        /// Decodes the whole file with ffmpeg at error-level logging and writes the output to the
        /// null muxer, so stderr carries only decode errors. Returns null when the file passes, the
        /// cancel marker when stopped, or a reason string. Only the message "Invalid data found
        /// when processing input" marks damage. Other errors that ffmpeg prints leave the file
        /// counted as clean.
        /// </summary>
        private string? CheckSingleVideo(string videoPath, CancellationToken token)
        {
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        // The path is quoted, so a path with spaces reaches ffmpeg as one argument.
                        Arguments = "-v error -i \"" + videoPath + "\" -f null -",
                        CreateNoWindow = true
                    };

                    var errorBuilder = new StringBuilder();
                    var lockObj = new object();
                    // Stderr lines arrive on another thread while this one polls. The lock keeps
                    // appends from running at the same time as the final read below.
                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            lock (lockObj) { errorBuilder.AppendLine(e.Data); }
                        }
                    };

                    process.Start();
                    // Must come after Start. Reading stderr asynchronously keeps a long error log
                    // from filling the pipe and stalling ffmpeg.
                    process.BeginErrorReadLine();

                    // Polls every 50 ms so that a stop kills a long decode within about that
                    // interval. A file that would take minutes does not hold up cancellation.
                    while (!process.WaitForExit(50))
                    {
                        if (token.IsCancellationRequested)
                        {
                            try { process.Kill(); } catch { }
                            return "スキャン中止";
                        }
                    }
                    // The parameterless wait also waits for the redirected stderr to reach its
                    // end, so errorBuilder is complete before it is read.
                    process.WaitForExit();

                    string errorOut;
                    lock (lockObj) { errorOut = errorBuilder.ToString().Trim(); }

                    if (errorOut.Contains("Invalid data found when processing input"))
                    {
                        var lines = errorOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        // The last stderr line becomes the reason shown in the log. For example,
                        // if ffmpeg prints three error lines, only the third is reported.
                        string lastLine = lines.Length > 0 ? lines[lines.Length - 1] : "不明なエラー";
                        return $"致命的なデータ破損: {lastLine}";
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Covers a failed process start or a file access error. The message is returned as
                // a reason, so the caller counts the file as damaged.
                return $"例外発生: {ex.Message}";
            }
        }

        /// <summary>
        /// Runs on the UI thread through InvokeUI. The list arrives sorted, so files are saved,
        /// moved or deleted in path order. baseSavePath is used only by the "save" action.
        /// </summary>
        private void ProcessResults(List<string> corruptedFiles, string action, string baseSavePath)
        {
            workerInfoLabel.Text = "並列処理数: -";
            statusLabel.Text = "スキャンが完了しました。";

            if (corruptedFiles.Count == 0)
            {
                AddLog("\n破損した動画は見つかりませんでした。");
                MessageBox.Show("破損した動画は見つかりませんでした。", "完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // corruptedFiles は既に sortedCorruptedFiles なのでソート済み
            if (action == "save")
            {
                // The list is written into the first folder of the run, even when damaged files
                // came from other folders.
                SaveListToFile(corruptedFiles, baseSavePath);
            }
            else if (action == "move")
            {
                MoveFilesToFolder(corruptedFiles);
            }
            else if (action == "moveSame")
            {
                MoveFilesToSameFolder(corruptedFiles);
            }
            else if (action == "delete")
            {
                DeleteFiles(corruptedFiles);
            }
        }

        private void SaveListToFile(List<string> files, string baseFolderPath)
        {
            AddLog($"\n--- {files.Count}個の破損ファイルをリストに保存します ---");
            // A timestamp to the second in the name keeps runs from overwriting one another's
            // lists. Two saves within the same second into one folder would share a name.
            string fileName = $"corrupted_files_list_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
            string savePath = Path.Combine(baseFolderPath, fileName);

            try
            {
                // Each line holds one full path. An existing file with the same name is replaced.
                File.WriteAllLines(savePath, files);
                AddLog($"[保存成功] ファイルリストを保存しました:\n -> {savePath}");
                MessageBox.Show($"{files.Count} 個の破損ファイルのパスを保存しました。\n\n保存先:\n{savePath}", "保存完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception e) { AddLog($"[保存失敗] エラー: {e.Message}"); }
        }

        /// <summary>
        /// Moves every damaged file into the one chosen quarantine folder. Failures are logged and
        /// counted per file, and the loop goes on.
        /// </summary>
        private void MoveFilesToFolder(List<string> files)
        {
            AddLog($"\n--- {files.Count}個の破損ファイルを移動します ---");
            AddLog("移動先: " + destFolderPath);
            int success = 0, fail = 0;

            foreach (string file in files)
            {
                try
                {
                    string fileName = Path.GetFileName(file);
                    string destFile = Path.Combine(destFolderPath, fileName);
                    // Finds a free name by adding a counter before the extension. For example, if
                    // "clip.mp4" is taken, it tries "clip_1.mp4", then "clip_2.mp4", and so on.
                    // Two damaged files with the same name from different folders both end up here
                    // this way.
                    int count = 1;
                    while (File.Exists(destFile))
                    {
                        destFile = Path.Combine(destFolderPath, $"{Path.GetFileNameWithoutExtension(fileName)}_{count}{Path.GetExtension(fileName)}");
                        count++;
                    }

                    // File.Move can move across drives. A failure leaves the source in place and
                    // is counted below.
                    File.Move(file, destFile);
                    AddLog("[移動成功] " + fileName);
                    success++;
                }
                catch (Exception e)
                {
                    AddLog("[移動失敗] " + Path.GetFileName(file) + "\n -> 理由: " + e.Message);
                    fail++;
                }
            }

            string msg = $"ファイルの移動が完了しました。\n\n成功: {success}件\n失敗: {fail}件\n\n保存先:\n{destFolderPath}";
            AddLog("\n--- 移動結果 ---\n" + msg);
            if (fail > 0) MessageBox.Show(msg, "移動完了（一部失敗）", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else MessageBox.Show(msg, "移動完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Moves each damaged file into a "破損ファイル" folder created next to it. Files from different
        /// subfolders therefore go to different quarantine folders.
        /// </summary>
        private void MoveFilesToSameFolder(List<string> files)
        {
            AddLog($"\n--- {files.Count}個の破損ファイルを元の各フォルダ内の「破損ファイル」に移動します ---");
            int success = 0, fail = 0;

            foreach (string file in files)
            {
                try
                {
                    string sourceFolder = Path.GetDirectoryName(file);
                    string localCorruptFolder = Path.Combine(sourceFolder, "破損ファイル");
                    // Created only when a file from that folder actually needs to be moved.
                    if (!Directory.Exists(localCorruptFolder)) Directory.CreateDirectory(localCorruptFolder);

                    string fileName = Path.GetFileName(file);
                    string destFile = Path.Combine(localCorruptFolder, fileName);

                    // The same counter naming as MoveFilesToFolder. A second "a.mp4" from the same
                    // folder becomes "a_1.mp4".
                    int count = 1;
                    while (File.Exists(destFile))
                    {
                        destFile = Path.Combine(localCorruptFolder, $"{Path.GetFileNameWithoutExtension(fileName)}_{count}{Path.GetExtension(fileName)}");
                        count++;
                    }

                    File.Move(file, destFile);
                    AddLog("[移動成功] " + fileName + " -> " + localCorruptFolder);
                    success++;
                }
                catch (Exception e)
                {
                    AddLog("[移動失敗] " + Path.GetFileName(file) + "\n -> 理由: " + e.Message);
                    fail++;
                }
            }

            string msg = $"ファイルの移動が完了しました。\n\n成功: {success}件\n失敗: {fail}件\n\n各元のフォルダ内の「破損ファイル」フォルダに移動しました。";
            AddLog("\n--- 移動結果 ---\n" + msg);
            if (fail > 0) MessageBox.Show(msg, "移動完了（一部失敗）", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else MessageBox.Show(msg, "移動完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DeleteFiles(List<string> files)
        {
            // Deletes nothing unless this second confirmation is answered Yes. Answering No leaves
            // every file in place and shows no summary.
            if (MessageBox.Show($"{files.Count} 個の破損ファイルを完全に削除しますか？", "最終確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                int success = 0, fail = 0;
                foreach (string file in files)
                {
                    // Only successful deletions are logged. A failure increases the count and
                    // appears only as a number in the summary.
                    try { File.Delete(file); success++; AddLog("[削除成功] " + Path.GetFileName(file)); }
                    catch { fail++; }
                }
                MessageBox.Show($"削除完了\n成功: {success}件 / 失敗: {fail}件", "完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Asks PowerShell for the media type of the physical disk behind the path's drive letter
        /// and returns "SSD", "HDD" or "UNKNOWN". A path with no drive letter, a PowerShell
        /// failure, or any other reported type gives "UNKNOWN", which the caller runs with one
        /// worker.
        /// </summary>
        private static string GetDriveType(string path)
        {
            try
            {
                // Reduces the path root to a bare letter. For example, "D:\Videos" gives the root
                // "D:\", then "D:", then "D". A network share root stays longer than one character
                // and is rejected by the next check.
                string root = Path.GetPathRoot(Path.GetFullPath(path)).TrimEnd('\\').Replace(":", "");
                // Only a single letter is placed into the script text below.
                if (root.Length != 1 || !char.IsLetter(root[0])) return "UNKNOWN";

                // Follows partition to disk number to physical disk and prints only its MediaType.
                string script = "$partition = Get-Partition -DriveLetter " + root + "; $disk = Get-Disk -Number $partition.DiskNumber; Get-PhysicalDisk -DeviceNumber $disk.Number | Select-Object -ExpandProperty MediaType";

                using (var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = "-NoProfile -Command \"" + script + "\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                })!)
                {
                    // Blocks until PowerShell exits, with no timeout, so a slow query delays the
                    // start of that folder's scan.
                    process.WaitForExit();
                    string output = process.StandardOutput.ReadToEnd().Trim().ToUpper();
                    // The output is upper-cased first. SSD is tested before HDD, so SSD wins if
                    // both ever appear.
                    if (output.Contains("SSD")) return "SSD";
                    if (output.Contains("HDD")) return "HDD";
                }
            }
            catch { }
            return "UNKNOWN";
        }

        /// <summary>
        /// Must run on the UI thread. Background code reaches it only through InvokeUI. Scrolling
        /// to the caret keeps the newest line in view.
        /// </summary>
        private void AddLog(string message)
        {
            resultText.AppendText(message + "\n");
            resultText.ScrollToCaret();
        }

        private void InvokeUI(Action action)
        {
            // Invoke is synchronous. A worker thread waits here until the UI thread has run the
            // action, so log lines appear in the order each thread sent them.
            if (this.InvokeRequired) this.Invoke(action);
            else action();
        }
    }
}
