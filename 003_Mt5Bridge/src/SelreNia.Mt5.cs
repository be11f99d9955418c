/*
 * Holds the market and account data that passes between the two ends of a duplex service channel,
 * and packs each symbol's tick stream into a compact byte log. StateStore keeps symbols, accounts,
 * trades, orders and positions in locked dictionaries, and it queues trade requests and
 * subscriptions until the Pop methods poll them; the Pop methods return null when their queue is
 * empty. A symbol's ticks only become bytes after AddSymbol has recorded its contract size.
 * AddTick then creates a DeltaEncoder for that symbol on first use and appends one record per
 * accepted tick, and GetTicks returns everything written so far. The service contracts at the end
 * declare the calls each side of the channel can make.
 */
namespace Mt5Bridge {
    
    
    /// <summary>
    /// The contract name and namespace, not the class name, identify this type to the serializer,
    /// so both peers must agree on that pair. Renaming the class itself does not change what goes
    /// over the wire.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="Mt5Security", Namespace="http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    internal class Security {
        
        private bool forex;
        
        private string symbol;
        
        private double bidPrice;
        
        private long bidSize;
        
        private long bidDepthTotal;
        
        private long bidCount;
        
        private double askPrice;
        
        private long askSize;
        
        private long askDepthTotal;
        
        private long askCount;
        
        private double lastPrice;
        
        private long lastSize;
        
        private long lastTime;
        
        private double highPrice;
        
        private double lowPrice;
        
        private double openPrice;
        
        private double closePrice;
        
        private long volume;
        
        private long trades;
        
        private long openInterest;
        
        private double priceMax;
        
        private double priceMin;
        
        private double margin;
        
        private double change;
        
        private long value;
        
