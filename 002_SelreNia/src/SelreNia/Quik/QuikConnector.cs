/*
 * Bridges callbacks arriving on IQuikCallback to a service reached over a local named pipe. Start
 * records the terminal and launches ConnectionLoop on a pool task, which pings through
 * CheckConnection once a second and calls Connect to rebuild the channel and replay Start and
 * OnConnected when the ping fails. CheckConnection stores its result in isServiceAlive, which
 * gates most forwarding callbacks, while three registration sets filter ticks, order books and
 * security updates per symbol. Outgoing requests such as transactions and subscriptions are queued
 * in QuikDataStorage and handed out by TakeCommands, and Stop clears that storage, the sets and
 * the channel.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace SelreNia.Quik
{
    /// <summary>
    /// Provides connection service for SelreNia
    /// </summary>
    internal sealed class QuikConnector : IQuikCallback, IDisposable
    {
        #region Private fields
        /// <summary>
        /// Holds symbols, price steps, tick histories and the outgoing command queue for the whole
        /// session, and is emptied only by Stop.
        /// </summary>
        private readonly QuikDataStorage storage = new QuikDataStorage();
        /// <summary>
        /// Each set holds the symbol ids that already have a subscription command queued. Callbacks
        /// on other threads read them while registration writes them, so registrationLock guards
        /// all three.
        /// </summary>
        private readonly HashSet<string> registeredSecurities = new HashSet<string>();
        private readonly HashSet<string> registeredTicks = new HashSet<string>();
        private readonly HashSet<string> registeredQuotes = new HashSet<string>();
        private readonly object registrationLock = new object();

        /// <summary>
        /// CreateInstance assigns this only while it is null, so repeated calls keep the first
        /// connector.
        /// </summary>
        private static QuikConnector instance;
        private IQuikService service;
        private string terminal;
        private bool isTerminalConnected = false;
        private bool stopRequested;
        private bool isServiceAlive;
        /// <summary>
        /// Start increments this and hands the new value to its loop. A loop whose captured value
        /// no longer matches exits at its next check, so after a second Start only the newest loop
        /// keeps running.
        /// </summary>
        private int loopId;
        /// <summary>
        /// Built lazily in Connect with this object as the callback instance, so the service's
        /// calls arrive on the IQuikCallback methods of this class.
        /// </summary>
        private DuplexChannelFactory<IQuikService> channelFactory;
        #endregion

        public static QuikConnector Instance
        {
            get { return instance; }
            set { instance = value; }
        }

        #region Ctor and Public Methods
        /// <summary>
        /// The connector starts in the stopped state; only Start clears this flag and launches the
        /// reconnect loop.
        /// </summary>
        public QuikConnector()
        {
            stopRequested = true;
        }

        public static void CreateInstance()
        {
            if (Instance == null)
            {
                Instance = new QuikConnector();
            }
        }

        /// <summary>
        /// Runs on a pool task until Stop sets stopRequested or a later Start begins another loop.
        /// Each pass pings the service and rebuilds the channel when the ping fails, so a restarted
        /// platform is picked up within about one second.
        /// </summary>
        private void ConnectionLoop(int loop)
        {
            while (!stopRequested && loop == loopId)
            {
                if (!CheckConnection())
                {
                    Connect();
                }
                Thread.Sleep(1000); // check connection every 1 second
            }
        }

        private void Connect()
        {
            try
            {
                // The factory is reused across reconnects and is rebuilt only after an
                // ObjectDisposedException or after Stop has set it to null.
                if (channelFactory == null)
                {
                    // The pipe binding uses no security, and both size limits are raised to
                    // int.MaxValue so that large payloads, such as a full symbol list or the byte
                    // array from GetTicks, are not rejected by the default message size limit.
                    channelFactory = new DuplexChannelFactory<IQuikService>(this,
                        new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue },
                        new EndpointAddress("net.pipe://localhost/SelreNiaPipeQuik"));
                }

                if (service == null)
                {
                    service = channelFactory.CreateChannel();
                }

                // A new channel must answer a ping before StartService runs. If the ping fails,
                // nothing more happens until the loop's next pass retries.
                if (CheckConnection())
                {
                    StartService();
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed factory or channel cannot be reused, so both are aborted and set to
                // null, and the next loop pass creates new ones.
                channelFactory?.Abort();
                channelFactory = null;
                (service as IClientChannel)?.Abort();
                service = null;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private bool CheckConnection()
        {
            bool ret;
            try
            {
                // A null service counts as disconnected without an exception being thrown.
                ret = service != null && service.Ping();
            }
            catch (Exception ex)
            {
                (service as IClientChannel)?.Abort();
                service = null;
                ret = false;
                HandleException(ex);
            }

            // This is rewritten on every ping. While it is false, the guarded callbacks drop their
            // data instead of forwarding it.
            isServiceAlive = ret;

            return ret;
        }

        private void StartService()
        {
            try
            {
                if (!isServiceAlive)
                {
                    return;
                }

                // Start is sent first. OnConnected is then replayed if the terminal reported a
                // connection earlier, from Start or OnConnected, so a service reached late still
                // learns the terminal's state.
                service.Start(terminal);
                if (isTerminalConnected)
                {
                    service.OnConnected();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void Dispose()
        {
            // Unlike Stop, this sends no Stop to the service and leaves the storage and
            // registration sets intact. The loop ends at its next check.
            stopRequested = true;
            channelFactory?.Close();
        }
        #endregion

        #region IQuikCallback realization

        /// <summary>
        /// Initialize connection asynchroniously
        /// </summary>
        /// <param name="terminalName">Terminal identifier passed to the service</param>
        /// <param name="connected">Whether the terminal is connected</param>
        public void Start(string terminalName, bool connected)
        {
            // A null or empty terminal name changes nothing and starts no loop.
            if (string.IsNullOrEmpty(terminalName))
            {
                return;
            }

            terminal = terminalName;
            isTerminalConnected = connected;
            stopRequested = false;
            // For example, with loopId at 0 the first Start runs loop 1. A second Start raises
            // loopId to 2, and loop 1 exits when it next compares.
            var loop = ++loopId;
            Task.Factory.StartNew(() => ConnectionLoop(loop));
        }

        /// <summary>
        /// Stop all working processes and reset temporary data
        /// </summary>
        public void Stop()
        {
            stopRequested = true;   // stop thread

            try
            {
                // Stop is sent only if the last ping succeeded, so a dead channel is not called.
                if (isServiceAlive)
                {
                    service.Stop();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            // Clearing the storage also drops any commands that TakeCommands has not yet returned.
            storage.Clear();

            // With the sets emptied, every Register call after a restart queues its subscription
            // command again.
            lock (registrationLock)
            {
                registeredSecurities.Clear();
                registeredTicks.Clear();
                registeredQuotes.Clear();
            }

            try
            {
                channelFactory?.Close();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            // With everything set to null, the next Start's Connect builds a new factory and
            // channel. Forwarding stays off until a ping succeeds.
            channelFactory = null;
            service = null;
            isServiceAlive = false;
        }

        public void OnConnected()
        {
            // The flag is set even when the service is unreachable, so StartService can replay
            // OnConnected after reconnecting.
            isTerminalConnected = true;
            try
            {
                if (isServiceAlive)
                {
                    service.OnConnected();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnDisconnected()
        {
            // Clearing the flag keeps a later reconnect from replaying OnConnected.
            isTerminalConnected = false;

            try
            {
                if (isServiceAlive)
                {
                    service.OnDisconnected();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnSymbols(QuikSymbol[] symbols)
        {
            try
            {
                // The symbols are stored before they are forwarded, so GetSymbol, and through it
                // the Register methods, can find them. Each call replaces the whole previous list.
                storage.SetSymbols(symbols);
                service.OnSymbols(symbols);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnAccounts(QuikAccount[] accounts)
        {
            try
            {
                service.OnAccounts(accounts);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnTick(QuikTick tick)
        {
            try
            {
                // A tick goes out only for ids added by RegisterTicks, and only while the last
                // ping succeeded.
                if (isServiceAlive && IsTicksRegistered(tick.SymbolId))
                {
                    service.OnTick(tick);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnDom(QuikDom dom)
        {
            try
            {
                // An order book goes out only for ids added by RegisterQuotes.
                if (isServiceAlive && IsQuotesRegistered(dom.SymbolId))
                {
                    service.OnDom(dom);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnSecurity(QuikSecurity security)
        {
            try
            {
                // A security update goes out only for ids added by RegisterSecurity.
                if (isServiceAlive && IsSecurityRegistered(security.SymbolId))
                {
                    service.OnSecurity(security);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnTrade(QuikTrade trade)
        {
            try
            {
                if (isServiceAlive)
                {
                    service.OnTrade(trade);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnOrder(QuikOrder order)
        {
            try
            {
                if (isServiceAlive)
                {
                    service.OnOrder(order);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnStopOrder(QuikOrder order)
        {
            try
            {
                if (isServiceAlive)
                {
                    service.OnOrder(order);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnPosition(QuikPosition position)
        {
            try
            {
                if (isServiceAlive)
                {
                    service.OnPosition(position);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnPortfolio(QuikPortfolio portfolio)
        {
            try
            {
                if (isServiceAlive)
                {
                    service.OnPortfolio(portfolio);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void OnTransReply(QuikTransReply reply)
        {
            try
            {
                if (isServiceAlive)
                {
                    service.OnTransReply(reply);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void RequestData()
        {
            // The request is only queued and carries no payload. Nothing is sent until
            // TakeCommands returns it.
            storage.AddCommand(new QuikCommand(5, null));
        }

        public void OnRequestDataFinish()
        {
            try
            {
                service.OnRequestDataFinish();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void RequestTicks(string symbolId)
        {
            // SendTicks runs on a pool task, so this call returns without waiting for
            // serialization or the service call.
            Task.Factory.StartNew(() => SendTicks(symbolId));
        }

        private void SendTicks(string symbolId)
        {
            try
            {
                // When the storage holds no history for the id, GetTicks returns null and that
                // null is passed on.
                service.OnTicks(symbolId, storage.GetTicks(symbolId));
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void SendTrans(QuikTransaction transaction)
        {
            // Commands keep their arrival order, because TakeCommands returns a copy of a List
            // filled in AddCommand order.
            storage.AddCommand(new QuikCommand(1, transaction));
        }

        /// <summary>
        /// A symbol not yet known is not marked registered and queues no subscription command, so a
        /// call after the symbol list arrives queues one.
        /// </summary>
        public void RegisterSecurity(string symbolId)
        {
            // The lock covers the check, the symbol lookup, the enqueue and the add, so two
            // concurrent calls for the same id queue only one command.
            lock (registrationLock)
            {
                if (registeredSecurities.Contains(symbolId))
                {
                    return;
                }

                var security = GetSymbol(symbolId);
                if (security != null)
                {
                    storage.AddCommand(new QuikCommand(4, security));
                    registeredSecurities.Add(symbolId);
                }
            }
        }

        public void UnRegisterSecurity(string symbolId)
        {
            lock (registrationLock)
            {
                // Only the set entry is removed and no command is queued, so the only effect is
                // that OnSecurity stops forwarding for this id. Registering the id again queues a
                // new command.
                if (registeredSecurities.Contains(symbolId))
                {
                    registeredSecurities.Remove(symbolId);
                }
            }
        }

        public bool IsSecurityRegistered(string symbolId)
        {
            lock (registrationLock)
            {
                return registeredSecurities.Contains(symbolId);
            }
        }

        public void RegisterTicks(string symbolId)
        {
            lock (registrationLock)
            {
                if (registeredTicks.Contains(symbolId))
                {
                    return;
                }

                // The same rule applies as for securities: an id missing from the symbol list is
                // neither queued nor marked, so a later call can still succeed.
                var security = GetSymbol(symbolId);
                if (security != null)
                {
                    storage.AddCommand(new QuikCommand(3, security));
                    registeredTicks.Add(symbolId);
                }
            }
        }

        public void UnRegisterTicks(string symbolId)
        {
            lock (registrationLock)
            {
                if (registeredTicks.Contains(symbolId))
                {
                    registeredTicks.Remove(symbolId);
                }
            }
        }

        public bool IsTicksRegistered(string symbolId)
        {
            lock (registrationLock)
            {
                return registeredTicks.Contains(symbolId);
            }
        }

        public void RegisterQuotes(string symbolId)
        {
            lock (registrationLock)
            {
                if (registeredQuotes.Contains(symbolId))
                {
                    return;
                }

                // This follows the same pattern as the other registrations, and the resulting set
                // is what filters OnDom.
                var security = GetSymbol(symbolId);
                if (security != null)
                {
                    storage.AddCommand(new QuikCommand(2, security));
                    registeredQuotes.Add(symbolId);
                }
            }
        }
        public void UnRegisterQuotes(string symbolId)
        {
            lock (registrationLock)
            {
                if (registeredQuotes.Contains(symbolId))
                {
                    registeredQuotes.Remove(symbolId);
                }
            }
        }

        public bool IsQuotesRegistered(string symbolId)
        {
            lock (registrationLock)
            {
                return registeredQuotes.Contains(symbolId);
            }
        }

        public void RegisterPriceStep(QuikSymbol symbol)
        {
            // A price step must be registered before ticks for the symbol are kept, because the
            // storage drops ticks for ids that have no step. Only the first step for an id is
            // kept.
            storage.AddPriceStep(symbol);
        }

        public void AddTick(QuikTick tick)
        {
            // The storage's result, which reports whether the tick was added, is discarded.
            storage.AddTick(tick);
        }

        public QuikSymbol GetSymbol(string symbolId)
        {
            // Returns null when the symbol list has not arrived yet or does not contain the id.
            return storage.GetSymbol(symbolId);
        }

        public List<QuikCommand> TakeCommands()
        {
            // The queue is copied and emptied in one locked step, so each command is returned
            // exactly once.
            return storage.TakeCommands();
        }

        private static void HandleException(Exception ex)
        {
            // Pipe failures, meaning CommunicationException and its faulted subclass, are not
            // logged. A service that is down therefore adds no log entry on each one-second retry,
            // and any other exception goes to Logger.Error.
            if (ex is CommunicationObjectFaultedException || ex is CommunicationException)
            {
                return;
            }

            Logger.Error(ex);
        }

        #endregion
    }
}
