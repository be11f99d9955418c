using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
// ReSharper disable InconsistentNaming

namespace Quik.Models
{
    /// <summary>
    /// Value pair used as a set key in PendingPairBuffer; either field may be null.
    /// </summary>
    internal readonly struct StringPair : IEquatable<StringPair>
    {
        public readonly string First;
        public readonly string Second;
        public StringPair(string first, string second)
        {
            First = first;
            Second = second;
        }
        public bool Equals(StringPair other)
        {
            // Ordinal comparison, so case and culture matter. This matches the ordinal hash in
            // GetHashCode.
            return string.Equals(First, other.First, StringComparison.Ordinal) && string.Equals(Second, other.Second, StringComparison.Ordinal);
        }
        public override bool Equals(object obj)
        {
            return obj is StringPair other && Equals(other);
        }
        public override int GetHashCode()
        {
            // A null field hashes as 0, and Equals treats two nulls as equal, so the two stay
            // consistent.
            var firstHash = First != null ? StringComparer.Ordinal.GetHashCode(First) : 0;
            var secondHash = Second != null ? StringComparer.Ordinal.GetHashCode(Second) : 0;
            // Multiplication binds tighter than ^, so this is (firstHash * 397) ^ secondHash. The
            // product wraps silently in the default unchecked context. For hashes 1 and 2: 397 ^ 2
            // = 399.
            return firstHash * 397 ^ secondHash;
        }
    }

    internal class PendingPairBuffer
    {
        public void AddPair(string first, string second)
        {
            // A pair with a null or empty part is dropped silently. Duplicates collapse because
            // the set uses StringPair equality.
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return;
            lock (m_syncRoot)
            {
                m_pairs.Add(new StringPair(first, second));
            }
        }
        public StringPair[] TakePairs()
        {
            lock (m_syncRoot)
            {
                // Snapshot and clear happen under one lock, so no pair is lost or returned twice.
                // The set keeps no order, so the array is not in insertion order. An empty buffer
                // gives an empty array.
                var pairs = m_pairs.ToArray();
                m_pairs.Clear();
                return pairs;
            }
        }
        readonly object m_syncRoot = new object();
        readonly HashSet<StringPair> m_pairs = new HashSet<StringPair>();
    }

    /// <summary>
    /// The platform's end of the pipe: every operation but Ping is one-way.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(QuikCallbackBase))]
    internal interface IQuikService
    {
        [OperationContract]
        bool Ping();
        [OperationContract(IsOneWay = true)]
        void Start(string terminalPath);
        [OperationContract(IsOneWay = true)]
        void Stop();
        [OperationContract(IsOneWay = true)]
        void OnConnected();
        [OperationContract(IsOneWay = true)]
        void OnDisconnected();
        [OperationContract(IsOneWay = true)]
        void OnSymbols(SymbolInfo[] symbols);
        [OperationContract(IsOneWay = true)]
        void OnAccounts(AccountInfo[] accounts);
        [OperationContract(IsOneWay = true)]
        void OnTick(MarketTick tick);
        [OperationContract(IsOneWay = true)]
        void OnDom(DomData dom);
        [OperationContract(IsOneWay = true)]
        void OnSecurity(SecurityInfo security);
        [OperationContract(IsOneWay = true)]
        void OnTrade(Trade trade);
        [OperationContract(IsOneWay = true)]
        void OnOrder(Order order);
        [OperationContract(IsOneWay = true)]
        void OnPosition(Position position);
        [OperationContract(IsOneWay = true)]
        void OnPortfolio(Portfolio portfolio);
        [OperationContract(IsOneWay = true)]
        void OnTransReply(TransReply reply);
        [OperationContract(IsOneWay = true)]
        void OnRequestDataFinish();
        [OperationContract(IsOneWay = true)]
        void OnTicks(string symbolId, byte[] ticks);
    }

