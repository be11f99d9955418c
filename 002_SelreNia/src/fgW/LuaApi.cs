using System;
using System.Runtime.InteropServices;

namespace fgW
{
  /// <summary>
  /// Thin dispatch layer over two native bindings with the same Lua C API shape; every wrapper
  /// picks its binding from UseAlternateApi on each call.
  /// </summary>
  internal static class LuaApi
  {
    /// <summary>
    /// Read on every call, so switching it while a state is in use would send later calls to the
    /// other binding for the same state pointer.
    /// </summary>
    public static bool UseAlternateApi;
    /// <summary>
    /// Values match the Lua C API type tags; ReadValue switches on these raw numbers, so they must
    /// stay in step.
    /// </summary>
    public const int TypeNone = -1;
    public const int TypeNil = 0;
    public const int TypeBoolean = 1;
    public const int TypeLightUserData = 2;
    public const int TypeNumber = 3;
    public const int TypeString = 4;
    public const int TypeTable = 5;
    public const int TypeFunction = 6;
    public const int TypeUserData = 7;
    public const int TypeThread = 8;

    public static void Register(IntPtr state, string name, LuaApi.LuaFunction function) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fgW(state, name, function);
    }
    else
    {
      fx6.fgW(state, name, function);
    }
  }

    /// <summary>
    /// Returns zero on success; otherwise the error message is left on top of the stack.
    /// </summary>
    public static int LoadBuffer(IntPtr state, string code, string chunkName) => LuaApi.UseAlternateApi ? fxY.fxa(state, code, chunkName) : fx6.fxo(state, code, chunkName);

    /// <summary>
    /// A result count of -1 keeps every value the chunk returns; zero means success, otherwise the
    /// error value is on top.
    /// </summary>
    public static int PCall(IntPtr state, int argumentCount, int resultCount, int errorHandler) => LuaApi.UseAlternateApi ? fxY.fxd(state, argumentCount, resultCount, errorHandler) : fx6.fxd(state, argumentCount, resultCount, errorHandler);

    /// <summary>
    /// Pops the value on top of the stack and stores it in the registry (table is the old lua_ref
    /// lock flag, 1), returning an integer handle for GetRef and Unref.
    /// </summary>
    public static int Ref(IntPtr state, int table) => LuaApi.UseAlternateApi ? fxY.fx9(state, table) : fx6.fx7(state, table);

    public static void GetRef(IntPtr state, int reference) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fxn(state, reference);
    }
    else
    {
      fx6.fxL(state, reference);
    }
  }

    public static void Unref(IntPtr state, int reference) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fxq(state, reference);
    }
    else
    {
      fx6.fxT(state, reference);
    }
  }

    public static int GetTop(IntPtr state) => LuaApi.UseAlternateApi ? fxY.fgV(state) : fx6.fgO(state);

    public static void SetTop(IntPtr state, int index) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fgO(state, index);
    }
    else
    {
      fx6.fgz(state, index);
    }
  }

    public static void GetGlobal(IntPtr state, string name) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fgE(state, name);
    }
    else
    {
      fx6.fgE(state, name);
    }
  }

    public static void SetGlobal(IntPtr state, string name) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fgk(state, name);
    }
    else
    {
      fx6.fg2(state, name);
    }
    }

    public static void GetTable(IntPtr state, int index) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fxS(state, index);
    }
    else
    {
      fx6.fxS(state, index);
    }
  }

    public static void SetTable(IntPtr state, int index) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.p(state, index);
    }
    else
    {
      fx6.fxY(state, index);
    }
  }

    /// <summary>
    /// Returns one of the Type* constants above; TypeNone for an index past the top.
    /// </summary>
    public static int Type(IntPtr state, int index) => LuaApi.UseAlternateApi ? fxY.fg2(state, index) : fx6.fgx(state, index);

    public static void PushValue(IntPtr state, int index) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fg1(state, index);
    }
    else
    {
      fx6.fgR(state, index);
    }
  }

    public static void PushNumber(IntPtr state, double value) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fgX(state, value);
    }
    else
    {
      fx6.fgZ(state, value);
    }
  }

    public static void PushString(IntPtr state, string value) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fgZ(state, value);
    }
    else
    {
      fx6.fgH(state, value);
    }
  }

    public static void PushBoolean(IntPtr state, bool value) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fg3(state, value);
    }
    else
    {
      fx6.fgV(state, value);
    }
  }

    public static void PushNil(IntPtr state) {
    if (LuaApi.UseAlternateApi)
    {
      fxY.fgR(state);
    }
    else
    {
      fx6.fgX(state);
    }
  }

    public static string ToString(IntPtr state, int index) => LuaApi.UseAlternateApi ? fxY.fgM(state, index) : fx6.fg1(state, index);

    public static double ToNumber(IntPtr state, int index) => LuaApi.UseAlternateApi ? fxY.fgx(state, index) : fx6.fgt(state, index);

    /// <summary>
    /// Returns an int rather than bool, as the C API does; ReadValue boxes that int unchanged.
    /// </summary>
    public static int ToBoolean(IntPtr state, int index) => LuaApi.UseAlternateApi ? fxY.fgt(state, index) : fx6.fgm(state, index);

    /// <summary>
    /// Cdecl matches the native calling convention; the delegate must be kept reachable while
    /// registered or native code would call a collected thunk.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        public delegate int LuaFunction(IntPtr state);
  }
}
