/*
 * Relays market and trading data to a service at a local named-pipe endpoint over a duplex WCF
 * channel, and queues that side's requests for the terminal side to poll. Start records the
 * session and launches a background loop that pings once a second; when a ping fails, Connect
 * rebuilds the factory and channel and StartSession replays the session name and connection state.
 * The On* forwarders send to the channel only while the cached isAlive flag is set. Ticks, quotes
 * and security data also need a symbol registered through the matching Register* method. Requests
 * go into a QuikDataStore and are drained by TakeRequests, and Stop tears everything down and
 * clears the store and the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using Quik.Models;

namespace Quik.Bridge
{
    internal sealed class QuikBridge : QuikCallbackBase, IDisposable
    {
        /// <summary>
        /// The shared instance set by CreateInstance; the public setter also lets callers replace
        /// or clear it.
        /// </summary>
        private static QuikBridge instance;

        /// <summary>
        /// The proxy from channelFactory is null until Connect runs. It is reset to null when a
        /// ping throws or Stop runs, so the next Connect creates a fresh one.
        /// </summary>
        private IQuikService channel;

        /// <summary>
        /// Passed to channel.Start on every reconnection, so a rebuilt channel reports the same
        /// session name.
        /// </summary>
        private string sessionName;

        /// <summary>
        /// The terminal's connection state is kept apart from the pipe state so StartSession can
        /// replay OnConnected after a reconnect.
        /// </summary>
        private bool isConnected;

        private bool isStopped;

        private bool isAlive;

        /// <summary>
        /// A generation counter: each Start increments it, and a running loop exits once its
        /// captured value no longer matches. For example, two Start calls make loop 1 see loopId 2
        /// and end after its current sleep.
        /// </summary>
        private int loopId;

        /// <summary>
        /// Created with this object as the callback instance, so calls made by the service arrive
        /// on this object's callback methods. It is reused across reconnects until an
        /// ObjectDisposedException or Stop drops it.
        /// </summary>
        private DuplexChannelFactory<IQuikService> channelFactory;

        public static QuikBridge Instance { get => instance; set => instance = value; }

        private readonly QuikDataStore dataStore = new QuikDataStore();

        /// <summary>
        /// Three sets of symbol ids act as subscription filters for the forwarders. They are all
        /// guarded by subscriptionLock, so each Register check-then-add is atomic.
        /// </summary>
        private readonly HashSet<string> securitySubscriptions = new HashSet<string>();

        private readonly HashSet<string> tickSubscriptions = new HashSet<string>();

        private readonly HashSet<string> quoteSubscriptions = new HashSet<string>();

        private readonly object subscriptionLock = new object();

        /// <summary>
        /// Starting stopped means no loop runs and nothing reconnects before the first Start.
        /// </summary>
        public QuikBridge()
        {
            this.isStopped = true;
        }

        public static void CreateInstance()
        {
            // Creates the shared instance only if none exists, so a second call keeps the first
            // instance.
            if (Instance == null)
            {
                Instance = new QuikBridge();
            }
        }

        /// <summary>
        /// Pings once a second and reconnects whenever the ping fails, until Stop sets isStopped or
        /// a later Start begins another loop.
        /// </summary>
        private void RunConnectionLoop(int loop)
        {
            while (!this.isStopped && loop == this.loopId)
            {
                if (!this.CheckAlive())
                {
                    // Reconnects only when the ping fails; a healthy channel is left untouched.
                    this.Connect();
                }
                // The one-second pause sets the reconnect rate and bounds how late Stop or a newer
                // Start is noticed.
                System.Threading.Thread.Sleep(1000);
            }
        }

        private void Connect()
        {
            try
            {
                if (channelFactory == null)
                {
                    // Transport security is off, and both size limits are raised to int.MaxValue
                    // so large payloads, such as symbol lists or tick byte arrays, are not
                    // rejected by WCF's default quotas.
                    channelFactory = new DuplexChannelFactory<IQuikService>(this, new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue }, new EndpointAddress("net.pipe://localhost/SelreNiaPipeQuik"));
                }
                if (channel == null)
                {
                    // A WCF channel opens implicitly on its first call, which here is the Ping
                    // inside CheckAlive.
                    channel = channelFactory.CreateChannel();
                }
                // This second ping both confirms the new channel and refreshes isAlive, which
                // StartSession checks before calling the service.
                if (this.CheckAlive())
                {
                    this.StartSession();
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed factory cannot create channels, so the factory and channel are
                // aborted and dropped, letting the next loop pass build both anew.
                channelFactory?.Abort();
                channelFactory = null;

                (channel as IClientChannel)?.Abort();
                channel = null;
            }
            catch (Exception ex)
            {
                // Other errors are logged and the loop simply retries on its next pass.
                LogError(ex);
            }
        }

        private bool CheckAlive()
        {
            bool alive;
            try
            {
                // A null channel counts as not alive without calling the service.
                alive = (channel != null) && channel.Ping();
            }
            catch (Exception ex)
            {
                (this.channel as IClientChannel)?.Abort();
                // Dropping the failed proxy forces Connect to create a new channel instead of
                // reusing it.
                this.channel = null;
                alive = false;
                LogError(ex);
            }
            // isAlive is the cached result the On* forwarders rely on; it is refreshed here and
            // cleared by Stop, so it can lag the real channel state by up to a second.
            this.isAlive = alive;
            return alive;
        }

        private void StartSession()
        {
            try
            {
                if (!this.isAlive) return;
                // The session is started first; the connection state is then replayed only if the
                // terminal is already connected.
                this.channel.Start(this.sessionName);
                if (this.isConnected)
                {
                    this.channel.OnConnected();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Only the loop and the factory are stopped here. Stop is what also clears the store and
        /// subscriptions and resets the channel fields.
        /// </summary>
        public void Dispose()
        {
            this.isStopped = true;
            channelFactory?.Close();
        }

        /// <summary>
        /// An empty name is ignored and no loop starts; each call with a name starts another loop
        /// task, which ends the one before.
        /// </summary>
        public void Start(string name, bool connected)
        {
            if (string.IsNullOrEmpty(name)) return;
            this.sessionName = name;
            this.isConnected = connected;
            this.isStopped = false;
            // The id is taken before the task starts, so the lambda carries this run's generation.
            int loop = ++this.loopId;
            Task.Factory.StartNew(() => this.RunConnectionLoop(loop));
        }

        public void Stop()
        {
            // Set first so the loop stops reconnecting while teardown is in progress.
            this.isStopped = true;
            try
            {
                if (this.isAlive)
                {
                    this.channel.Stop();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            // Clearing subscriptions lets later Register* calls queue fresh requests to the
            // terminal side.
            this.dataStore.Clear();
            lock (this.subscriptionLock)
            {
                this.securitySubscriptions.Clear();
                this.tickSubscriptions.Clear();
                this.quoteSubscriptions.Clear();
            }
            try
            {
                this.channelFactory?.Close();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            // Nulling both fields makes the next Start and Connect build a new factory and
            // channel.
            this.channelFactory = null;
            this.channel = null;
            this.isAlive = false;
        }

        public void OnConnected()
        {
            // The state is stored even when the channel is down, so StartSession can replay it
            // after reconnecting.
            this.isConnected = true;
            try
            {
                if (this.isAlive)
                {
                    this.channel.OnConnected();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnDisconnected()
        {
            // StartSession replays only OnConnected, so after a reconnect a disconnected state is
            // shown simply by no OnConnected arriving.
            this.isConnected = false;
            try
            {
                if (this.isAlive)
                {
                    this.channel.OnDisconnected();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnSymbols(QuikSymbol[] symbols)
        {
            try
            {
                // Symbols are cached before forwarding, so GetSymbol and the Register* methods
                // work even if the channel call fails. There is no isAlive check here, and any
                // failure is logged.
                this.dataStore.SetSymbols(symbols);
                this.channel.OnSymbols(symbols);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnAccounts(QuikAccount[] accounts)
        {
            try
            {
                // Accounts are forwarded without caching and without the isAlive check; failures
                // are logged.
                this.channel.OnAccounts(accounts);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnTick(QuikTick tick)
        {
            try
            {
                // A tick is dropped unless the pipe is alive and its symbol was registered through
                // RegisterTicks.
                if (this.isAlive && this.IsTicksRegistered(tick.SymbolId))
                {
                    this.channel.OnTick(tick);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnDom(QuikDom dom)
        {
            try
            {
                // The book goes out only for symbols registered through RegisterQuotes.
                if (this.isAlive && IsQuotesRegistered(dom.SymbolId))
                {
                    this.channel.OnDom(dom);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnSecurity(SecurityInfo security)
        {
            try
            {
                if (this.isAlive && this.IsSecurityRegistered(security.SymbolId))
                {
                    this.channel.OnSecurity(security);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnTrade(Trade trade)
        {
            try
            {
                if (this.isAlive)
                {
                    this.channel.OnTrade(trade);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnOrder(Order order)
        {
            try
            {
                if (this.isAlive)
                {
                    this.channel.OnOrder(order);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnStopOrder(Order order)
        {
            try
            {
                if (this.isAlive)
                {
                    // Stop orders go through the same OnOrder call as ordinary orders.
                    this.channel.OnOrder(order);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnPosition(Position position)
        {
            try
            {
                if (this.isAlive)
                {
                    this.channel.OnPosition(position);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnPortfolio(Portfolio portfolio)
        {
            try
            {
                if (this.isAlive)
                {
                    this.channel.OnPortfolio(portfolio);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OnTransReply(TransReply reply)
        {
            try
            {
                if (this.isAlive)
                {
                    this.channel.OnTransReply(reply);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void RequestData()
        {
            // Queued for the terminal side to pick up through TakeRequests.
            this.dataStore.AddRequest(new QuikEvent(QuikEvent.KindRequestData, null));
        }

        public void OnRequestDataFinish()
        {
            try
            {
                // Sent without the isAlive check; a null or broken channel ends up in LogError.
                this.channel.OnRequestDataFinish();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void RequestTicks(string symbolId)
        {
            // Runs on a task so the caller returns before the encoded history is sent back over
            // the channel.
            Task.Factory.StartNew(() => this.SendTicks(symbolId));
        }

        private void SendTicks(string symbolId)
        {
            try
            {
                // GetTicks returns null for a symbol with no history, and that null is passed
                // through unchanged.
                this.channel.OnTicks(symbolId, this.dataStore.GetTicks(symbolId));
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void SendTrans(QuikTransaction transaction)
        {
                // The transaction is not sent directly but queued for the terminal side to collect
                // through TakeRequests.
                this.dataStore.AddRequest(new QuikEvent(QuikEvent.KindSendTransaction, transaction));
        }

        /// <summary>
        /// The first registration queues a request for the terminal; repeats are ignored. An unknown
        /// symbol queues nothing and is not recorded, so a later call can queue it.
        /// </summary>
        public void RegisterSecurity(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                if (this.securitySubscriptions.Contains(symbolId)) return;
                QuikSymbol symbol = this.GetSymbol(symbolId);
                if (symbol != null)
                {
                    this.dataStore.AddRequest(new QuikEvent(QuikEvent.KindRegisterSecurity, symbol));
                    this.securitySubscriptions.Add(symbolId);
                }
            }
        }

        /// <summary>
        /// This removes only the local record and queues nothing for the terminal side. OnSecurity
        /// then stops forwarding that symbol, and a later RegisterSecurity queues a new request.
        /// </summary>
        public void UnRegisterSecurity(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                if (this.securitySubscriptions.Contains(symbolId))
                {
                    this.securitySubscriptions.Remove(symbolId);
                }
            }
        }

        public bool IsSecurityRegistered(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                return this.securitySubscriptions.Contains(symbolId);
            }
        }

        /// <summary>
        /// This follows RegisterSecurity: the first call for a known symbol queues a request, and
        /// repeat or unknown calls do nothing.
        /// </summary>
        public void RegisterTicks(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                if (this.tickSubscriptions.Contains(symbolId)) return;
                QuikSymbol symbol = this.GetSymbol(symbolId);
                if (symbol != null)
                {
                    this.dataStore.AddRequest(new QuikEvent(QuikEvent.KindRegisterTicks, symbol));
                    this.tickSubscriptions.Add(symbolId);
                }
            }
        }

        /// <summary>
        /// This removes only the filter entry, so OnTick stops forwarding but the terminal side is
        /// not told.
        /// </summary>
        public void UnRegisterTicks(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                if (this.tickSubscriptions.Contains(symbolId))
                {
                    this.tickSubscriptions.Remove(symbolId);
                }
            }
        }

        public bool IsTicksRegistered(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                return this.tickSubscriptions.Contains(symbolId);
            }
        }

        /// <summary>
        /// The first call for a known symbol queues a quotes request and records it. Repeat calls
        /// are ignored, and unknown symbols are not recorded.
        /// </summary>
        public void RegisterQuotes(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                if (this.quoteSubscriptions.Contains(symbolId)) return;
                QuikSymbol symbol = this.GetSymbol(symbolId);
                if (symbol != null)
                {
                    this.dataStore.AddRequest(new QuikEvent(QuikEvent.KindRegisterQuotes, symbol));
                    this.quoteSubscriptions.Add(symbolId);
                }
            }
        }

        public void UnRegisterQuotes(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                if (this.quoteSubscriptions.Contains(symbolId))
                {
                    this.quoteSubscriptions.Remove(symbolId);
                }
            }
        }

        public bool IsQuotesRegistered(string symbolId)
        {
            lock (this.subscriptionLock)
            {
                return this.quoteSubscriptions.Contains(symbolId);
            }
        }

        public void AddPriceStep(QuikSymbol symbol)
        {
            // The first price step per symbol wins; AddTick cannot start a history until one is
            // stored.
            this.dataStore.AddPriceStep(symbol);
        }

        public void AddTick(QuikTick tick)
        {
            // Ticks for a symbol without a stored price step are silently dropped by the store.
            this.dataStore.AddTick(tick);
        }

        public QuikSymbol GetSymbol(string symbolId)
        {
            return this.dataStore.GetSymbol(symbolId);
        }

        public List<QuikEvent> TakeRequests()
        {
            // Returns and empties the queue, so each request is handed out once.
            return this.dataStore.TakeRequests();
        }

        private static void LogError(Exception ex)
        {
            // All CommunicationException types, which include CommunicationObjectFaultedException,
            // are dropped without logging, because they arise whenever the pipe is down.
            if (ex is CommunicationObjectFaultedException || ex is CommunicationException) return;
            Logger.LogError(ex);
        }
    }
}
