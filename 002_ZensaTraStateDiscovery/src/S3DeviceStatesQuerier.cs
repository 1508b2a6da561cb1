/*
 * Collects a binary info reply from each device on the DPB ports of one node and turns complete
 * replies into device objects. S3DeviceStatesQuerier runs a state machine driven by Start, a
 * repeating timeout timer and the connection's packet handler, all serialised on the instance
 * lock. It first sends port-wide queries for ports that still miss replies, for up to
 * MaximumPortRetries rounds. It then sends single-device queries for each missing device, for up
 * to MaximumDeviceRetries rounds. FragmentedBinaryReply reassembles one device's reply from
 * ordered fragments, and StateQuery names what is asked. After the last round, complete replies
 * are stored in each port's Devices, Finished is raised and the connection is closed.
 */
using ZensaTra.Network.SchnickSchnackNet;
using ZensaTra.Network.SchnickSchnackNet.Packets;
using ZensaTra.StateDiscovery.model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Timers;

namespace ZensaTra.StateDiscovery
{
    class S3DeviceStatesQuerier
    {
        enum QueryState
        {
            PortBased = 0,
            DeviceBased = 1
        }

        //===========================
        //       CONSTANTS
        //============================

        private const uint S3DPB_COMMAND_GET_INFO_BINXML = 0x18;
        /// <summary>
        /// Serves both as the timer interval and as the timeout sent in each write packet.
        /// </summary>
        private const int COMM_TIMEOUT = 2000; //ms

        private const int DEFAULT_MAX_PORT_RETRIES = 2; //only useful for port based querying at the moment
        private const int DEFAULT_MAX_DEVICE_RETRIES = 3; //in device based query each query will be repeated this often before giving up

        //==========================
        //       FIELDS
        //==========================

        private S3Node _node;

        /// <summary>
        /// Created in the constructor and closed after the last round; its PacketReceived events
        /// drive PacketReceiverHandler.
        /// </summary>
        private SchnickSchnackNetRXConnection _s3Conn;

        /// <summary>
        /// Volatile so that HasFinished, read from any thread, sees the flag set on the timer or
        /// receive thread.
        /// </summary>
        private volatile bool _finished;
        private Exception _exception;
        private bool _logging;
        private StringBuilder _log;

        /// <summary>
        /// Indexed [port number][device index]; outer entries stay null for ports that are not DPB
        /// or have no devices, and a device slot is null until its first fragment or after a
        /// partial reply is discarded.
        /// </summary>
        private FragmentedBinaryReply[][] _fragmentedReplies;

        /// <summary>
        /// Only DPB ports with at least one device, in the order of node.Ports.
        /// </summary>
        private uint[] _s3dpbPortNumbers;
        /// <summary>
        /// True from sending a query until its write reply; read replies arriving meanwhile are
        /// dropped.
        /// </summary>
        private bool _firstAnswer;
        private int _portRetries;
        private int _deviceRetries;

        /// <summary>
        /// Starts at PortBased, the enum's default, and switches to DeviceBased once.
        /// </summary>
        private QueryState _state;
        private LinkedList<StateQuery> _lQueries;

        private StateQuery _currentQuery;
        private Timer _tTimeout;
        private DateTime _timeoutStopped;

        //==========================
        //       PROPERTIES
        //==========================

        public int MaximumPortRetries { get; set; }

        public int MaximumDeviceRetries { get; set; }

        public bool HasFinished { get { return _finished; } }

        public bool HasException { get { return _exception != null; } }
        public Exception Exception { get { return _exception; } }

        public bool IsLogging { get { return _logging; } set { _logging = value; } }
        /// <summary>
        /// Stays empty unless IsLogging was true when the lines were written.
        /// </summary>
        public string Log { get { return _log.ToString(); } }
        public S3Node Node { get { return _node; } }
        
        
        //=========================
        //          CTOR
        //=========================

