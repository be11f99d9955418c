using Quik.Models;

namespace fgW
{
  /// <summary>
  /// The Lua layer's log: LuaContext writes the chunk that failed here.
  /// </summary>
  internal static class fx7
  {
    public static void fgW(string message) => Logger.LogInfo(message);
  }
}
