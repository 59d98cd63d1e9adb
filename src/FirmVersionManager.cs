/*
 * Reads the installed firmware version and compares it with a target version. GetVersion copies a
 * helper executable and two DLLs from the embedded resources into the temp folder. It runs the
 * helper once per version part, stores each exit code in CurrentFirmVer, and then deletes the
 * files. GetVer reads each part and retries the helper up to three times while it exits with -1 or
 * throws. CompVersion is meaningful only after GetVersion, since CurrentFirmVer starts with every
 * part at -1.
 */
using ProXStreamFirmwareUpdateTool.Properties;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ProXStreamFirmwareUpdateTool
{
    class FirmVersionManager
    {
        private const string VerGetExe = "Pro5FWVersionGetter.exe";
        private const string PcieWrapper = "pcie_api_wrapper.dll";
        private const string PciePXsCom = "PCIePXsCOM.dll";
        /// <summary>
        /// This is the same value VersionData uses for an unread part, so a part that fails on
        /// every attempt makes IsVerGet false.
        /// </summary>
        private const int VersionCheckError = -1;

        private VersionData _currentFirmVer;
        private VersionData _updateFirmVer;

        public VersionData CurrentFirmVer { get => _currentFirmVer; set => _currentFirmVer = value; }

        public VersionData UpdateFirmVer { get => _updateFirmVer; set => _updateFirmVer = value; }
        
        public bool IsVerGet { get => CurrentFirmVer.HasData; }

        public FirmVersionManager(string version)
        {
            UpdateFirmVer = new VersionData(version);
            CurrentFirmVer = new VersionData();
        }

        public VerCheckResult CompVersion()
        {
            if (IsVerGet == false)
                return VerCheckResult.VerGetError;
            if (CurrentFirmVer.Version.Equals(UpdateFirmVer.Version))
                return VerCheckResult.Same;
            if ((CurrentFirmVer.Major1Version != UpdateFirmVer.Major1Version) ||
                (CurrentFirmVer.Major2Version != UpdateFirmVer.Major2Version) ||
                (CurrentFirmVer.VendorVersion != UpdateFirmVer.VendorVersion))
            {
                return VerCheckResult.NoSupport;
            }
            if (CurrentFirmVer.MinorVersion > UpdateFirmVer.MinorVersion)
                return VerCheckResult.Older;

            // This is reached only when the current minor part is lower, because an equal minor
            // part with the other three parts equal has already returned Same.
            return VerCheckResult.Newer;
        }

        public async Task<string> GetVersion()
        {
            // リソースは一時フォルダに格納
            var pathApp = Path.Combine(Path.GetTempPath(), VerGetExe);
            var pathWrap = Path.Combine(Path.GetTempPath(), PcieWrapper);
            var pathPxs = Path.Combine(Path.GetTempPath(), PciePXsCom);

            try
            {
                // リソースを一時フォルダに取る
                File.WriteAllBytes(pathApp, Resources.Pro5FWVersionGetter);
                File.WriteAllBytes(pathWrap, Resources.pcie_api_uptool);
                File.WriteAllBytes(pathPxs, Resources.PCIePXsCOM);

                // The four parts are read one after another, each awaiting a background run of the
                // helper, so the copied files must remain until the last read ends.
                CurrentFirmVer.Major1Version = await GetVersion(VerArg.Major1);
                CurrentFirmVer.Major2Version = await GetVersion(VerArg.Major2);
                CurrentFirmVer.MinorVersion = await GetVersion(VerArg.Minor);
                CurrentFirmVer.VendorVersion = await GetVersion(VerArg.Vendor);
            }
            finally
            {
                // The copies are deleted even when writing a resource throws; that exception still
                // reaches the caller.
                if (File.Exists(pathApp))
                    File.Delete(pathApp);
                if (File.Exists(pathWrap))
                    File.Delete(pathWrap);
                if (File.Exists(pathPxs))
                    File.Delete(pathPxs);
            }

            return CurrentFirmVer.Version;
        }

        private async Task<int> GetVersion(VerArg arg)
        {
            return await Task.Run(() => GetVer(arg));
        }

        private int GetVer(VerArg arg)
        {
            // バージョン取得処理
            int result = VersionCheckError;

            var path = Path.Combine(Path.GetTempPath(), VerGetExe);
            var pathWrap = Path.Combine(Path.GetTempPath(), PcieWrapper);
            var pathPxs = Path.Combine(Path.GetTempPath(), PciePXsCom);

            var ver = (int)arg;

            // Each attempt uses a new Process that is disposed when the iteration ends. The method
            // returns the first exit code other than -1, or -1 if no attempt produced one.
            for (int i = 0; i < 3; i++)
            using (System.Diagnostics.Process process = new System.Diagnostics.Process())
            {
                try
                {
                    process.StartInfo.FileName = path;
                    process.StartInfo.WorkingDirectory = Path.GetTempPath();
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.CreateNoWindow = true;
                    // The helper gets the numeric value of VerArg as its only argument and reports
                    // that part through its exit code.
                    process.StartInfo.Arguments = ver.ToString();
                    process.Start();
                    // Both pipes are drained, so output that fills one cannot block the helper.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();

                    result = process.ExitCode;

                    if (result != VersionCheckError)
                        break;
                }
                catch
                {
                    // 自分で起動したexeで、なぜかApplicationExceptionに入ることがあるので回避する
                    continue;
                }

            }

            return result;
        }

    }
}