        public S3DeviceStatesQuerier(S3Node node, IPAddress localIP)
        {
            _node = node;
            _s3Conn = new SchnickSchnackNetRXConnection(localIP, node.IP);
            _log = new StringBuilder();
            _lQueries = new LinkedList<StateQuery>();

            // The outer array has one slot per port but is indexed by PortNumber, so port numbers
            // must lie below Ports.Count.
            _fragmentedReplies = new FragmentedBinaryReply[node.Ports.Count][];
            int counter = 0;
            uint[] dpbPortNumbers = new uint[node.Ports.Count];
            foreach (var port in _node.Ports)
            {
                if (port.PortMode == S3Port.S3PortMode.DPB && ((S3DPBPort)port).DeviceCount > 0)
                {
                    _fragmentedReplies[port.PortNumber] = new FragmentedBinaryReply[((S3DPBPort)port).DeviceCount];
                    dpbPortNumbers[counter++] = (uint)port.PortNumber;
                }
            }
            // Trims to the ports found, e.g. DPB ports 0 and 2 with devices give {0, 2}.
            _s3dpbPortNumbers = new uint[counter];
            Array.Copy(dpbPortNumbers, _s3dpbPortNumbers, counter);
            _s3Conn.PacketReceived += PacketReceiverHandler;

            _tTimeout = new Timer(COMM_TIMEOUT);
            // Keeps firing every COMM_TIMEOUT until Next stops it, so each timeout moves on to the
            // next query.
            _tTimeout.AutoReset = true;
            // A timeout abandons the current query; any fragments received so far stay and are
            // judged in the next cleanup. A timeout signalled before Next last stopped the timer
            // belongs to a query that has already ended and is ignored.
            _tTimeout.Elapsed += (sender, eArgs) => { lock (this) { if (eArgs.SignalTime > _timeoutStopped) { LogLine("-- Timeout --"); Next(); } } };

            // Both can be changed before Start; each is read only when a round ends.
            MaximumPortRetries = DEFAULT_MAX_PORT_RETRIES;
            MaximumDeviceRetries = DEFAULT_MAX_DEVICE_RETRIES;
        }


        //=============================
        //           Control
        //=============================

        public void Start()
        {
            LogLine("Starting StateQuery of " + _node.IP.ToString());
            // The queue is empty and the state PortBased, so this opens port round 1; with no
            // replies yet, every DPB port with devices is queued.
            Next();
        }

        /// <summary>
        /// Advances the state machine: takes the next queued query, or at the end of a round
        /// collects missing replies and queues the next round. Called from the timer and the
        /// receive handler, one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Next()
        {
            // Stopping and stamping the time first lets the Elapsed handler recognise a signal
            // already queued for the query that is ending.
            _tTimeout.Stop();
            _timeoutStopped = DateTime.Now;

            //State - portbased query
            if (_state == QueryState.PortBased)
            {
                if (_lQueries.Count == 0) //queries done in this round - deal with missing replies and decide how to proceed
                {
                    if (_portRetries < MaximumPortRetries)
                    {
                        _portRetries++;
                        // Cleanup locks completed replies and discards partial ones, so only ports
                        // with at least one device still missing are asked again.
                        var missingReplies = CleanupAndCountMissingReplies();
                        LogLine("Port based query round " + _portRetries);
                        foreach (uint port in _s3dpbPortNumbers)
                        {
                            if (missingReplies[port].Count > 0)
                                _lQueries.AddLast(new StateQuery(port));
                        }
                        // With queries queued this starts the first one; if nothing is missing the
                        // queue stays empty and the recursion uses up the remaining rounds at
                        // once, through the device rounds to the finish.
                        Next();
                    }
                    else
                    {
                        _state = QueryState.DeviceBased;
                        Next();
                    }
                }
                else
                {
                    _currentQuery = _lQueries.First.Value;
                    _lQueries.RemoveFirst();
                    StartQuery();
                }
            }
            else if (_state == QueryState.DeviceBased)
            {
                if (_lQueries.Count == 0) //round finished
                {
                    if (_deviceRetries < MaximumDeviceRetries)
                    {
                        _deviceRetries++;
                        var missingReplies = CleanupAndCountMissingReplies();
                        LogLine("Device based query round " + _deviceRetries);
                        foreach (uint port in _s3dpbPortNumbers)
                        {
                            // Each missing device becomes its own query, e.g. port 1 missing
                            // devices 0 and 3 gives two queries.
                            foreach (uint dev in missingReplies[port])
                            {
                                _lQueries.AddLast(new StateQuery(port, dev));
                            }
                        }
                        Next();
                    }
                    else
                    {
                        LogLine("finished querying, processing replies");
                        // No cleanup runs after the last device round; CreateDevices calls
                        // LockCompleted itself, so replies completed in that round are still used.
                        CreateDevices();
                        LogLine("END: Notify finished");
                        NotifyFinished();
                        // Closed only after Finished handlers return, since NotifyFinished calls
                        // them directly.
                        _s3Conn.Close();
                    }
                }
                else
                {
                    _currentQuery = _lQueries.First.Value;
                    _lQueries.RemoveFirst();
                    StartQuery();
                }
            }
        }

