/*
 * A static switch between two native Lua bindings, Lua53 and Lua51. Every wrapper reads the shared
 * UseAlternateApi flag on each call and forwards its arguments to Lua53 when the flag is set,
 * otherwise to Lua51, and returns the callee's result unchanged. Because the flag is read per
 * call, changing it sends all later operations to the other binding. LuaContext goes through these
 * wrappers rather than through either binding directly.
 */
using System;
using System.Runtime.InteropServices;

namespace Quik.Lua
{
  internal static class LuaApi
  {
    /// <summary>
    /// Static bool defaults to false, so calls go to Lua51 until this is set.
    /// </summary>
    public static bool UseAlternateApi;
    /// <summary>
    /// Values match the Lua C API type tags, which ReadValue switches on.
    /// </summary>
    public const int TypeNone = -1;
    public const int TypeNil = 0;
    public const int TypeBoolean = 1;
    /// <summary>
    /// Only Number, String, Boolean and Table get their own case in ReadValue; every other tag,
    /// this one included, reads as null there.
    /// </summary>
    public const int TypeLightUserData = 2;
    public const int TypeNumber = 3;
    public const int TypeString = 4;
    public const int TypeTable = 5;
    public const int TypeFunction = 6;
    public const int TypeUserData = 7;
    public const int TypeThread = 8;

    /// <summary>
    /// The delegate is marshalled to a native function pointer, so the caller must keep the
    /// LuaFunction instance referenced for as long as Lua may call it.
    /// </summary>
    public static void Register(IntPtr state, string name, LuaApi.LuaFunction function) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.Register(state, name, function);
    }
    else
    {
      Lua51.Register(state, name, function);
    }
  }

    /// <summary>
    /// LuaContext treats a return of 0 as a successful load, and any other value as an error with
    /// its message on top of the stack.
    /// </summary>
    public static int LoadBuffer(IntPtr state, string code, string chunkName) => LuaApi.UseAlternateApi ? Lua53.LoadBuffer(state, code, chunkName) : Lua51.LoadBuffer(state, code, chunkName);

    /// <summary>
    /// LuaContext passes -1 for resultCount to keep every returned value and 0 for errorHandler; a
    /// nonzero status is handled like a failed load.
    /// </summary>
    public static int PCall(IntPtr state, int argumentCount, int resultCount, int errorHandler) => LuaApi.UseAlternateApi ? Lua53.PCall(state, argumentCount, resultCount, errorHandler) : Lua51.PCall(state, argumentCount, resultCount, errorHandler);

    /// <summary>
    /// Pops the value on top of the stack and stores it in the registry (table is the old lua_ref
    /// lock flag, 1), returning an integer handle for GetRef and Unref.
    /// </summary>
    public static int Ref(IntPtr state, int table) => LuaApi.UseAlternateApi ? Lua53.Ref(state, table) : Lua51.Ref(state, table);

    /// <summary>
    /// Pushes the value stored under a handle from Ref onto the stack; pair every push with a later
    /// SetTop.
    /// </summary>
    public static void GetRef(IntPtr state, int reference) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.GetRef(state, reference);
    }
    else
    {
      Lua51.GetRef(state, reference);
    }
  }

    /// <summary>
    /// Frees the handle, after which it must not be passed to GetRef again.
    /// </summary>
    public static void Unref(IntPtr state, int reference) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.Unref(state, reference);
    }
    else
    {
      Lua51.Unref(state, reference);
    }
  }

    /// <summary>
    /// LuaContext saves this height on entry and hands it back to SetTop to undo all its pushes.
    /// </summary>
    public static int GetTop(IntPtr state) => LuaApi.UseAlternateApi ? Lua53.GetTop(state) : Lua51.GetTop(state);

    public static void SetTop(IntPtr state, int index) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.SetTop(state, index);
    }
    else
    {
      Lua51.SetTop(state, index);
    }
  }

    public static void GetGlobal(IntPtr state, string name) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.GetGlobal(state, name);
    }
    else
    {
      Lua51.GetGlobal(state, name);
    }
  }

    public static void SetGlobal(IntPtr state, string name) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.SetGlobal(state, name);
    }
    else
    {
      Lua51.SetGlobal(state, name);
    }
    }

    /// <summary>
    /// Pops the key on top and pushes the value stored under it in the table at index; negative
    /// indices count from the top, so after pushing a key the table sits at -2.
    /// </summary>
    public static void GetTable(IntPtr state, int index) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.GetTable(state, index);
    }
    else
    {
      Lua51.GetTable(state, index);
    }
  }

    /// <summary>
    /// Pops both the value on top and the key below it, so the table sits at -3 when the call is
    /// made.
    /// </summary>
    public static void SetTable(IntPtr state, int index) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.SetTable(state, index);
    }
    else
    {
      Lua51.SetTable(state, index);
    }
  }

    public static int Type(IntPtr state, int index) => LuaApi.UseAlternateApi ? Lua53.Type(state, index) : Lua51.Type(state, index);

    public static void PushValue(IntPtr state, int index) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.PushValue(state, index);
    }
    else
    {
      Lua51.PushValue(state, index);
    }
  }

    public static void PushNumber(IntPtr state, double value) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.PushNumber(state, value);
    }
    else
    {
      Lua51.PushNumber(state, value);
    }
  }

    public static void PushString(IntPtr state, string value) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.PushString(state, value);
    }
    else
    {
      Lua51.PushString(state, value);
    }
  }

    public static void PushBoolean(IntPtr state, bool value) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.PushBoolean(state, value);
    }
    else
    {
      Lua51.PushBoolean(state, value);
    }
  }

    public static void PushNil(IntPtr state) {
    if (LuaApi.UseAlternateApi)
    {
      Lua53.PushNil(state);
    }
    else
    {
      Lua51.PushNil(state);
    }
  }

    /// <summary>
    /// LuaContext also calls this on numbers to get their text form for integer parsing.
    /// </summary>
    public static string ToString(IntPtr state, int index) => LuaApi.UseAlternateApi ? Lua53.ToString(state, index) : Lua51.ToString(state, index);

    public static double ToNumber(IntPtr state, int index) => LuaApi.UseAlternateApi ? Lua53.ToNumber(state, index) : Lua51.ToNumber(state, index);

    public static int ToBoolean(IntPtr state, int index) => LuaApi.UseAlternateApi ? Lua53.ToBoolean(state, index) : Lua51.ToBoolean(state, index);

    /// <summary>
    /// Cdecl matches how the native library calls C functions; the int returned is the count of
    /// results the function pushed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        public delegate int LuaFunction(IntPtr state);
  }
}
