/*
 * Runs Lua code and reads or writes globals and table fields of a native Lua state that it is
 * handed but does not close. Each public member saves the stack height, pushes what it needs
 * through LuaApi, and restores that height before returning. Lua values come back through
 * ReadValue as double or long, string, bool, LuaTable (holding a registry handle) or null, and
 * .NET values go out through PushValue. Tables are addressed by those handles, which
 * ReleaseReference frees.
 */
using System;
using System.Collections;
using Quik.Models;

namespace Quik.Lua
{
  internal sealed class LuaContext : IDisposable
  {
    private readonly IntPtr state;

    public LuaContext(IntPtr state) => this.state = state;

    /// <summary>
    /// Every path restores the stack to its height on entry, by SetTop, PopResults or ThrowError.
    /// </summary>
    public object[] DoString(string code, bool returnResults = false)
    {
      int top = LuaApi.GetTop(this.state);
      if (LuaApi.LoadBuffer(this.state, code, "chunk") == 0)
      {
        // With -1 as the result count, every returned value stays on the stack; for example, the
        // chunk return 1, "a" entered at height 3 fills slots 4 and 5, which PopResults reads as
        // [1.0, "a"].
        if (LuaApi.PCall(this.state, 0, -1, 0) == 0)
        {
          if (!returnResults)
            LuaApi.SetTop(this.state, top);
          return !returnResults ? null : this.PopResults(this.state, top);
        }
        // The code is logged before the error message left on top is turned into an exception.
        Logger.LogInfo(code);
        this.ThrowError(top);
      }
      else
      {
        Logger.LogInfo(code);
        this.ThrowError(top);
      }
      return null;
    }

    public object this[string name]
    {
      get
      {
        int top = LuaApi.GetTop(this.state);
        LuaApi.GetGlobal(this.state, name);
        object obj = this.ReadValue(this.state, -1);
        LuaApi.SetTop(this.state, top);
        return obj;
      }
      set
      {
        int top = LuaApi.GetTop(this.state);
        LuaContext.PushValue(this.state, value);
        LuaApi.SetGlobal(this.state, name);
        LuaApi.SetTop(this.state, top);
      }
    }

    public object GetField(int reference, string path, bool asInteger)
    {
      int top = LuaApi.GetTop(this.state);
      LuaApi.GetRef(this.state, reference);
      // A path such as "a.b.c" becomes three keys, each looked up in the value produced by the
      // previous step.
      object obj = this.GetPath(path.Split('.'), asInteger);
      LuaApi.SetTop(this.state, top);
      return obj;
    }

    private object GetPath(string[] path, bool asInteger)
    {
      object obj = null;
      foreach (string str in path)
      {
        LuaApi.PushString(this.state, str);
        LuaApi.GetTable(this.state, -2);
        // asInteger applies to every step, not just the last. A table step pushes a copy that Ref
        // removes, so the table itself stays at -1 and becomes -2 once the next key is pushed. The
        // first step that reads as null ends the walk and returns null.
        obj = this.ReadValue(this.state, -1, asInteger);
        if (obj == null)
        {
          break;
        }
      }
      return obj;
    }

    public object GetValue(int reference, object key)
    {
      int top = LuaApi.GetTop(this.state);
      LuaApi.GetRef(this.state, reference);
      LuaContext.PushValue(this.state, key);
      LuaApi.GetTable(this.state, -2);
      object obj = this.ReadValue(this.state, -1);
      LuaApi.SetTop(this.state, top);
      return obj;
    }

    public void SetField(int reference, string path, object value)
    {
      int top = LuaApi.GetTop(this.state);
      LuaApi.GetRef(this.state, reference);
      this.SetPath(path.Split('.'), value);
      LuaApi.SetTop(this.state, top);
    }