        /// <summary>
        /// Returns, indexed by port number, the device indexes still lacking a complete reply;
        /// other ports keep empty lists. Completed replies are locked here, so fragments for them
        /// in later rounds are ignored by AddFragment.
        /// </summary>
        private List<uint>[] CleanupAndCountMissingReplies()
        {
            List<uint>[] missingReplies = new List<uint>[_node.Ports.Count];
            for (int i = 0; i < missingReplies.Length; i++) missingReplies[i] = new List<uint>();

            LogLine("missing replies:");


            foreach (S3DPBPort port in _node.Ports.Where(p => p.PortMode == S3Port.S3PortMode.DPB && ((S3DPBPort)p).DeviceCount > 0))
            {
                for (uint dev = 0; dev < _fragmentedReplies[port.PortNumber].Length; dev++)
                {
                    var reply = _fragmentedReplies[port.PortNumber][dev];
                    if (reply == null) //no reply for this device
                    {
                        LogLine("  " + port.PortNumber + "-" + dev + ": null");
                        missingReplies[port.PortNumber].Add(dev);
                    }
                    else if (!reply.LockCompleted()) //an incomplete or false reply ...		
                    {
                        LogLine("  " + port.PortNumber + "-" + dev + ": uncompleted/error");
                        // Dropping the partial reply lets a later query build a fresh one from
                        // fragment 0.
                        _fragmentedReplies[port.PortNumber][dev] = null; //discard
                        missingReplies[port.PortNumber].Add(dev);
                    }
                }
            }
            return missingReplies;
        }

        /// <summary>
        /// Stores one S3DPBDevice per completed reply at the same index in port.Devices; devices
        /// without a complete reply keep whatever entry Devices already held.
        /// </summary>
        private void CreateDevices()
        {
            foreach (S3DPBPort port in _node.Ports.Where(p => p.PortMode == S3Port.S3PortMode.DPB && ((S3DPBPort)p).DeviceCount > 0))
            {
                for (int dev = 0; dev < _fragmentedReplies[port.PortNumber].Length; dev++)
                {
                    var reply = _fragmentedReplies[port.PortNumber][dev];
                    if (reply != null && reply.LockCompleted()) //this should always hold with an existing FragmentedReply!
                    {
                        S3DPBDevice device = S3DPBDevice.Create(reply.Reply);
                        port.Devices[dev] = device;
                    }
                }
            }
        }

        private void StartQuery()
        {
            // Reset so the next write reply is taken as this query's acknowledgement.
            _firstAnswer = true;
            // Started before sending, so a request that gets no answer still times out.
            _tTimeout.Start();
            LogLine("starting " + _currentQuery.ToString());
            // A port query sends uint.MaxValue in the device field; a device query sends the
            // device index.
            S3NetS3DPBWritePacket writePacket = new S3NetS3DPBWritePacket(_currentQuery.Port, _currentQuery.QueryType == StateQuery.StateQueryType.QueryPort ? uint.MaxValue : _currentQuery.Device,
                S3DPB_COMMAND_GET_INFO_BINXML, COMM_TIMEOUT);
            _s3Conn.SendData(writePacket);
        }

