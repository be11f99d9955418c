using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Quik.Lua
{
  /// <summary>
  /// The Lua 5.1 binding LuaApi calls while UseAlternateApi is false. Each member is the C function
  /// its EntryPoint names or, where the C API has a macro, a short wrapper over the functions it
  /// expands to. Off Windows the plug-in's dllmap maps the library name to the system's Lua 5.1.
  /// </summary>
  internal static class Lua51
  {
    private const string Library = "lua5.1.dll";
    private const int RegistryIndex = -10000;
    private const int GlobalsIndex = -10002;

    /// <summary>
    /// lua_register: the function is pushed as a C closure with no upvalues and set as a global.
    /// </summary>
    public static void Register(IntPtr state, string name, LuaApi.LuaFunction function)
    {
      lua_pushcclosure(state, function, 0);
      SetGlobal(state, name);
    }

    /// <summary>
    /// The code crosses as its UTF-8 bytes with their length.
    /// </summary>
    public static int LoadBuffer(IntPtr state, string code, string chunkName)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(code);
      return luaL_loadbuffer(state, bytes, (UIntPtr) bytes.Length, chunkName);
    }

    [DllImport(Library, EntryPoint = "lua_pcall", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PCall(IntPtr state, int argumentCount, int resultCount, int errorHandler);

    /// <summary>
    /// lua_ref(L, lock): only locked references exist, so the top value is popped into the registry.
    /// </summary>
    public static int Ref(IntPtr state, int lockReference) => luaL_ref(state, RegistryIndex);

    /// <summary>
    /// lua_getref: pushes the value held under the reference.
    /// </summary>
    public static void GetRef(IntPtr state, int reference) => lua_rawgeti(state, RegistryIndex, reference);

    /// <summary>
    /// lua_unref: frees the reference for reuse.
    /// </summary>
    public static void Unref(IntPtr state, int reference) => luaL_unref(state, RegistryIndex, reference);

    [DllImport(Library, EntryPoint = "lua_gettop", CallingConvention = CallingConvention.Cdecl)]
    public static extern int GetTop(IntPtr state);

    [DllImport(Library, EntryPoint = "lua_settop", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetTop(IntPtr state, int index);

    /// <summary>
    /// lua_getglobal: a field of the globals table.
    /// </summary>
    public static void GetGlobal(IntPtr state, string name) => lua_getfield(state, GlobalsIndex, name);

    /// <summary>
    /// lua_setglobal: pops the top value into a field of the globals table.
    /// </summary>
    public static void SetGlobal(IntPtr state, string name) => lua_setfield(state, GlobalsIndex, name);

    [DllImport(Library, EntryPoint = "lua_gettable", CallingConvention = CallingConvention.Cdecl)]
    public static extern void GetTable(IntPtr state, int index);

    [DllImport(Library, EntryPoint = "lua_settable", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetTable(IntPtr state, int index);

    [DllImport(Library, EntryPoint = "lua_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Type(IntPtr state, int index);

    [DllImport(Library, EntryPoint = "lua_pushvalue", CallingConvention = CallingConvention.Cdecl)]
    public static extern void PushValue(IntPtr state, int index);

    [DllImport(Library, EntryPoint = "lua_pushnumber", CallingConvention = CallingConvention.Cdecl)]
    public static extern void PushNumber(IntPtr state, double value);

    /// <summary>
    /// The string crosses as its UTF-8 bytes with their length.
    /// </summary>
    public static void PushString(IntPtr state, string value)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(value);
      lua_pushlstring(state, bytes, (UIntPtr) bytes.Length);
    }

    public static void PushBoolean(IntPtr state, bool value) => lua_pushboolean(state, value ? 1 : 0);

    [DllImport(Library, EntryPoint = "lua_pushnil", CallingConvention = CallingConvention.Cdecl)]
    public static extern void PushNil(IntPtr state);

    /// <summary>
    /// lua_tostring: null for a value that is neither a string nor a number; a number is converted
    /// in place, as the C API does.
    /// </summary>
    public static string ToString(IntPtr state, int index)
    {
      IntPtr text = lua_tolstring(state, index, out UIntPtr length);
      if (text == IntPtr.Zero)
        return null;
      byte[] bytes = new byte[(int) length];
      Marshal.Copy(text, bytes, 0, bytes.Length);
      return Encoding.UTF8.GetString(bytes);
    }

    [DllImport(Library, EntryPoint = "lua_tonumber", CallingConvention = CallingConvention.Cdecl)]
    public static extern double ToNumber(IntPtr state, int index);

    [DllImport(Library, EntryPoint = "lua_toboolean", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ToBoolean(IntPtr state, int index);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void lua_pushcclosure(IntPtr state, LuaApi.LuaFunction function, int upvalueCount);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int luaL_loadbuffer(IntPtr state, byte[] buffer, UIntPtr size, string chunkName);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int luaL_ref(IntPtr state, int table);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void luaL_unref(IntPtr state, int table, int reference);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void lua_rawgeti(IntPtr state, int index, int n);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void lua_getfield(IntPtr state, int index, string name);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void lua_setfield(IntPtr state, int index, string name);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void lua_pushlstring(IntPtr state, byte[] value, UIntPtr length);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void lua_pushboolean(IntPtr state, int value);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr lua_tolstring(IntPtr state, int index, out UIntPtr length);
  }
}
