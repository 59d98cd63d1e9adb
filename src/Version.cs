namespace ProXStreamFirmwareUpdateTool
{
 /// <summary>
 /// バージョン状態
 /// </summary>
 public enum VerCheckResult
 {
  //:アップデート推奨 ＜ Drive ＝ Firmware
  Older = 0,
  /// :プログラムと最新の状態
  Same = 1,
  /// :新しすぎて使用できない ＜ Drive
  Newer = 2,
  // :未対応のデバイス
  NoSupport = 3,
  // :バージョン取得エラー
  VerGetError = 4,
 };

 /// <summary>
 /// Starts at 1, so default(VerArg) is 0 and matches no member.
 /// </summary>
 public enum VerArg
 {
  Major1 = 1,
  Major2 = 2,
  Minor = 3,
  Vendor = 4,
 }
}
