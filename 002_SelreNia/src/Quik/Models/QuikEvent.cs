using System.ServiceModel;

namespace Quik.Models
{
  /// <summary>
  /// Not a data contract, so it is never serialized. Kind selects what Data holds, and the consumer
  /// must cast Data to match.
  /// </summary>
  internal sealed class QuikEvent {
    public const int KindConnect = 1;
    public const int KindDisconnect = 2;
    public const int KindOrder = 3;
    public const int KindTrade = 4;
    public const int KindError = 5;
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

    /// <summary>
    /// Both fields are readonly, so an event cannot change after it is created. Data may be null.
    /// </summary>
    public QuikEvent(int kind, object data) {
      this.kind = kind;
      this.data = data;
    }
  }
}