    /// <summary>
    /// The callback contract: the requests the platform sends to the plug-in, all one-way.
    /// </summary>
    [ServiceContract]
    internal interface QuikCallbackBase
    {
        [OperationContract(IsOneWay = true)]
        void RequestData();
        [OperationContract(IsOneWay = true)]
        void RequestTicks(string symbolId);
        [OperationContract(IsOneWay = true)]
        void SendTrans(QuikTransaction transaction);
        [OperationContract(IsOneWay = true)]
        void RegisterSecurity(string symbolId);
        [OperationContract(IsOneWay = true)]
        void UnRegisterSecurity(string symbolId);
        [OperationContract(IsOneWay = true)]
        void RegisterTicks(string symbolId);
        [OperationContract(IsOneWay = true)]
        void UnRegisterTicks(string symbolId);
        [OperationContract(IsOneWay = true)]
        void RegisterQuotes(string symbolId);
        [OperationContract(IsOneWay = true)]
        void UnRegisterQuotes(string symbolId);
    }

    internal sealed class TradeClient : QuikCallbackBase, IDisposable
    {
        /// <summary>
        /// One shared instance. EnsureInstance creates it on first use, and the setter can replace
        /// it.
        /// </summary>
        static TradeClient m_instance;
        IQuikService m_server;
        string m_terminalPath;
        bool m_isTerminalConnected;
        bool m_isStopProcessing;
        bool m_isServerConnected;
        int m_loopId;
        DuplexChannelFactory<IQuikService> m_serverFactory;
        public static TradeClient Instance
        {
            get => m_instance;
            set => m_instance = value;
        }
        readonly QuikDataCache m_dataCache = new QuikDataCache();
        readonly HashSet<string> m_securitySymbols = new HashSet<string>();
        readonly HashSet<string> m_tickSymbols = new HashSet<string>();
        readonly HashSet<string> m_quoteSymbols = new HashSet<string>();
        readonly object m_syncRoot = new object();
        public TradeClient()
        {
            // Starts as stopped; only Connect clears the flag.
            m_isStopProcessing = true;
        }
        public static void EnsureInstance()
        {
            if (Instance == null)
                Instance = new TradeClient();
        }
        void ProcessLoop(int loopId)
        {
            // A later Connect starts a new loop, which ends this one.
            while (!m_isStopProcessing && loopId == m_loopId)
            {
                if (!PingServer())
                {
                    TryConnectServer();
                }
                // One ping per second. While the pipe is down, this is also the reconnect retry
                // interval.
                Thread.Sleep(1000);
            }
        }
        void TryConnectServer()
        {
            try
            {
                // The factory gets this instance as the callback object, so calls from the far end
                // land on this object. Security mode None and int.MaxValue message and buffer
                // sizes let large payloads, such as serialized tick arrays, through.
                if (m_serverFactory == null)
                    m_serverFactory = new DuplexChannelFactory<IQuikService>(
                        this,
                        new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue },
                        new EndpointAddress("net.pipe://localhost/SelreNiaPipeQuik"));

                if (m_server == null)
                    m_server = m_serverFactory.CreateChannel();

                // Start is sent only after a ping succeeds on this channel, so a fresh channel
                // never gets Start while the far end is unreachable.
                if (PingServer())
                {
                    StartServer();
                }
            }
            catch (ObjectDisposedException)
            {
                // ObjectDisposedException means the factory or channel was already closed. Both
                // are discarded so the next pass of ProcessLoop builds new ones instead of reusing
                // closed objects.
                m_serverFactory?.Abort();
                m_serverFactory = null;

                (m_server as IClientChannel)?.Abort();
                m_server = null;
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        bool PingServer()
        {
            bool res;
            try
            {
                res = m_server != null && m_server.Ping();
            }
            catch (Exception ex)
            {
                (m_server as IClientChannel)?.Abort();
                // A failed ping aborts and drops the channel, so the next TryConnectServer creates
                // a new one. A faulted WCF channel cannot be reused.
                m_server = null;
                res = false;
                HandleError(ex);
            }

            // Every Push method that checks m_isServerConnected reads this value, so it reflects
            // the last ping, refreshed about once a second while the loop runs and cleared by
            // Disconnect.
            m_isServerConnected = res;

            return res;
        }
        void StartServer()
        {
            try
            {
                if (!m_isServerConnected)
                    return;

                m_server.Start(m_terminalPath);

                // The terminal's connection is replayed after every Start, so a NotifyConnected that
                // arrived while the pipe was down still reaches the far end once it comes up.
                if (m_isTerminalConnected)
                    m_server.OnConnected();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void Dispose()
        {
            m_isStopProcessing = true;
            m_serverFactory?.Close();
        }
        public void Connect(string terminalPath, bool isTerminalConnected)
        {
            // A null or empty path is ignored: no state changes and no loop starts.
            if (string.IsNullOrEmpty(terminalPath))
                return;

            m_terminalPath = terminalPath;
            m_isTerminalConnected = isTerminalConnected;

            // The loop runs on its own task until Disconnect sets the stop flag.
            m_isStopProcessing = false;
            var loopId = ++m_loopId;
            Task.Factory.StartNew(() => ProcessLoop(loopId));
        }
        public void Disconnect()
        {
            // Set first so that ProcessLoop exits on its next check instead of reconnecting while
            // state is torn down.
            m_isStopProcessing = true;

            try
            {
                // Stop is sent only if the last ping succeeded.
                if (m_isServerConnected)
                    m_server.Stop();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }

            // Caches and subscription sets are emptied so that, after a new Connect, every
            // Register call queues its request again.
            m_dataCache.ClearAll();

            lock(m_syncRoot)
            {
                m_securitySymbols.Clear();
                m_tickSymbols.Clear();
                m_quoteSymbols.Clear();
            }

            try
            {
                m_serverFactory?.Close();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }

            // Nulling both makes the next TryConnectServer build a fresh factory and channel.
            m_serverFactory = null;
            m_server = null;
            m_isServerConnected = false;
        }
        public void NotifyConnected()
        {
            // The flag is set before the send. If the pipe is down now, StartServer sends
            // OnConnected after reconnecting.
            m_isTerminalConnected = true;
            try
            {
                if (m_isServerConnected)
                    m_server.OnConnected();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void NotifyDisconnected()
        {
            m_isTerminalConnected = false;
            try
            {
                if (m_isServerConnected)
                    m_server.OnDisconnected();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushSymbols(SymbolInfo[] symbols)
        {
            try
            {
                // The cache is replaced before forwarding, so FindSymbol sees the new list even if
                // the send fails. This push and PushAccounts do not check m_isServerConnected; any
                // failure, including a missing channel, goes to HandleError.
                m_dataCache.ReplaceSymbols(symbols);
                m_server.OnSymbols(symbols);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushAccounts(AccountInfo[] accounts)
        {
            try
            {
                m_server.OnAccounts(accounts);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushTick(MarketTick tick)
        {
            try
            {
                // Ticks, order books and security updates are forwarded only while connected, and
                // only for symbols registered through the matching Register method.
                if (m_isServerConnected && IsTicksRegistered(tick.SymbolId))
                    m_server.OnTick(tick);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushDom(DomData dom)
        {
            try
            {
                if (m_isServerConnected && IsQuotesRegistered(dom.SymbolId))
                    m_server.OnDom(dom);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushSecurity(SecurityInfo security)
        {
            try
            {
                if (m_isServerConnected && IsSecurityRegistered(security.SymbolId))
                    m_server.OnSecurity(security);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushTrade(Trade trade)
        {
            try
            {
                if (m_isServerConnected)
                    m_server.OnTrade(trade);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushOrder(Order order)
        {
            try
            {
                if (m_isServerConnected)
                    m_server.OnOrder(order);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        /// <summary>
        /// Stop orders; sent through OnOrder exactly like PushOrder.
        /// </summary>
        public void PushStopOrder(Order order)
        {
            try
            {
                if (m_isServerConnected)
                    m_server.OnOrder(order);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushPosition(Position position)
        {
            try
            {
                if (m_isServerConnected)
                    m_server.OnPosition(position);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushPortfolio(Portfolio portfolio)
        {
            try
            {
                if (m_isServerConnected)
                    m_server.OnPortfolio(portfolio);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void PushTransReply(TransReply reply)
        {
            try
            {
                if (m_isServerConnected)
                    m_server.OnTransReply(reply);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void RequestData()
        {
            // No payload. This queue is emptied by TakePendingRequests, which also hands on the
            // requests of SendTrans, RegisterQuotes, RegisterTicks and RegisterSecurity.
            m_dataCache.EnqueueRequest(new QuikEvent(QuikEvent.KindRequestData, null));
        }
        public void NotifyRequestDataFinish()
        {
            try
            {
                m_server.OnRequestDataFinish();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void RequestTicks(string symbolId)
        {
            // Runs on the thread pool so the caller does not wait on the pipe send.
            Task.Factory.StartNew(() => this.SendTicks(symbolId));
        }
        void SendTicks(string symbolId)
        {
            try
            {
                // GetSerializedTicks returns null when no tick has been encoded for the symbol,
                // and that null is sent as is.
                m_server.OnTicks(symbolId, m_dataCache.GetSerializedTicks(symbolId));
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }
        public void SendTrans(QuikTransaction transaction)
        {
            m_dataCache.EnqueueRequest(new QuikEvent(QuikEvent.KindSendTransaction, transaction));
        }
        public void RegisterSecurity(string symbolId)
        {
            lock (m_syncRoot)
            {
                if (m_securitySymbols.Contains(symbolId))
                    return;

                // A symbol not cached yet is not recorded, so a call after the symbol list
                // arrives queues its request.
                var symbol = FindSymbol(symbolId);
                if (symbol == null)
                    return;
                m_dataCache.EnqueueRequest(new QuikEvent(QuikEvent.KindRegisterSecurity, symbol));
                m_securitySymbols.Add(symbolId);
            }
        }
        public void UnRegisterSecurity(string symbolId)
        {
            lock (m_syncRoot)
            {
                if (m_securitySymbols.Contains(symbolId))
                {
                    m_securitySymbols.Remove(symbolId);
                }
            }
        }
        public bool IsSecurityRegistered(string symbolId)
        {
            lock (m_syncRoot) return m_securitySymbols.Contains(symbolId);
        }
        public void RegisterTicks(string symbolId)
        {
            lock (m_syncRoot)
            {
                if (m_tickSymbols.Contains(symbolId))
                    return;

                var symbol = FindSymbol(symbolId);
                if (symbol == null)
                    return;
                m_dataCache.EnqueueRequest(new QuikEvent(QuikEvent.KindRegisterTicks, symbol));
                m_tickSymbols.Add(symbolId);
            }
        }
        public void UnRegisterTicks(string symbolId)
        {
            lock (m_syncRoot)
            {
                if (m_tickSymbols.Contains(symbolId))
                {
                    m_tickSymbols.Remove(symbolId);
                }
            }
        }
        public bool IsTicksRegistered(string symbolId)
        {
            lock (m_syncRoot) return m_tickSymbols.Contains(symbolId);
        }
        public void RegisterQuotes(string symbolId)
        {
            lock (m_syncRoot)
            {
                if (m_quoteSymbols.Contains(symbolId))
                    return;

                var symbol = FindSymbol(symbolId);
                if (symbol == null)
                    return;
                m_dataCache.EnqueueRequest(new QuikEvent(QuikEvent.KindRegisterQuotes, symbol));
                m_quoteSymbols.Add(symbolId);
            }
        }
        public void UnRegisterQuotes(string symbolId)
        {
            lock (m_syncRoot)
            {
                if (m_quoteSymbols.Contains(symbolId))
                {
                    m_quoteSymbols.Remove(symbolId);
                }
            }
        }
        public bool IsQuotesRegistered(string symbolId)
        {
            lock (m_syncRoot) return m_quoteSymbols.Contains(symbolId);
        }
        public void CacheSymbol(SymbolInfo symbol)
        {
            m_dataCache.StorePriceStep(symbol);
        }
        public void CacheTick(MarketTick tick)
        {
            m_dataCache.ApplyTick(tick);
        }
        public SymbolInfo FindSymbol(string symbolId)
        {
            return m_dataCache.FindSymbol(symbolId);
        }
        public List<QuikEvent> TakePendingRequests()
        {
            return m_dataCache.DrainRequests();
        }
        static void HandleError(Exception ex)
        {
            // Communication errors are not logged because the ping loop detects the broken pipe
            // and rebuilds the channel.
            if (ex is CommunicationException)
                return;

            Logger.LogError(ex);
        }
    }
    /// <summary>
    /// There are three locks. m_symbols guards itself, m_requests guards itself, and m_syncRoot
    /// guards m_encoders and m_priceSteps. No method holds two at once, so there is no lock order to
    /// keep.
    /// </summary>
    internal sealed class QuikDataCache
    {
        public void StorePriceStep(SymbolInfo symbol)
        {
            lock(m_syncRoot)
            {
                // The first price step stored for a symbol wins. Later calls for the same id are
                // ignored until ClearAll.
                if (!m_priceSteps.ContainsKey(symbol.SymbolId))
                    m_priceSteps.Add(symbol.SymbolId, symbol.PriceStep);
            }
        }
        public void ReplaceSymbols(SymbolInfo[] symbols)
        {
            lock (m_symbols)
            {
                m_symbols.Clear();
                foreach (var symbol in symbols)
                {
                    // Duplicate ids keep the first entry. A null array throws here, after the old
                    // symbols were already cleared.
                    if (!m_symbols.ContainsKey(symbol.SymbolId))
                        m_symbols.Add(symbol.SymbolId, symbol);
                }
            }
        }
        public bool ApplyTick(MarketTick tick)
        {
            bool res = false;

            lock (m_syncRoot)
            {
                if (m_encoders.ContainsKey(tick.SymbolId))
                {
                    res = m_encoders[tick.SymbolId].AppendTick(tick);
                }
                else if (m_priceSteps.ContainsKey(tick.SymbolId))
                {
                    // The encoder is created on a symbol's first tick and seeded with the price step
                    // stored by StorePriceStep. A symbol with no stored step gets no encoder,
                    // so its ticks are dropped and false is returned.
                    m_encoders.Add(tick.SymbolId, new TickEncoder(m_priceSteps[tick.SymbolId]));
                    res = m_encoders[tick.SymbolId].AppendTick(tick);
                }
            }

            return res;
        }
        public void EnqueueRequest(QuikEvent request)
        {
            lock (m_requests)
                m_requests.Add(request);
        }
        public List<QuikEvent> DrainRequests()
        {
            lock (m_requests)
            {
                // Copy and clear happen under one lock, so a request enqueued concurrently lands
                // in exactly one drain, and enqueue order is kept.
                var res = m_requests.ToList();
                m_requests.Clear();
                return res;
            }
        }
        public SymbolInfo[] GetAllSymbols()
        {
            lock (m_symbols)
                return m_symbols.Values.ToArray();
        }
        public SymbolInfo FindSymbol(string symbolId)
        {
            lock (m_symbols)
                return m_symbols.ContainsKey(symbolId) ? m_symbols[symbolId] : null;
        }
        /// <summary>
        /// Returns null when no encoder exists for the symbol.
        /// </summary>
        public byte[] GetSerializedTicks(string symbolId)
        {
            lock (m_syncRoot)
                return m_encoders.ContainsKey(symbolId) ? m_encoders[symbolId].GetBytes() : null;
        }
        public void ClearAll()
        {
            lock (m_symbols) m_symbols.Clear();
            lock (m_requests) m_requests.Clear();
            lock (m_syncRoot)
            {
                m_encoders.Clear();
                m_priceSteps.Clear();
            }
        }
        readonly Dictionary<string, SymbolInfo> m_symbols = new Dictionary<string, SymbolInfo>();
        readonly Dictionary<string, TickEncoder> m_encoders = new Dictionary<string, TickEncoder>();
        readonly Dictionary<string, double> m_priceSteps = new Dictionary<string, double>();
        readonly List<QuikEvent> m_requests = new List<QuikEvent>();
        readonly object m_syncRoot = new object();
    }

    /// <summary>
    /// Name and Namespace are the wire contract that the far end of the pipe matches on. The C#
    /// type and property names can change freely, but these strings cannot. PriceStep has no
    /// DataMember, so it is never sent; inside this process it only seeds the tick encoder.
    /// </summary>
    [DataContract(Name = "QuikSymbol", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal class SymbolInfo
    {
        /// <summary>
        /// Id инструмента
        /// </summary>
        [DataMember(Name = "SymbolID")]
        public string SymbolId { get; set; }

        /// <summary>
        /// Код инструмента
        /// </summary>
        [DataMember(Name = "Code")]
        public string Code { get; set; }

        /// <summary>
        /// Код класса инструмента
        /// </summary>
        [DataMember(Name = "Class")]
        public string ClassCode { get; set; }

        /// <summary>
        /// Коэффициент корректировки цены инструмента
        /// </summary>
        public double PriceStep { get; set; }
    }

    /// <summary>
    /// Same rule as QuikSymbol: the Name strings must match the far end.
    /// </summary>
    [DataContract(Name = "QuikAccount", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class AccountInfo
    {
        /// <summary>
        /// Id счета
        /// </summary>
        [DataMember(Name = "AccountID")]
        public string AccountId { get; set; }

        /// <summary>
        /// Имя фирмы
        /// </summary>
        [DataMember(Name = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Классы инструментов (через ',')
        /// </summary>
        [DataMember(Name = "ClassCodes")]
        public string ClassCodes { get; set; }

        /// <summary>
        /// Все коды клиентов (через ',')
        /// </summary>
        [DataMember(Name = "ClientCodes")]
        public string ClientCodes { get; set; }
    }

    /// <summary>
    /// Represents a tick (deal) in main trade terminal format 
    /// Байтовое описание сделки(только для отправки обратно в клиент, нельзя изменять поля)
    /// </summary>
    [DataContract(Name = "QuikTick", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class MarketTick
    {
        /// <summary>
        /// Values for Side: 0 is a buy, 1 is a sell.
        /// </summary>
        public const int SideBuy = 0;
        public const int SideSell = 1;

        /// <summary>
        /// Идентификатор инструмента
        /// </summary>
        [DataMember(Name = "SymbolID")]
        public string SymbolId { get; set; }

        /// <summary>
        /// Дата и время заключения сделки
        /// </summary>
        [DataMember(Name = "Time")]
        public DateTime Time { get; set; }

        /// <summary>
        /// Цена сделки
        /// </summary>
        [DataMember(Name = "Price")]
        public double Price { get; set; }

        /// <summary>
        /// Количество лотов сделки
        /// </summary>
        [DataMember(Name = "Size")]
        public int Size { get; set; }

        /// <summary>
        /// Направления сделки: "Side == 0" сделка на покупку, "Side == 1" - сделка на продажу 
        /// </summary>
        [DataMember(Name = "Side")]
        public int Side { get; set; }

        /// <summary>
        /// Открытый интерес
        /// </summary>
        [DataMember(Name = "OpenInt")]
        public int OpenInterest { get; set; }
    }

    [DataContract(Name = "QuikDom", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class DomData
    {
        /// <summary>
        /// Идентификатор инструмента
        /// </summary>
        [DataMember(Name = "SymbolID")]
        public string SymbolId { get; set; }
        
        /// <summary>
        /// Заявки
        /// </summary>
        [DataMember(Name = "Quotes")]
        public List<QuoteLevel> Quotes { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors, so a deserialized DomData has Quotes
        /// only if the message carried it. This default covers instances built in code.
        /// </summary>
        public DomData()
        {
            Quotes = new List<QuoteLevel>();
        }
    }

    /// <summary>
    /// One level of an order book: Side 0 is a bid, 1 an offer.
    /// </summary>
    [DataContract(Name = "QuikQuote", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class QuoteLevel
    {
        [DataMember(Name = "Price")]
        public double Price { get; set; }

        [DataMember(Name = "Size")]
        public int Size { get; set; }

        [DataMember(Name = "Side")]
        public int Side { get; set; }
    }

    /// <summary>
    /// AuxiliaryValue1 and AuxiliaryValue2 are marked IgnoreDataMember and never cross the pipe.
    /// </summary>
    [DataContract(Name = "QuikSecurity", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal class SecurityInfo
    {
        /// <summary>
        /// Идентификатор инструмента
        /// </summary>
        [DataMember(Name = "SymbolID")]
        public string SymbolId { get; set; }

        /// <summary>
        /// Состояние торгов
        /// </summary>
        [DataMember(Name = "TradingStatus")]
        public double TradingStatus { get; set; }

        /// <summary>
        /// Лучшая цена спроса
        /// </summary>
        [DataMember(Name = "BidPrice")]
        public double BidPrice { get; set; }

        /// <summary>
        /// Количество на лучшую цену спроса
        /// </summary>
        [DataMember(Name = "BidSize")]
        public int BidSize { get; set; }

        /// <summary>
        /// Суммарный спрос
        /// </summary>
        [DataMember(Name = "BidDepthT")]
        public long BidDepthTotal { get; set; }
        
        /// <summary>
        /// Количество заявок на покупку
        /// </summary>
        [DataMember(Name = "NumBids")]
        public long NumBids { get; set; }

        /// <summary>
        /// Лучшая цена предложения цены
        /// </summary>
        [DataMember(Name = "AskPrice")]
        public double AskPrice { get; set; }

        /// <summary>
        /// Количество на лучшую цену предложения
        /// </summary>
        [DataMember(Name = "AskSize")]
        public int AskSize { get; set; }

        /// <summary>
        /// Суммарное предложение
        /// </summary>
        [DataMember(Name = "OfferDepthT")]
        public long OfferDepthTotal { get; set; }

        /// <summary>
        /// Количество заявок на продажу
        /// </summary>
        [DataMember(Name = "NumOffers")]
        public long NumOffers { get; set; }

        /// <summary>
        /// Цена последней сделки
        /// </summary>
        [DataMember(Name = "LastPrice")]
        public double LastPrice { get; set; }

        /// <summary>
        /// Объем последней сделки
        /// </summary>
        [DataMember(Name = "LastSize")]
        public int LastSize { get; set; }

        /// <summary>
        /// Время последней сделки
        /// </summary>
        [DataMember(Name = "LastTime")]
        public DateTime LastTime { get; set; }

        /// <summary>
        /// Максимальная цена за день
        /// </summary>
        [DataMember(Name = "HighPrice")]
        public double HighPrice { get; set; }

        /// <summary>
        /// Минимальная цена за день
        /// </summary>
        [DataMember(Name = "LowPrice")]
        public double LowPrice { get; set; }

        /// <summary>
        /// Цена открытия
        /// </summary>
        [DataMember(Name = "OpenPrice")]
        public double OpenPrice { get; set; }

        /// <summary>
        /// Цена закрытия за предыдущий день
        /// </summary>
        [DataMember(Name = "ClosePrice")]
        public double ClosePrice { get; set; }

        /// <summary>
        /// Объем торгов
        /// </summary>
        [DataMember(Name = "Volume")]
        public long Volume { get; set; }

        /// <summary>
        /// Количество сделок
        /// </summary>
        [DataMember(Name = "Trades")]
        public long Trades { get; set; }

        /// <summary>
        /// Объем торгов в денежном выражении
        /// </summary>
        [DataMember(Name = "Value")]
        public long Value { get; set; }

        /// <summary>
        /// Открытый интерес
        /// </summary>
        [DataMember(Name = "OpenInt")]
        public long OpenInterest { get; set; }

        /// <summary>
        /// Максимальная цена по лимиту
        /// </summary>
        [DataMember(Name = "PriceMax")]
        public double PriceMax { get; set; }

        /// <summary>
        /// Минимальная цена по лимиту
        /// </summary>
        [DataMember(Name = "PriceMin")]
        public double PriceMin { get; set; }

        /// <summary>
        /// Гарантийное обеспечение покупателя
        /// </summary>
        [DataMember(Name = "BuyGo")]
        public double BuyGo { get; set; }

        /// <summary>
        /// Гарантийное обеспечение продавца
        /// </summary>
        [DataMember(Name = "SellGo")]
        public double SellGo { get; set; }

        /// <summary>
        /// Опцион: волатильность за день
        /// </summary>
        [DataMember(Name = "Volatility")]
        public double Volatility { get; set; }

        /// <summary>
        /// Опцион: теоретическая цена
        /// </summary>
        [DataMember(Name = "TheoreticalPrice")]
        public double TheoreticalPrice { get; set; }

        /// <summary>
        /// Изменение последей сделки относительно предыдущей
        /// </summary>
        [DataMember(Name = "Change")]
        public double Change { get; set; }

        /// <summary>
        /// Изменение последей сделки относительно предыдущей
        /// </summary>
        [DataMember(Name = "NetChange")]
        public double NetChange { get; set; }
        
        /// <summary>
        /// Дополнительное поле биржи в деньгах
        /// </summary>
        [IgnoreDataMember]
        internal double AuxiliaryValue1 { get; set; }

        /// <summary>
        /// Дополнительное поле биржи в пп
        /// </summary>
        [IgnoreDataMember]
        internal double AuxiliaryValue2 { get; set; }
    }
}
