/*
 * Pairs an event kind code with an untyped payload, both fixed at construction. Readers must cast
 * Data according to Kind, since nothing here checks that the two match.
 */
namespace Quik.Models
{
  internal sealed class QuikEvent {
    public const int KindSendTransaction = 1;
    public const int KindRegisterQuotes = 2;
    public const int KindRegisterTicks = 3;
    public const int KindRegisterSecurity = 4;
    public const int KindRequestData = 5;
    private readonly int kind;
    private readonly object data;
    public int Kind {
      get {
        return kind;
      }
    }

    public object Data {
      get {
        return data;
      }
    }

    public QuikEvent(int kind, object data) {
      this.kind = kind;
      this.data = data;
    }
  }
}
