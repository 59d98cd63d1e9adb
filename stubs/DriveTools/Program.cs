// Stand-in for the drive maker's version reader (Pro5FWVersionGetter.exe) and firmware updater
// (firmupdate3.exe), which need the real drive in its cradle. The program embeds this one exe
// under both names. The drive is the file named by the environment variable DRIVE_FILE; its
// first line is the firmware version, four dot-separated integers.
using System;
using System.IO;

namespace DriveTools
{
    static class Program
    {
        /// <summary>
        /// The same -1 that the program's VersionCheckError expects when no drive answers.
        /// </summary>
        private const int NoDrive = -1;

        /// <summary>
        /// 1 to 4 (VerArg) exits with that field of the drive's version; a firmware image's path
        /// writes the image onto the drive and exits with 0.
        /// </summary>
        static int Main(string[] args)
        {
            string drive = Environment.GetEnvironmentVariable("DRIVE_FILE");
            if (string.IsNullOrEmpty(drive) || !File.Exists(drive) || args.Length != 1)
                return NoDrive;

            int field;
            if (int.TryParse(args[0], out field) && field >= 1 && field <= 4)
                return int.Parse(File.ReadAllLines(drive)[0].Split('.')[field - 1]);

            File.Copy(args[0], drive, true);
            return 0;
        }
    }
}
