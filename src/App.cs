/*
 * Keeps a second copy of the program from running. At startup the executable's file name is passed
 * to CheckAppDuplication, which queries WMI Win32_Process for processes of that name and, when
 * there is more than one, reads each one's owner and process ID. If a copy is owned by the same
 * user name, its main window is brought to the foreground. If the other copies are owned only by
 * other users, a message is shown. In both cases this instance shuts down; otherwise startup
 * continues.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Windows;

namespace ProXStreamFirmwareUpdateTool
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// アプリケーションウィンドウの表示状態を変更するAPI
        /// </summary>
        /// <param name="hWnd">アプリケーションウィンドウハンドル</param>
        /// <param name="nCmdShow">ウィンドウの状態</param>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern int ShowWindow(System.IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// アプリケーションウィンドウを前面に表示API
        /// </summary>
        /// <param name="hWnd">アプリケーションウィンドウハンドル</param>
        /// <returns>実行結果</returns>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(System.IntPtr hWnd);

        /// <summary>
        /// アプリケーション重複起動の種別
        /// </summary>
        private enum AppDuplication
        {
            /// <summary>
            /// Own means another copy runs under the same user name, OtherUser means other copies
            /// exist but none under this user name, and None means there is no other copy.
            /// </summary>
            Own = 0,
            OtherUser = 1,
            None = 2,
        }

        /// <summary> runasで実行するユーザー名を取得するためのメソッド </summary>
        private const string METHOD_GET_OWNER = "GetOwner";
        /// <summary> 戻り値要素数 </summary>
        private const int RET_NUM_GET_OWNER = 2;
        /// <summary> 戻り値 ユーザー名 </summary>
        private const int INDEX_USER_NAME = 0;
        /// <summary> プロセスIDのプロパティ名 </summary>
        private const string NAME_PROCESS_ID = "ProcessId";
        /// <summary>
        /// 起動処理
        /// </summary>
        /// <param name="sender">発生元</param>
        /// <param name="e">イベント情報</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Only the file name is compared, so a same-named executable started from any folder
            // counts as a copy.
            string applicationFileName = System.IO.Path.GetFileName(System.Windows.Forms.Application.ExecutablePath);
            Process runningProcess;
            // runningProcess is set only when Own is returned.
            switch (CheckAppDuplication(applicationFileName, out runningProcess))
            {
                case AppDuplication.Own:
                    SetForegroundWindow(runningProcess.MainWindowHandle);
                    this.Shutdown();
                    break;
                case AppDuplication.OtherUser:
                    MessageBox.Show(
                        ProXStreamFirmwareUpdateTool.Properties.Resources.ApplicationDuplicatedMessage,
                        ProXStreamFirmwareUpdateTool.Properties.Resources.ApplicationDuplicatedMessageTitle);
                    this.Shutdown();
                    break;
                case AppDuplication.None:
                    break;
                default:
                    this.Shutdown();
                    break;
            }
        }

        /// <summary>
        /// アプリケーションの重複起動チェック
        /// </summary>
        /// <param name="appFileName">アプリケーションのファイル名</param>
        /// <param name="otherProcess">自身のアプリケーション以外のプロセス</param>
        /// <returns>アプリケーションの重複起動状態</returns>
        private AppDuplication CheckAppDuplication(string appFileName, out Process otherProcess)
        {
            // None stands unless the query returns more than one process, because a single match
            // is this instance.
            AppDuplication result = AppDuplication.None;
            otherProcess = null;

            // Doubling backslashes and escaping single quotes keeps the name inside the quoted WQL
            // literal; a null name becomes an empty string.
            string escapedFileName = (appFileName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            using (ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("SELECT * FROM Win32_Process Where Name = '" + escapedFileName + "'"))
            using (ManagementObjectCollection processes = searcher.Get())
            if (processes.Count > 1)
            {
                // プロセスのリストを巡回し、自分では無いプロセスを探す。
                foreach (ManagementObject obj in processes)
                using (obj)
                {
                    // 現在実行中のプロセス オーナー情報を取得
                    // プロセスが終了した際には情報が取得できないが、nullにならないので注意！
                    object[] ownerInfo = new object[RET_NUM_GET_OWNER];
                    // GetOwner fills index 0 with the user name and index 1 with the domain. Only
                    // the user name is compared, using case-sensitive ordinal equality.
                    obj.InvokeMethod(METHOD_GET_OWNER, ownerInfo);
                    if (Environment.UserName == ownerInfo[INDEX_USER_NAME] as string)
                    {
                        // 現在実行しているプロセスIDを取得
                        // 別ユーザーの場合、ここのoject型は常にnullとなるため格納されないが、nullにならないので注意！
                        object propertyValue = obj[NAME_PROCESS_ID];
                        if (null != propertyValue)
                        {
                            int processID;
                            // A missing or non-numeric ProcessId skips this process.
                            if (int.TryParse(propertyValue.ToString(), out processID))
                            {
                                // 比較対象となるプロセスが自分である場合は次へ
                                if (Process.GetCurrentProcess().Id == processID)
                                {
                                    // Skipping this instance is required, or it would be reported
                                    // as its own duplicate.
                                    continue;
                                }

                                Process appProcess = Process.GetProcessById(processID);
                                if (appProcess != null)
                                {
                                   otherProcess = appProcess;
                                   break;
                                }
                            }
                        }
                    }
                }

                // 別ユーザーで起動しているかつ、そのファイルがあったときのみOtherUserProcessにする
                // 同じユーザーで起動中に自分を比較する事はないので、nullの場合は他のユーザーが起動しているという事。
                if (otherProcess == null)
                {
                    // Example: this instance and one copy started by another user give a count of
                    // 2. The copy fails the user-name test and this instance is skipped, so
                    // otherProcess stays null and OtherUser results. Had the copy been started by
                    // the same user, Own would result.
                    result = AppDuplication.OtherUser;
                }
                else
                {
                    result = AppDuplication.Own;
                }
            }

            return result;
        }
    }
}