        /// <summary>
        /// Synchronized locks the instance, the same lock Next and the Elapsed handler take, so
        /// packets and timeouts never advance the state at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void PacketReceiverHandler(object sender, S3NetPacketReceivedEventArgs eArgs)
        {
            // Setting Interval on a running timer restarts its count, so the timeout measures
            // silence since the last packet rather than the length of the query.
            _tTimeout.Interval = COMM_TIMEOUT;
            S3NetPacket packet = eArgs.S3NetPacket;
            if (packet is S3NetS3DPBWriteReplyPacket)
            {
                if (_firstAnswer)
                {
                    S3NetS3DPBWriteReplyPacket writeReply = (S3NetS3DPBWriteReplyPacket)packet;
                    _firstAnswer = false;
                    if (writeReply.ErrorCode == 0)
                    {
                        // An error code of 0 only acknowledges the request; the data comes in read
                        // replies.
                        return;
                    }
                    else
                    {
                        LogLine("start of query failed. ErrorCode = " + writeReply.ErrorCode);
                        Next();
                    }

                }
                else
                {
                    // A second write reply within one query ends that query early.
                    LogLine("unexpected write reply -> cancelling Query " + _currentQuery.Port);
                    Next();
                }
            }
            // Read replies count only once the current query's write is acknowledged; earlier ones
            // are late answers to a query that timed out and are dropped.
            else if (packet is S3NetS3DPBReadReplyPacket && !_firstAnswer)
            {
                S3NetS3DPBReadReplyPacket readReply = (S3NetS3DPBReadReplyPacket)packet;
                LogLine("rcvd replypacket from device " + readReply.Device + " - fragment " + readReply.FragmentIndex + "/" + readReply.NumFragments);
                // Fragments count only for device indexes inside the port's slot array; any other
                // error code or an out-of-range device cancels the query.
                if ((readReply.ErrorCode == 0 || readReply.ErrorCode == SchnickSchnackNet.ErrorCodes.ObjectListData) //8: ObjectListData (this might happen with small answers)
                    && readReply.Device < _fragmentedReplies[_currentQuery.Port].Length)
                {
                    byte[] payload = readReply.Data;
                    if (payload != null && payload.Length > 0)
                    {
                        // A device's first fragment creates its reply; later fragments append to
                        // it.
                        if (_fragmentedReplies[_currentQuery.Port][readReply.Device] == null)
                            _fragmentedReplies[_currentQuery.Port][readReply.Device] = new FragmentedBinaryReply();

                        _fragmentedReplies[_currentQuery.Port][readReply.Device].AddFragment(readReply);
                    }
                    // With error code 0 the query stays open and ends only by timeout or an
                    // ObjectListData packet, so a port query keeps collecting fragments from
                    // several devices until COMM_TIMEOUT passes with no packet.
                    if (readReply.ErrorCode == SchnickSchnackNet.ErrorCodes.ObjectListData) //8: ObjectListData (this might happen with small answers)
                    {
                        LogLine(" --> received last packet: triggering next query");
                        Next();
                    }
                }
                else
                {
                    LogLine(" --> packet has error " + readReply.ErrorCode);
                    LogLine(" --> cancelling this query");
                    Next();
                }
            }
        }

        /// <summary>
        /// The flag is set before raising, so handlers already see HasFinished true; they run on
        /// the thread that called Next, still inside the instance lock.
        /// </summary>
        private void NotifyFinished()
        {
            _finished = true;
            EventHandler handler = Finished;
            if (handler != null) handler(this, new EventArgs());
        }

        public event EventHandler Finished;

        private void LogLine(string line)
        {
            if (_logging)
            {
                _log.AppendLine(line);
            }
        }
    }

