/*
 * Runs the full-screen firmware update screen. On initialization it reads the installed firmware
 * version through FirmVersionManager and shows the panel that matches its comparison with
 * UPDATE_FIRM_VER, or an error panel. Start runs the external updater in a BackgroundWorker. The
 * completion handler shrinks the window, reports success or failure, and then either restarts
 * Windows or shuts the application down. Meanwhile a background task keeps asking Windows not to
 * sleep or turn off the display, and a window-message hook blocks the close button once the update
 * has started. Without AC power the tool exits at construction and refuses to start the update.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace ProXStreamFirmwareUpdateTool
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary> バックグランドワーカー </summary>
        private BackgroundWorker _firmBackgroundWorker;

        /// <summary> WndProcのXボタン押下メッセージ </summary>
        private const int WM_SYSCOMMAND = 0x0112;

        /// <summary> WndProcのXボタンメッセージ </summary>
        private const int SC_CLOSE = 0xF060;

        /// <summary> firmupdate3.exe ファイル名</summary>
        private const string FIRM_UPDATE_EXE = "firmupdate3.exe";

        /// <summary> firm.img ファイル名</summary>
        private const string FIRM_IMG = "firm.img";

        /// <summary> PCIexpress API ファイル名</summary>
        private const string PCIE_WRAPPER = "pcie_api_uptool.dll";

        /// <summary> PCIePXsCom ファイル名</summary>
        private const string PCIE_PXSCOM = "PCIePXsCOM.dll";

        /// <summary> ファーム書き込み成功戻り値</summary>
        private const int FIRM_UP_SUCCESS = 0;              // ファーム書き込み成功戻り値

        /// <summary> バージョン サブ</summary>
        private const int VER_SUB = 0;                      // バージョン サブ

        /// <summary> バージョン マイナー</summary>
        private const int VER_MINOR = 1;                    // バージョン マイナー

        /// <summary> バージョン メジャー</summary> 
        private const int VER_MAJOR = 2;                    // バージョン メジャー

        /// <summary> 使用しない</summary>
        private const int VER_NOUSE = 3;                    // 使用しない

        /// <summary> ファームバージョン格納配列要素数</summary>
        private const int VER_BUF_SIZE = 4;                 // ファームバージョン格納配列要素数

        /// <summary> ファーム書き込み後OSがパワーシャットダウンしないカウント用タイマー時間調整用 ms</summary>
        private const int SLEEP_TIME = 30000;               // ファーム書き込み後OSがパワーシャットダウンしないカウント用タイマー時間調整用 ms

        /// <summary>
        /// VersionData parses this string into four dot-separated integers, so it must have at
        /// least four numeric parts; it is both the comparison target and the version shown as the
        /// update.
        /// </summary>
        private const string UPDATE_FIRM_VER = "1.0.180.0";

        private FirmVersionManager _versionManager;

        #region execute state

        /// <summary>
        /// SetThreadExecutionStateの実行状態用定数
        /// </summary>
        [FlagsAttribute]
        public enum ExecutionState : uint
        {
            /// <summary> 設定なし </summary>
            Null            = 0x00000000,
            /// <summary> スリープ抑止 </summary>
            SystemRequired  = 0x00000001,
            /// <summary> ディスプレイ電源OFF抑止 </summary>
            DisplayRequired = 0x00000002,
            /// <summary> 設定を保持する </summary>
            Continuous      = 0x80000000
        }


        /// <summary>
        /// スレットの実行状態を変更
        /// </summary>
        /// <param name="esFlags">実行状態</param>
        /// <returns>変更前のスレット実行状態</returns>
        [DllImport("kernel32.dll")]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

        #endregion

        /// <summary>
        /// Re-applies the power flags every SLEEP_TIME milliseconds (30000, so every 30 seconds)
        /// for the life of the process; nothing awaits or stops it.
        /// </summary>
        private System.Threading.Tasks.Task _task;

        #region コンストラクタ

        /// <summary>
        /// メインウィンドウ コンストラクタ
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // WPFのバグ対策（ファームウェア更新ツールの操作方法変えるので暫定）
            DisableWPFTabletSupport();

            // The loop never exits, so the task never completes. It runs on a thread-pool thread,
            // which is a background thread and does not keep the process alive after Shutdown.
            _task = new System.Threading.Tasks.Task(
                () =>
                {
                    // 無限ループ
                    while (true)
                    {
                        // WWIN-178629:ファーム書き込み後OSのパワーシャットダウンのシャットダウン防止
                        SetupPowerOffBlock();

                        // 更新処理画面を表示している場合を考慮して待機する（スレットブロック）
                        Thread.Sleep(SLEEP_TIME);
                    }
                }
            );
            _task.Start();

            // インスタンス生成
            _firmBackgroundWorker = new System.ComponentModel.BackgroundWorker();

            // DoWorkイベントハンドラの追加（この中に処理を記述する）
            _firmBackgroundWorker.DoWork += new DoWorkEventHandler(ExecUpdateFW);

            // RunWorkerAsync実行後にDoWorkが完了した際イベント発生
            _firmBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnUpdateFWCompleted);


            // 先頭スクリーンのサイズを取得する
            System.Drawing.Rectangle rect = Screen.AllScreens[0].Bounds;
            // The window is placed at the top-left of the first entry in Screen.AllScreens before
            // it is maximized, so it maximizes on that screen.
            this.Left = rect.Left;
            this.Top = rect.Top;

            this.ShowInTaskbar = false;
            this.WindowState = WindowState.Maximized;

            //ACアダプタ未接続だったらエラーメッセージから終了 
            if (System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Online)
            {
                // Without AC power the message blocks until dismissed and the application then
                // shuts down, so the update is never offered.
                ShowMessageBox(Properties.Resources.ConnectACAdapter, null);
                ExitApplication();
                return;
            }
        }

        /// <summary>
        /// WWIN-178629:ファーム書き込み後OSがパワーシャットダウンしないようにスレッド
        /// </summary>
        private void SetupPowerOffBlock()
        {
            // 指定実行状態を設定（スリープとディスプレイ電源OFFを抑止）
            SetThreadExecutionState(ExecutionState.SystemRequired | ExecutionState.DisplayRequired | ExecutionState.Continuous);
        }

        /// <summary>
        /// ウィンドウハンドル構築後に実施する
        /// </summary>
        /// <param name="e">起動時イベント</param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The window handle exists only from this point, so the hook that WndProc needs to
            // block the close button is installed here rather than in the constructor.
            base.OnSourceInitialized(e);

            // メッセージフック用の設定
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(this);
            HwndSource.FromHwnd(windowInteropHelper.Handle).AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// DoWorkのイベントが完了後に発生するイベントハンドラ
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">Dowork完了時の情報</param>
        private void OnUpdateFWCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Zeroing the size and maximum size and leaving the maximized state keep the
            // full-screen window from covering the desktop while the result message is shown.
            this.Width = 0;
            this.Height = 0;
            this.MaxWidth = 0;
            this.MaxHeight = 0;
            // ファームウェアの最大化をやめる
            WindowState = WindowState.Normal;

            // DoWork実行中に例外が発生した場合の処理
            if (e.Error != null)
            {
                // Event IDs tell the failure paths apart in the log: 2 for an exception from the
                // worker, 1 for a run that did not end with the finished text, and 3 for a failed
                // version read.
                System.Diagnostics.EventLog.WriteEntry(
                    Properties.Resources.ErrorSource,
                    Properties.Resources.UpdateErrorMessage,
                    EventLogEntryType.Information,
                    2);

                ShowMessageBox(Properties.Resources.Fail, null);
                ExitApplication();
                return;
            }

            // メッセージボックスを最前面に表示する
            var messageBoxContainer = new Window { Topmost = true };
            if (this != null)
            {
                messageBoxContainer.Owner = this;
            }

            // DoWorkの実行結果に応じて終了処理をふる
            if (e.Result != null && e.Result.ToString().Equals(Properties.Resources.UpdateFWFinished))
            {
                // ファーム書き込みが成功したら終了時メッセージ表示後、Yesなら再起動
                if (MessageBox.Show(messageBoxContainer, e.Result.ToString(), "", MessageBoxButton.YesNo)
                    == MessageBoxResult.Yes)
                {
                    // Yes restarts Windows immediately; the application itself is not shut down
                    // here.
                    Restart();
                }
                else
                {
                    ExitApplication();
                }
            }
            else
            {
                System.Diagnostics.EventLog.WriteEntry(
                    Properties.Resources.ErrorSource,
                    Properties.Resources.UpdateErrorMessage,
                    EventLogEntryType.Information,
                    1);

                ShowMessageBox(Properties.Resources.Fail, null);
                ExitApplication();
            }
        }

        /// <summary>
        /// メッセージボックスを表示する処理を実装
        /// </summary>
        /// <param name="message">表示するメッセージ</param>
        /// <param name="owner">メッセージボックスの親</param>
        /// <returns>メッセージボックス結果</returns>
        private MessageBoxResult ShowMessageBox(string message, Window owner)
        {
            // The container window is never shown. It only owns the message box so the box stays
            // above other windows, and a null owner leaves the container unowned.
            var messageBoxContainer = new Window() { Topmost = true };
            if (owner != null)
            {
                messageBoxContainer.Owner = owner;
            }

            return MessageBox.Show(messageBoxContainer, message);
        }

        /// <summary>
        /// アプリケーションを閉じる
        /// </summary>
        private void ExitApplication()
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// 再起動する
        /// </summary>
        private void Restart()
        {
            // shutdown.exe with /r /t 0 restarts the computer with no delay, and no console window
            // is created for it.
            var childProcessStartInfo = new ProcessStartInfo();
            childProcessStartInfo.FileName = "shutdown.exe";
            childProcessStartInfo.Arguments = "/r /t 0";
            childProcessStartInfo.UseShellExecute = false;
            childProcessStartInfo.CreateNoWindow = true;
            Process.Start(childProcessStartInfo);
        }

        #endregion

        #region ファームウェア更新

        /// <summary>
        /// ファーム更新に必要なファイルをセットし、ファーム書き込み実行
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">編集する場合の戻り値</param>
        private void ExecUpdateFW(object sender, DoWorkEventArgs e)
        {
            // リソースは一時フォルダに格納
            string updateExePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), FIRM_UPDATE_EXE);
            // Runs on the worker thread. Each attempt rewrites the updater, the firmware image and
            // both DLLs into the temp folder, and finally deletes them, so a retry always starts
            // from fresh copies. Only an exception leads to another attempt; any exit code ends
            // the loop. Exit code 0 sets the finished text and any other code sets the Fail text.
            // Example: two throws followed by exit code 0 gives UpdateFWFinished, while three
            // throws leave e.Result null.
            string firmImgPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), FIRM_IMG);
            string pcieWrapperPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), PCIE_WRAPPER);
            string pciePxsPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), PCIE_PXSCOM);

            // At most three attempts are made, each with its own Process that is disposed when the
            // iteration ends.
            for (int i = 0; i < 3; i++)
            using (System.Diagnostics.Process process = new System.Diagnostics.Process())
            {
                try
                {
                    // リソースを一時フォルダに取る
                    System.IO.File.WriteAllBytes(updateExePath, Properties.Resources.firmupdate3);
                    System.IO.File.WriteAllBytes(firmImgPath, Properties.Resources.firm);
                    System.IO.File.WriteAllBytes(pcieWrapperPath, Properties.Resources.pcie_api_uptool);
                    System.IO.File.WriteAllBytes(pciePxsPath, Properties.Resources.PCIePXsCOM);

                    // WWIN-182149対応
                    // firmupdate3.exeのフォルダ移設対応
                    //　ファーム展開先ファイルをfirmupdate3.exeの第2引数にセット
                    // Path and argument are quoted so a temp path containing spaces stays a single
                    // token.
                    process.StartInfo.FileName = "\"" + updateExePath + "\"";
                    process.StartInfo.WorkingDirectory = System.IO.Path.GetTempPath();
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.Arguments = "\"" + firmImgPath + "\"";
                    process.Start();
                    // Both pipes are drained, so output that fills one cannot block the updater.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();

                    if (process.ExitCode == FIRM_UP_SUCCESS)
                    {
                        e.Result = Properties.Resources.UpdateFWFinished;
                        break;
                    }

                    e.Result = Properties.Resources.Fail;
                    break;

                }
                catch
                {
                    // continue still runs the finally block first, so the temp files are removed
                    // before the next attempt writes them again.
                    continue;
                }
                finally
                {
                    // 一時ファイルは削除する
                    if (System.IO.File.Exists(updateExePath))
                    {
                        System.IO.File.Delete(updateExePath);
                    }
                    if (System.IO.File.Exists(firmImgPath))
                    {
                        System.IO.File.Delete(firmImgPath);
                    }
                    if (System.IO.File.Exists(pcieWrapperPath))
                    {
                        System.IO.File.Delete(pcieWrapperPath);
                    }
                    if (System.IO.File.Exists(pciePxsPath))
                    {
                        System.IO.File.Delete(pciePxsPath);
                    }
                }
            }
        }

        /// <summary>
        /// 更新確認画面で「開始」ボタン押下時の処理
        /// </summary> 
        /// <param name="sender">送信元</param>
        /// <param name="e">イベント情報</param>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Power is checked again because it can be unplugged after startup. The confirmation
            // panels are replaced by PrepareCheck and both buttons stay enabled, so the user can
            // plug in and press Start again.
            if (System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Online)
            {
                ConfirmUpdate.Visibility = Visibility.Hidden;
                ConfirmSameUpdate.Visibility = Visibility.Hidden;
                ConfirmOldUpdate.Visibility = Visibility.Hidden;
                PrepareCheck.Visibility = Visibility.Visible;

                return;
            }

            // バックグランドワーカー処理
            _firmBackgroundWorker.RunWorkerAsync();

            // ボタン非活性化
            Start_Button.IsEnabled = false;
            // Cancel is disabled as well, so no control in the window can end the application
            // until the worker completes.
            Cancel_Button.IsEnabled = false;
            UpdatingVer.Visibility = Visibility.Visible;
            ProgressBar.Visibility = Visibility.Visible;
            ConfirmUpdate.Visibility = Visibility.Hidden;
            ConfirmSameUpdate.Visibility = Visibility.Hidden;
            ConfirmOldUpdate.Visibility = Visibility.Hidden;
            PrepareCheck.Visibility = Visibility.Hidden;
            NoSupport.Visibility = Visibility.Hidden;
            FailRun.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// キャンセルボタンクリック時のイベント
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベント情報</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// メッセージをフックする
        /// </summary>
        /// <param name="hwnd">メッセージが送られてきたウィンドウハンドル</param>
        /// <param name="msg">メッセージ</param>
        /// <param name="wParam">メッセージ依存の補足情報</param>
        /// <param name="lParam">メッセージ依存の補足情報</param>
        /// <param name="handled">ハンドルしたかどうかを返す</param>
        /// <returns>結果(基本的に使用しない)</returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // 「更新」がスタートボタンで可視・不可視を制御しているので、それを見て×ボタンを判定。
            if (this.Start_Button.IsEnabled == false)
            {
                // X閉じボタンの場合は抑止する
                if (msg == WM_SYSCOMMAND && wParam.ToInt32() == SC_CLOSE)
                {
                    // Marking the message handled keeps WPF from acting on the system close
                    // command, so the X button does nothing during the update; all other messages
                    // pass through.
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }

        #endregion
        #region WPFのバグ対策（WWIN-182218)
        /// <summary>
		/// WPFのバグ対策（ファームウェア更新ツールの操作方法変えるので暫定）
		/// ◆WPFのバグ対策
		/// 「TabletDeviceCollection が空の状態で、TabletDevice.Remove が呼ばれると終了する」への対策
		/// 
		/// ◆対策の背景
		/// WPFで、特定の条件でシェルが落ちる不具合が存在する。
		/// 条件は「UIスレッドが別スレッドで作られた」および「それを別スレッドから操作した」場合に、いくつかの要因で
		/// 内部的にタブレットデバイスのリストが空いないになるだけだが、そのリストクリア処理を実行するとシェルが
		/// 落ちることが知られている。(Microsoft側のバグ)
		/// 別スレッドからUIを操作することはそもそも避けるべきで、 今回は別スレッドから操作していないものの、シェルが
		/// 落ちる要因があるのでそれを契機に本暫定対策を投入した。
		/// </summary>
		public static void DisableWPFTabletSupport()
        {
            // Reads the non-public StylusLogic property of InputManager.Current by reflection and
            // calls its non-public OnTabletRemoved with index 0 until Tablet.TabletDevices reports
            // no devices. With no tablet devices, or a null StylusLogic, nothing changes.
            var devices = Tablet.TabletDevices;
            if (devices.Count > 0)
            {
                var inputManagerStylusLogic = typeof(System.Windows.Input.InputManager).InvokeMember("StylusLogic",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.GetProperty,
                    null, InputManager.Current, null);

                if (inputManagerStylusLogic != null)
                {
                    var stylusLogicType = inputManagerStylusLogic.GetType();

                    // Count is re-read on every pass, so the loop ends only once the removals have
                    // emptied the collection.
                    while (devices.Count > 0)
                    {
                        stylusLogicType.InvokeMember("OnTabletRemoved",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.InvokeMethod,
                            null, inputManagerStylusLogic, new object[] { (uint)0 });
                    }
                }
            }
        }
        #endregion
        #region バージョンチェック

        /// <summary>
        /// 初期表示　バージョンチェック処理
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">イベント情報</param>
        private async void Window_Initialized(object sender, EventArgs e)
        {
            // The await keeps the UI responsive while the helper runs. The continuation resumes on
            // the UI thread, so the panels can be changed directly afterwards.
            _versionManager = new FirmVersionManager(UPDATE_FIRM_VER);

            var ver = await _versionManager.GetVersion();

            // IsVerGet is false when any part stayed -1. That path logs event ID 3 and shows
            // FailRun with only an OK button.
            if (_versionManager.IsVerGet)
            {
                CurrentFirmVer.Text = ver;
                // Same, Newer and Older show the same controls and differ only in the confirmation
                // panel. Any other result, such as NoSupport, shows the NoSupport panel with an OK
                // button.
                switch (_versionManager.CompVersion())
                {
                    case VerCheckResult.Same:
                        ConfirmSameUpdate.Visibility = Visibility.Visible;
                        YesNoButton.Visibility = Visibility.Visible;
                        VersionGrid.Visibility = Visibility.Visible;
                        Note.Visibility = Visibility.Visible;
                        CautionACMessage.Visibility = Visibility.Visible;
                        break;
                    case VerCheckResult.Newer:
                        ConfirmUpdate.Visibility = Visibility.Visible;
                        YesNoButton.Visibility = Visibility.Visible;
                        VersionGrid.Visibility = Visibility.Visible;
                        Note.Visibility = Visibility.Visible;
                        CautionACMessage.Visibility = Visibility.Visible;
                        break;
                    case VerCheckResult.Older:
                        ConfirmOldUpdate.Visibility = Visibility.Visible;
                        YesNoButton.Visibility = Visibility.Visible;
                        VersionGrid.Visibility = Visibility.Visible;
                        Note.Visibility = Visibility.Visible;
                        CautionACMessage.Visibility = Visibility.Visible;
                        break;
                    case VerCheckResult.VerGetError:
                        FailRun.Visibility = Visibility.Visible;
                        OKButton.Visibility = Visibility.Visible;
                        break;
                    default:
                        NoSupport.Visibility = Visibility.Visible;
                        OKButton.Visibility = Visibility.Visible;
                        break;
                }
            }
            else
            {
                System.Diagnostics.EventLog.WriteEntry(
                    Properties.Resources.ErrorSource,
                    Properties.Resources.CheckErrorMessage,
                    EventLogEntryType.Information,
                    3);

                FailRun.Visibility = Visibility.Visible;
                OKButton.Visibility = Visibility.Visible;
            }
            // The target version is shown on every path, including failures.
            UpdateFirmVer.Text = _versionManager.UpdateFirmVer.Version;
        }

        #endregion
    }
}