    private void SetPath(string[] path, object value)
    {
      // Each lookup pushes the next nested table, so after the loop the table owning the last key
      // is on top; for "a.b", t.a is pushed and then ["b"] = value is set on it, and SetField's
      // SetTop clears the leftovers.
      for (int index = 0; index < path.Length - 1; ++index)
      {
        LuaApi.PushString(this.state, path[index]);
        LuaApi.GetTable(this.state, -2);
      }
      LuaApi.PushString(this.state, path[path.Length - 1]);
      LuaContext.PushValue(this.state, value);
      LuaApi.SetTable(this.state, -3);
    }

    public void SetValue(int reference, object key, object value)
    {
      int top = LuaApi.GetTop(this.state);
      LuaApi.GetRef(this.state, reference);
      LuaContext.PushValue(this.state, key);
      LuaContext.PushValue(this.state, value);
      LuaApi.SetTable(this.state, -3);
      LuaApi.SetTop(this.state, top);
    }

    private object ReadValue(IntPtr luaState, int index, bool asInteger = false)
    {
      switch (LuaApi.Type(luaState, index))
      {
        case LuaApi.TypeNumber:
          // The integer is parsed from the text form, e.g. "42" gives 42L, so the field should
          // hold a whole number.
          return asInteger ? (object) Convert.ToInt64(LuaApi.ToString(luaState, index)) : LuaApi.ToNumber(luaState, index);
        case LuaApi.TypeString:
          return LuaApi.ToString(luaState, index);
        case LuaApi.TypeBoolean:
          return LuaApi.ToBoolean(luaState, index) != 0;
        case LuaApi.TypeTable:
          // Ref pops the value into the registry, so a copy is pushed first to leave the original
          // slot intact; 1 is passed as the lock flag.
          LuaApi.PushValue(luaState, index);
          return new LuaTable(LuaApi.Ref(luaState, 1), this);
        default:
          return null;
      }
    }

    private static void PushValue(IntPtr luaState, object value)
    {
      if (value == null)
      {
        LuaApi.PushNil(luaState);
      }
      else if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long || value is float || value is ulong || value is Decimal || value is double)
      {
        // Every numeric type becomes a double, so long or ulong values beyond 2^53 lose precision.
        LuaApi.PushNumber(luaState, Convert.ToDouble(value));
      }
      else if (value is char)
      {
        // A char is pushed as its code, e.g. 'A' becomes 65.
        LuaApi.PushNumber(luaState, (char) value);
      }
      else if (value is string)
      {
        LuaApi.PushString(luaState, (string) value);
      }
      else if (value is bool)
      {
        LuaApi.PushBoolean(luaState, (bool) value);
      }
      else
      {
        // Any type not handled above, other than LuaTable, pushes nothing.
        if (!(value is LuaTable table))
          return;
        table.Push(luaState);
      }
    }

    private object[] PopResults(IntPtr luaState, int oldTop)
    {
      int top = LuaApi.GetTop(luaState);
      // No results yields null rather than an empty array.
      if (oldTop == top)
        return null;
      ArrayList arrayList = new ArrayList();
      for (int index = oldTop + 1; index <= top; ++index)
        arrayList.Add(this.ReadValue(luaState, index));
      LuaApi.SetTop(luaState, oldTop);
      return arrayList.ToArray();
    }

    private void ThrowError(int oldTop)
    {
      object obj = this.ReadValue(this.state, -1);
      // The height is restored before throwing, so a failed call still leaves the stack as it
      // found it.
      LuaApi.SetTop(this.state, oldTop);
      throw new Exception(obj.ToString());
    }

    public void ReleaseReference(int reference)
    {
      // A zero state pointer skips the release and leaves the handle as is.
      if (this.state == IntPtr.Zero)
        return;
      LuaApi.Unref(this.state, reference);
    }

    public void Dispose()
    {
      // Dispose only forces a collection and waits for pending finalizers; it leaves the state
      // pointer untouched.
      GC.Collect();
      GC.WaitForPendingFinalizers();
    }
  }
}
