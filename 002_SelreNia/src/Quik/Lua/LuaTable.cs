using System;

namespace Quik.Lua
{
  /// <summary>
  /// A Lua table held by a registry reference; every read goes through the LuaContext it came from.
  /// The reference is released on Dispose or, failing that, when the wrapper is finalized, which
  /// LuaContext.Dispose forces while the state is still live.
  /// </summary>
  internal sealed class LuaTable : IDisposable
  {
    private readonly int reference;
    private readonly LuaContext context;
    private bool released;

    public LuaTable(int reference, LuaContext context)
    {
      this.reference = reference;
      this.context = context;
    }

    ~LuaTable() => this.Release();

    /// <summary>
    /// A field by name; a dotted name walks nested tables.
    /// </summary>
    public object this[string name] => this.context.GetField(this.reference, name, false);

    public object GetValue(object key) => this.context.GetValue(this.reference, key);

    /// <summary>
    /// A numeric field as a boxed long, read from its text so integers beyond double precision stay
    /// exact.
    /// </summary>
    public object GetInteger(string name) => this.context.GetField(this.reference, name, true);

    /// <summary>
    /// Pushes the table onto the given state's stack.
    /// </summary>
    public void Push(IntPtr state) => LuaApi.GetRef(state, this.reference);

    public void Dispose()
    {
      this.Release();
      GC.SuppressFinalize(this);
    }

    private void Release()
    {
      if (this.released)
        return;
      this.released = true;
      this.context.ReleaseReference(this.reference);
    }
  }
}