        /// <summary>
        /// Several serialized names differ from the property names. IsForex goes out as "Forex",
        /// BidDepthTotal as "BidDepthT", BidCount as "NumBids", AskDepthTotal as "OfferDepthT",
        /// AskCount as "NumOffers" and OpenInterest as "OpenInt". Code reading the serialized form
        /// must use those names.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name="Forex")]
        public bool IsForex {
            get {
                return this.forex;
            }
            set {
                this.forex = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Symbol")]
        public string Symbol {
            get {
                return this.symbol;
            }
            set {
                this.symbol = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="BidPrice")]
        public double BidPrice {
            get {
                return this.bidPrice;
            }
            set {
                this.bidPrice = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="BidSize")]
        public long BidSize {
            get {
                return this.bidSize;
            }
            set {
                this.bidSize = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="BidDepthT")]
        public long BidDepthTotal {
            get {
                return this.bidDepthTotal;
            }
            set {
                this.bidDepthTotal = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="NumBids")]
        public long BidCount {
            get {
                return this.bidCount;
            }
            set {
                this.bidCount = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="AskPrice")]
        public double AskPrice {
            get {
                return this.askPrice;
            }
            set {
                this.askPrice = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="AskSize")]
        public long AskSize {
            get {
                return this.askSize;
            }
            set {
                this.askSize = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="OfferDepthT")]
        public long AskDepthTotal {
            get {
                return this.askDepthTotal;
            }
            set {
                this.askDepthTotal = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="NumOffers")]
        public long AskCount {
            get {
                return this.askCount;
            }
            set {
                this.askCount = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="LastPrice")]
        public double LastPrice {
            get {
                return this.lastPrice;
            }
            set {
                this.lastPrice = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="LastSize")]
        public long LastSize {
            get {
                return this.lastSize;
            }
            set {
                this.lastSize = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="LastTime")]
        public long LastTime {
            get {
                return this.lastTime;
            }
            set {
                this.lastTime = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="HighPrice")]
        public double HighPrice {
            get {
                return this.highPrice;
            }
            set {
                this.highPrice = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="LowPrice")]
        public double LowPrice {
            get {
                return this.lowPrice;
            }
            set {
                this.lowPrice = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="OpenPrice")]
        public double OpenPrice {
            get {
                return this.openPrice;
            }
            set {
                this.openPrice = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="ClosePrice")]
        public double ClosePrice {
            get {
                return this.closePrice;
            }
            set {
                this.closePrice = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Volume")]
        public long Volume {
            get {
                return this.volume;
            }
            set {
                this.volume = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Trades")]
        public long Trades {
            get {
                return this.trades;
            }
            set {
                this.trades = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="OpenInt")]
        public long OpenInterest {
            get {
                return this.openInterest;
            }
            set {
                this.openInterest = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="PriceMax")]
        public double PriceMax {
            get {
                return this.priceMax;
            }
            set {
                this.priceMax = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="PriceMin")]
        public double PriceMin {
            get {
                return this.priceMin;
            }
            set {
                this.priceMin = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Margin")]
        public double Margin {
            get {
                return this.margin;
            }
            set {
                this.margin = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Change")]
        public double Change {
            get {
                return this.change;
            }
            set {
                this.change = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Value")]
        public long Value {
            get {
                return this.value;
            }
            set {
                this.value = value;
            }
        }
    }
    
    /// <summary>
    /// The type travels under the contract name "Mt5Quote". Side is a plain int compared against
    /// SideBid (0) and SideAsk (1), and nothing here rejects any other value.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="Mt5Quote", Namespace="http://schemas.datacontract.org/2004/07/SelreNia.Mt5")]
    internal sealed class DomLevel {
        
        public const int SideBid = 0;
        
        public const int SideAsk = 1;
        
        private double price;
        
        private long size;
        
        private int side;
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Price")]
        public double Price {
            get {
                return this.price;
            }
            set {
                this.price = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Size")]
        public long Size {
            get {
                return this.size;
            }
            set {
                this.size = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="Side")]
        public int Side {
            get {
                return this.side;
            }
            set {
                this.side = value;
            }
        }
    }
    
    /// <summary>
    /// Each collection is guarded by locking on that collection itself, while encoders and
    /// contractSizes share encoderLock. No method holds two locks at once, so the order of calls
    /// cannot deadlock. The Get methods return a fresh List built by ToList, so a caller can
    /// iterate it without holding a lock, but the elements are the same objects that are stored.
    /// </summary>
    internal sealed class StateStore {
        
        /// <summary>
        /// Keyed by the symbol's Symbol string, and the first stored instance for a key wins.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Mt5Symbol> symbols = new System.Collections.Generic.Dictionary<string, Mt5Symbol>();
        
        private readonly System.Collections.Generic.Dictionary<string, Mt5Account> accounts = new System.Collections.Generic.Dictionary<string, Mt5Account>();
        
        private readonly System.Collections.Generic.Dictionary<long, Trade> trades = new System.Collections.Generic.Dictionary<long, Trade>();
        
        private readonly System.Collections.Generic.Dictionary<long, Order> orders = new System.Collections.Generic.Dictionary<long, Order>();
        
        /// <summary>
        /// Keyed by symbol, so the store holds at most one position per symbol, and a newer one
        /// replaces the older.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Position> positions = new System.Collections.Generic.Dictionary<string, Position>();
        
        /// <summary>
        /// Trade requests are handed out in the order they were added (first in, first out) by
        /// PopTradeRequest.
        /// </summary>
        private readonly System.Collections.Generic.Queue<TradeRequest> transactions = new System.Collections.Generic.Queue<TradeRequest>();
        
        private readonly System.Collections.Generic.Queue<Subscription> subscriptions = new System.Collections.Generic.Queue<Subscription>();
        
        private readonly System.Collections.Generic.Dictionary<string, DeltaEncoder> encoders = new System.Collections.Generic.Dictionary<string, DeltaEncoder>();
        
        /// <summary>
        /// Kept apart from symbols so that encoders can be built under encoderLock. Clear never
        /// empties it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, double> contractSizes = new System.Collections.Generic.Dictionary<string, double>();
        
        private readonly object encoderLock = new object();
        
        /// <summary>
        /// A second account with the same key is ignored rather than replacing the first, so later
        /// field changes in a new instance are not stored. A null key makes ContainsKey throw.
        /// </summary>
        public void AddAccount(Mt5Account account) {
            lock(this.accounts) {
                if (!this.accounts.ContainsKey(account.Account)) {
                    this.accounts.Add(account.Account, account);
                }
            }
        }
        
        /// <summary>
        /// The two updates take their locks one after the other, so another thread can briefly see
        /// the symbol without its contract size. The contract size is recorded only the first time
        /// a symbol arrives. Because Clear leaves contractSizes intact, adding the same symbol
        /// again after Clear keeps the old contract size even if the new instance carries a
        /// different one.
        /// </summary>
        public void AddSymbol(Mt5Symbol symbol) {
            lock(this.symbols) {
                if (!this.symbols.ContainsKey(symbol.Symbol)) {
                    this.symbols.Add(symbol.Symbol, symbol);
                }
            }
            lock(this.encoderLock) {
                if (!contractSizes.ContainsKey(symbol.Symbol)) {
                    contractSizes.Add(symbol.Symbol, symbol.ContractSize);
                }
            }
        }
        
        /// <summary>
        /// The result is false whenever nothing was appended: the symbol has no known contract
        /// size, the contract size is zero, or the tick's time is earlier than the last accepted
        /// one. An encoder is created even when its contract size is zero, and such an encoder then
        /// rejects every tick.
        /// </summary>
        public bool AddTick(Tick tick) {
            bool result = false;
            // Encoders and contract sizes share one lock because an encoder is created from the
            // contract size recorded by AddSymbol.
            lock(this.encoderLock) {
                if (this.encoders.ContainsKey(tick.Symbol)) {
                    result = this.encoders[tick.Symbol].Encode(tick);
                }
                else {
                    // Ticks for a symbol not yet stored return false and are dropped. The encoder
                    // is created lazily on the first tick after AddSymbol.
                    if (this.contractSizes.ContainsKey(tick.Symbol)) {
                        this.encoders.Add(tick.Symbol, new DeltaEncoder(this.contractSizes[tick.Symbol]));
                        result = this.encoders[tick.Symbol].Encode(tick);
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Removing and then adding makes the newest trade with a given TradeID replace the stored
        /// one, so the last call wins. AddOrder and AddPosition follow the same rule for their own
        /// keys.
        /// </summary>
        public void AddTrade(Trade trade) {
            lock(this.trades) {
                if (this.trades.ContainsKey(trade.TradeID)) {
                    this.trades.Remove(trade.TradeID);
                }
                this.trades.Add(trade.TradeID, trade);
            }
        }
        
        public void AddOrder(Order order) {
            lock(this.orders) {
                if (this.orders.ContainsKey(order.OrderID)) {
                    this.orders.Remove(order.OrderID);
                }
                this.orders.Add(order.OrderID, order);
            }
        }
        
        public void AddPosition(Position position) {
            lock(this.positions) {
                if (this.positions.ContainsKey(position.Symbol)) {
                    this.positions.Remove(position.Symbol);
                }
                this.positions.Add(position.Symbol, position);
            }
        }
        
        public void AddTradeRequest(TradeRequest request) {
            lock(this.transactions) {
                this.transactions.Enqueue(request);
            }
        }
        
        /// <summary>
        /// Subscriptions queue in arrival order and leave through PopSubscription.
        /// </summary>
        public void AddSubscription(Subscription subscription) {
            lock(this.subscriptions) {
                this.subscriptions.Enqueue(subscription);
            }
        }
        
        public System.Collections.Generic.List<Mt5Symbol> GetSymbols() {
            lock(this.symbols) {
                return System.Linq.Enumerable.ToList<Mt5Symbol>(this.symbols.Values);
            }
        }
        
        public System.Collections.Generic.List<Mt5Account> GetAccounts() {
            lock(this.accounts) {
                return System.Linq.Enumerable.ToList<Mt5Account>(this.accounts.Values);
            }
        }
        
        /// <summary>
        /// Returns null when the symbol has no encoder yet, or when its encoder was built with a
        /// zero contract size. Otherwise every call returns the whole log from the header onward,
        /// not just the ticks since the previous call, because nothing resets the stream.
        /// </summary>
        public byte[] GetTicks(string symbol) {
            lock(this.encoderLock) {
                if (this.encoders.ContainsKey(symbol)) {
                    return this.encoders[symbol].GetBytes();
                }
            }
            return null;
        }
        
        public System.Collections.Generic.List<Trade> GetTrades() {
            lock(this.trades) {
                return System.Linq.Enumerable.ToList<Trade>(this.trades.Values);
            }
        }
        
        public System.Collections.Generic.List<Order> GetOrders() {
            lock(this.orders) {
                return System.Linq.Enumerable.ToList<Order>(this.orders.Values);
            }
        }
        
        public System.Collections.Generic.List<Position> GetPositions() {
            lock(this.positions) {
                return System.Linq.Enumerable.ToList<Position>(this.positions.Values);
            }
        }
        
        /// <summary>
        /// The count check and the Dequeue happen under the same lock, so two pollers never take
        /// the same request. An empty queue yields null instead of throwing.
        /// </summary>
        public TradeRequest PopTradeRequest() {
            lock(this.transactions) {
                if ((this.transactions.Count > 0)) {
                    return this.transactions.Dequeue();
                }
            }
            return null;
        }
        
        public Subscription PopSubscription() {
            lock(this.subscriptions) {
                if ((this.subscriptions.Count > 0)) {
                    return this.subscriptions.Dequeue();
                }
            }
            return null;
        }
        
        /// <summary>
        /// Each collection is emptied under its own lock, one after another, so a concurrent reader
        /// can see some collections already cleared and others not yet. Encoders and contract sizes
        /// are not touched here, so each symbol's tick log keeps growing, and its deltas continue
        /// from the values it last stored.
        /// </summary>
        public void Clear() {
            lock(this.symbols) {
                this.symbols.Clear();
            }
            lock(this.accounts) {
                this.accounts.Clear();
            }
            lock(this.trades) {
                this.trades.Clear();
            }
            lock(this.orders) {
                this.orders.Clear();
            }
            lock(this.positions) {
                this.positions.Clear();
            }
            lock(this.transactions) {
                this.transactions.Clear();
            }
            lock(this.subscriptions) {
                this.subscriptions.Clear();
            }
        }
    }
    
    /// <summary>
    /// Each instance holds the last stored value of every field for one symbol. Encode appends one
    /// record per tick: a flags byte, followed only by the fields whose bits are set. A reader must
    /// start from the same zero state and apply records in order, because most fields are
    /// differences from the previous record.
    /// </summary>
    internal sealed class DeltaEncoder {
        
        /// <summary>
        /// All last values start at zero, so the first tick's deltas equal its own scaled values.
        /// </summary>
        private long lastTime;
        
        private long lastBid;
        
        private long lastSize;
        
        private long lastAsk;
        
        private long lastPrice;
        
        private long lastOpenInt;
        
        /// <summary>
        /// Starts as null, so the first accepted tick always sets the Side bit.
        /// </summary>
        private string lastSide;
        
        private readonly double contractSize;
        
        private readonly System.IO.BinaryWriter writer;
        
        /// <summary>
        /// There is one bit per field, and the highest is 128, so the set fits the single byte
        /// Encode writes. Encode maps them as follows: BidCount marks a changed bid, Volume the
        /// size, AskCount the ask, BidDepth the price, and AskDepth the open interest. Reserved is
        /// never set.
        /// </summary>
        [System.FlagsAttribute()]
        internal enum ChangeFlags {
            
            None = 0,
            
            Time = 1,
            
            BidCount = 2,
            
            Volume = 4,
            
            AskCount = 8,
            
            BidDepth = 16,
            
            AskDepth = 32,
            
            Reserved = 64,
            
            Side = 128,
        }
        
        /// <summary>
        /// A contract size of zero or less leaves writer unset, and nothing is written. Otherwise
        /// the log starts with a 12-byte header: the int 2 as four little-endian bytes, then the
        /// contract size as an eight-byte double.
        /// </summary>
        public DeltaEncoder(double contractSize) {
            this.contractSize = contractSize;
            if ((contractSize <= 0)) {
                return;
            }
            this.writer = new System.IO.BinaryWriter(new System.IO.MemoryStream());
            this.writer.Write(2);
            this.writer.Write(contractSize);
        }
        
        /// <summary>
        /// Writes the value in signed LEB128 form straight to the stream. Each byte carries seven
        /// bits, lowest first, and bit 128 means another byte follows. Positive and negative values
        /// use separate loops because &gt;&gt; on a long is arithmetic, so a positive value shifts
        /// toward 0 and a negative one toward -1.
        /// </summary>
        private void WriteSigned(long value) {
            if ((0 <= value)) {
                for (; ; ) {
                    int chunk = ((int)((value & 127)));
                    value = (value >> 7);
                    // A byte is last only once the remaining bits are all zero and bit 64 of the
                    // chunk is clear, so a sign-extending reader gets a positive number back. For
                    // 5 that is the single byte 05, while 64 needs C0 00, because 64 alone would
                    // read as negative. 10000 becomes 90 CE 00.
                    if (((value == 0) 
                                && ((chunk & 64) == 0))) {
                        this.writer.BaseStream.WriteByte(((byte)(chunk)));
                        return;
                    }
                    this.writer.BaseStream.WriteByte(((byte)((chunk | 128))));
                }
            }
            for (; ; ) {
                int negativeChunk = ((int)((value & 127)));
                value = (value >> 7);
                // This mirrors the positive loop: it stops once only sign bits remain and bit 64
                // is set. So -1 becomes 7F, -64 becomes 40, and -65 needs BF 7F.
                if (((value == -1) 
                            && ((negativeChunk & 64) != 0))) {
                    this.writer.BaseStream.WriteByte(((byte)(negativeChunk)));
                    return;
                }
                this.writer.BaseStream.WriteByte(((byte)((negativeChunk | 128))));
            }
        }
        
        /// <summary>
        /// Returns true whenever it writes, even if no field changed; an unchanged tick at the same
        /// time appends just a zero flags byte. Nothing is written when it returns false, so a
        /// rejected tick leaves the log and the last values untouched.
        /// </summary>
        public bool Encode(Tick tick) {
            if ((0 == this.contractSize)) {
                return false;
            }
            DeltaEncoder.ChangeFlags flags = DeltaEncoder.ChangeFlags.None;
            // Time is scaled by 10000.
            long time = (tick.Time * 10000);
            // A tick with an earlier time is rejected, so time deltas are never negative. A tick
            // with an equal time is accepted with the Time bit clear.
            if ((time < this.lastTime)) {
                return false;
            }
            if ((this.lastTime != time)) {
                flags = (flags | DeltaEncoder.ChangeFlags.Time);
            }
            // Bid, ask and price are stored in contracts, using Math.Round's default
            // round-half-to-even. With a contract size of 100, 250 becomes 2 and 350 becomes 4.
            // Changes smaller than half a contract raise no flag.
            long bid = ((long)(System.Math.Round((tick.BidPrice / this.contractSize))));
            if ((this.lastBid != bid)) {
                flags = (flags | DeltaEncoder.ChangeFlags.BidCount);
            }
            if ((this.lastSize != tick.Size)) {
                flags = (flags | DeltaEncoder.ChangeFlags.Volume);
            }
            long ask = ((long)(System.Math.Round((tick.AskPrice / this.contractSize))));
            if ((this.lastAsk != ask)) {
                flags = (flags | DeltaEncoder.ChangeFlags.AskCount);
            }
            long price = ((long)(System.Math.Round((tick.Price / this.contractSize))));
            if ((this.lastPrice != price)) {
                flags = (flags | DeltaEncoder.ChangeFlags.BidDepth);
            }
            if ((this.lastOpenInt != tick.OpenInt)) {
                flags = (flags | DeltaEncoder.ChangeFlags.AskDepth);
            }
            // Any side other than Tick.Bid is stored as "S".
            string side = ((tick.Side == Tick.Bid) 
                        ? "B" : "S");
            if ((this.lastSide != side)) {
                flags = (flags | DeltaEncoder.ChangeFlags.Side);
            }
            // The flags byte comes first, so a reader knows which fields follow. The fields then
            // appear in ascending bit order. Example with a contract size of 100: a first tick at
            // time 1 with bid 250, size 5, ask 350, price 300, open interest 0 on the bid side
            // sets 9F and writes 9F 90 CE 00 02 05 04 03 01 42.
            this.writer.Write(((byte)(flags)));
            if (((flags & DeltaEncoder.ChangeFlags.Time) 
                        != 0)) {
                this.WriteSigned((time - this.lastTime));
                // Each last value is updated only when its field is written, so it always matches
                // what the reader reconstructs.
                this.lastTime = time;
            }
            if (((flags & DeltaEncoder.ChangeFlags.BidCount) 
                        != 0)) {
                this.WriteSigned((bid - this.lastBid));
                this.lastBid = bid;
            }
            if (((flags & DeltaEncoder.ChangeFlags.Volume) 
                        != 0)) {
                // Size is written as its full value, while the other numeric fields are written
                // as the difference from the last stored value.
                this.WriteSigned(tick.Size);
                this.lastSize = tick.Size;
            }
            if (((flags & DeltaEncoder.ChangeFlags.AskCount) 
                        != 0)) {
                this.WriteSigned((ask - this.lastAsk));
                this.lastAsk = ask;
            }
            if (((flags & DeltaEncoder.ChangeFlags.BidDepth) 
                        != 0)) {
                this.WriteSigned((price - this.lastPrice));
                this.lastPrice = price;
            }
            if (((flags & DeltaEncoder.ChangeFlags.AskDepth) 
                        != 0)) {
                this.WriteSigned((tick.OpenInt - this.lastOpenInt));
                this.lastOpenInt = tick.OpenInt;
            }
            if (((flags & DeltaEncoder.ChangeFlags.Side) 
                        != 0)) {
                // BinaryWriter writes the string with a length prefix followed by UTF-8 bytes, so
                // "B" takes two bytes: 01 42.
                this.writer.Write(side);
                this.lastSide = side;
            }
            return true;
        }
        
        /// <summary>
        /// ToArray copies the whole stream whatever its position, header included, and the writer
        /// stays open for later Encode calls. A contract size of zero or less returns null, since
        /// no stream exists.
        /// </summary>
        public byte[] GetBytes() {
            if ((0 < this.contractSize)) {
                return (this.writer.BaseStream as System.IO.MemoryStream)?.ToArray();
            }
            return null;
        }
    }
}

namespace Mt5Bridge {
    
    
    /// <summary>
    /// This is the callback contract of ITradeServer. The side hosting that service calls these
    /// operations back on the connected peer over the same duplex channel. Being one-way, they
    /// carry no reply, so the caller learns nothing about how the call was handled.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute()]
    internal interface ClientBase {
        
        /// <summary>
        /// A trade request goes out with no answer on this call. The only reply-carrying operation
        /// on the other contract for it is OnTransReply.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Name="SendTrans", IsOneWay=true)]
        void SendTrans(TradeRequest trans);
        
        [System.ServiceModel.OperationContractAttribute(Name="Subscribe", IsOneWay=true)]
        void Subscribe(Subscription sub);
        
        [System.ServiceModel.OperationContractAttribute(Name="RequestData", IsOneWay=true)]
        void RequestData();
        
        /// <summary>
        /// Names one symbol per call, and nothing comes back on the call itself. Tick bytes travel
        /// the other way through OnTicks, which pairs a symbol with a byte array.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Name="RequestTicks", IsOneWay=true)]
        void RequestTicks(string symbol);
    }
    
    /// <summary>
    /// The platform's end of the pipe. Ping waits for its reply; every other operation is one-way.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(CallbackContract=typeof(ClientBase))]
    internal interface ITradeServer {
        
        [System.ServiceModel.OperationContractAttribute(Name="Ping")]
        bool Ping();
        
        /// <summary>
        /// One-way, so the caller does not wait for the start to finish and gets no failure back
        /// from it. Ping is the only operation that returns a result.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Name="Start", IsOneWay=true)]
        void Start(string login, string broker, System.TimeSpan offset);
        
        [System.ServiceModel.OperationContractAttribute(Name="Stop", IsOneWay=true)]
        void Stop();
        
        [System.ServiceModel.OperationContractAttribute(Name="OnConnected", IsOneWay=true)]
        void OnConnected();
        
        [System.ServiceModel.OperationContractAttribute(Name="OnDisconnected", IsOneWay=true)]
        void OnDisconnected();
        
        [System.ServiceModel.OperationContractAttribute(Name="OnTick", IsOneWay=true)]
        void OnTick(Tick tick);
        
        /// <summary>
        /// OnDom and OnEmptyDom take the same DomSnapshot type, so the receiver tells the two cases
        /// apart only by which operation was called.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Name="OnDom", IsOneWay=true)]
        void OnDom(DomSnapshot dom);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnEmptyDom", IsOneWay=true)]
        void OnEmptyDom(DomSnapshot dom);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnSecurity", IsOneWay=true)]
        void OnSecurity(Security security);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnTrade", IsOneWay=true)]
        void OnTrade(Trade trade);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnOrder", IsOneWay=true)]
        void OnOrder(Order order);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnPosition", IsOneWay=true)]
        void OnPosition(Position position);
        
        /// <summary>
        /// OnPositions delivers a batch as an array, while OnPosition carries a single position.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Name="OnPositions", IsOneWay=true)]
        void OnPositions(Position[] positions);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnPortfolio", IsOneWay=true)]
        void OnPortfolio(Portfolio portfolio);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnTransReply", IsOneWay=true)]
        void OnTransReply(TransReply reply);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnAccounts", IsOneWay=true)]
        void OnAccounts(Mt5Account[] accounts);
        
        [System.ServiceModel.OperationContractAttribute(Name="OnSymbols", IsOneWay=true)]
        void OnSymbols(Mt5Symbol[] symbols);
        
        /// <summary>
        /// The byte array is opaque to the contract. The receiver needs the record layout that
        /// DeltaEncoder writes to decode it.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Name="OnTicks", IsOneWay=true)]
        void OnTicks(string symbol, byte[] ticks);
    }
    
    /// <summary>
    /// Each member has an explicit value, so casting a stored or transmitted int back to the enum
    /// depends on these numbers staying fixed. The same holds for ETif and EOrderDirection.
    /// </summary>
    internal enum EOrderType {
        
        Market = 0,
        
        Limit = 1,
        
        Stop = 2,
        
        StopLimit = 3,
    }
    
    internal enum ETif {
        
        Gtc = 0,
        
        Expires = 1,
        
        Unknown = 2,
    }
    
    internal enum EOrderDirection {
        
        Buy = 0,
        
        Sell = 1,
    }
    
    /// <summary>
    /// A mutable struct with public fields. Assigning it copies every field, so changing a copy
    /// leaves the original unchanged.
    /// </summary>
    internal struct RawPosition {
        
        public long Ticket;
        
        public long Account;
        
        public double Quantity;
        
        public double Price;
        
        public double CurrentPrice;
        
        public double Swap;
        
        public double Profit;
    }
}
