// Stand-in for the Quik terminal (see Program.cs): the few functions of Debian's Lua 5.1 and 5.3
// that the host calls itself. The plug-in calls Lua through its own bindings.
using System;
using System.Runtime.InteropServices;

namespace QuikTerminal
{
    static class Lua51
    {
        const string Library = "liblua5.1.so.0";

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr luaL_newstate();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void luaL_openlibs(IntPtr state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr lua_newthread(IntPtr state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int luaL_loadbuffer(IntPtr state, byte[] buffer, UIntPtr size, string chunkName);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_pcall(IntPtr state, int argumentCount, int resultCount, int errorHandler);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_gettop(IntPtr state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_settop(IntPtr state, int index);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr lua_tolstring(IntPtr state, int index, out UIntPtr length);
    }

    static class Lua53
    {
        const string Library = "liblua5.3.so.0";

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr luaL_newstate();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void luaL_openlibs(IntPtr state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr lua_newthread(IntPtr state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int luaL_loadbufferx(IntPtr state, byte[] buffer, UIntPtr size, string chunkName, string mode);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_pcallk(IntPtr state, int argumentCount, int resultCount, int errorHandler, IntPtr context, IntPtr continuation);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lua_gettop(IntPtr state);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void lua_settop(IntPtr state, int index);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr lua_tolstring(IntPtr state, int index, out UIntPtr length);
    }
}