    /// <summary>
    /// Reassembles one device's reply. State moves Uncompleted, then Completed, then Locked, or to
    /// Error on a fragment that is out of order, empty or arrives after completion.
    /// </summary>
    class FragmentedBinaryReply : IDisposable
    {

        public FragmentedReplyState State { get; private set; }

        public enum FragmentedReplyState
        {
            Uncompleted = 0,
            Error = 1,
            Completed = 2,
            Locked = 3
        }

        private int _nrOfFragments;
        /// <summary>
        /// Starts at -1 so the first accepted fragment must have index 0.
        /// </summary>
        private int _lastFragmentIndex = -1;
        private System.IO.MemoryStream _buffer;

        /// <summary>
        /// Each read returns a new array with all bytes written so far.
        /// </summary>
        public byte[] Reply { get { return _buffer.ToArray(); } }

        internal FragmentedBinaryReply()
        {
            _buffer = new System.IO.MemoryStream();
            State = FragmentedReplyState.Uncompleted;
        }

        internal void AddFragment(S3NetS3DPBReadReplyPacket pkt)
        {
            if (State == FragmentedReplyState.Locked) return; //can't happen without bug
            else if (State == FragmentedReplyState.Completed) State = FragmentedReplyState.Error; //can't happen unless a bug
            if (State == FragmentedReplyState.Error) return;
            // Fragment indexes must run 0, 1, 2, ... without a gap; a lost, repeated or out-of-order
            // fragment spoils the whole reply.
            if (pkt.FragmentIndex != _lastFragmentIndex + 1 || pkt.Data == null || pkt.Data.Length == 0)
            {
                State = FragmentedReplyState.Error;
                return;
            }
            // Taken from every fragment, so the latest packet's count decides completion.
            _nrOfFragments = pkt.NumFragments;
            _lastFragmentIndex = pkt.FragmentIndex;
            _buffer.Write(pkt.Data, 0, pkt.Data.Length);
            // Completes on the fragment whose index is NumFragments - 1; e.g. three fragments end
            // at index 2.
            if (_lastFragmentIndex == _nrOfFragments - 1) //final packet that was expected
                State = FragmentedReplyState.Completed;
        }

        /// <summary>
        /// Only a completed reply locks; locking is one-way and later calls return true again, so
        /// CreateDevices accepts replies locked during cleanup.
        /// </summary>
        public bool LockCompleted()
        {
            if (State == FragmentedReplyState.Locked) return true;
            else if (State == FragmentedReplyState.Completed)
            {
                State = FragmentedReplyState.Locked;
                return true;
            }
            else return false;
        }

        public void Dispose()
        {
            if (_buffer != null)
            {
                try
                {
                    _buffer.Close();
                }
                finally
                {
                    _buffer = null;
                }
            }
        }
    }

    /// <summary>
    /// One queued request, either for a whole port or for one device on a port.
    /// </summary>
    class StateQuery
    {
        internal enum StateQueryType
        {
            QueryPort = 0,
            QueryDevice = 1
        }

        internal StateQueryType QueryType { get; set; }
        internal uint Port { get; set; }
        internal uint Device { get; set; }

        /// <summary>
        /// Device keeps its default 0 here; StartQuery sends uint.MaxValue instead for port
        /// queries.
        /// </summary>
        public StateQuery(uint port)
        {
            QueryType = StateQueryType.QueryPort;
            Port = port;
        }

        public StateQuery(uint port, uint device)
        {
            QueryType = StateQueryType.QueryDevice;
            Port = port;
            Device = device;
        }

        /// <summary>
        /// E.g. "Query (QueryDevice): Port = 1 ;Device = 3".
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder("Query (");
            s.Append(QueryType.ToString()).Append("): ");
            s.Append("Port = ").Append(Port);
            if (QueryType == StateQueryType.QueryDevice)
                s.Append(" ;Device = ").Append(Device);
            return s.ToString();
        }
    }
}
