/*
 * Finds nodes on the network and then starts a device-state querier for each one in parallel.
 * RunDiscovery blocks the caller throughout. DiscoverNodes broadcasts info requests, and
 * PacketReceivedHandler turns each node reply into an S3Node keyed by IP in the shared dictionary.
 * Nodes with old firmware are then removed, and an S3DeviceStatesQuerier is started per remaining
 * node, at most twenty at a time. Each querier's Finished handler appends its log and signals an
 * AutoResetEvent that the scheduling loop waits on. Progress runs from 0 to 5 during the search
 * and then by the share of nodes started, and Finished fires at the end of a run.
 */
using System;
using System.Text;
using System.Net;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using ZensaTra.Network.SchnickSchnackNet;
using ZensaTra.Network.SchnickSchnackNet.Packets;
using ZensaTra.StateDiscovery.model;

namespace ZensaTra.StateDiscovery {
    public class S3StatesDiscoverer {
        private const int DISCOVER_RETRIES = 3;
        private const int NUMBER_OF_CONCURRENT_THREADS = 20;
        private const int MAXIMUM_UNIVERSE = 2048;

        /// <summary>
        /// Filled by PacketReceivedHandler and pruned in RunDiscovery. Nodes returns this same
        /// instance, so callers see it cleared and refilled on each run.
        /// </summary>
        private Dictionary<IPAddress, S3Node> _dicNodes;
        private IPAddress _localIP;
        private bool _isLogging;
        private SchnickSchnackNet _s3net;
        /// <summary>
        /// Queriers started and not yet pruned; its count caps how many run at once.
        /// </summary>
        private List<S3DeviceStatesQuerier> _lQueriers;
        /// <summary>
        /// Set by each querier's Finished handler. It is auto-reset, so several completions before
        /// one wait count as a single signal; that is enough because every finished querier is
        /// pruned afterwards.
        /// </summary>
        private AutoResetEvent _evWaitFinished;
        
        public Dictionary<IPAddress, S3Node> Nodes {
            get { return _dicNodes; }
        }
        public IPAddress LocalIP {
            get { return _localIP; }
            set { _localIP = value; }
        }
        public bool IsLogging {
            get { return _isLogging; }
            set { this._isLogging = value; }
        }

        public event EventHandler<DiscoveryProgressEventArgs> Progress;
        private void NotifyProgress(double progress, String task) {
            EventHandler<DiscoveryProgressEventArgs> tmpE = this.Progress;
            if (tmpE != null) {
                tmpE(this, new DiscoveryProgressEventArgs(progress, task));
            }
        }
        public event EventHandler Finished;
        private void NotifyFinished() {
            EventHandler tmpE = this.Finished;
            if (tmpE != null) {
                tmpE(this, null);
            }
        }

        /// <summary>
        /// Collects querier logs only when IsLogging is true; every append happens under a lock on
        /// this builder.
        /// </summary>
        private StringBuilder _log = new StringBuilder();
        public String Log {
            get { return _log.ToString(); }
        }

        public S3StatesDiscoverer(IPAddress localIP) {
            this._localIP = localIP;
            this._dicNodes = new Dictionary<IPAddress, S3Node>();
            this._lQueriers = new List<S3DeviceStatesQuerier>();
            this._evWaitFinished = new AutoResetEvent(false);
        }

        public void RunDiscovery() {
            // Clearing first keeps nodes from an earlier run out of the results.
            this._dicNodes.Clear();
            this.DiscoverNodes();
            this.NotifyProgress(5, "querying states from nodes");
            // A node is dropped when its firmware version (major, minor, revision) is below 3.0.531.
            S3Node[] discoverNodes = _dicNodes.Values.Where(node => new Version(node.FirmwareVersionMajor, node.FirmwareVersionMinor, node.FirmwareVersionRevision) < new Version(3, 0, 531)).ToArray();
            for (int i = 0; i < discoverNodes.Length; i++) {
                _dicNodes.Remove(discoverNodes[i].IP);
            }
            // Snapshot of the nodes that passed the firmware filter; the loop below indexes into
            // it.
            discoverNodes = _dicNodes.Values.ToArray();
         
            int nodeIndex = 0;
            do {
                // Starts another querier while fewer than twenty run and nodes remain; otherwise
                // it falls through to waiting and pruning.
                if (_lQueriers.Count < NUMBER_OF_CONCURRENT_THREADS && nodeIndex < discoverNodes.Length) {
                    S3DeviceStatesQuerier querier = new S3DeviceStatesQuerier(discoverNodes[nodeIndex++], this._localIP);
                    querier.IsLogging = _isLogging;
                    // The handler is attached before Start, so even a querier that finishes at
                    // once still signals the event. The lock keeps handlers that run at the same
                    // time from interleaving their log blocks.
                    querier.Finished += (sender, eArgs) => {
                        if (_isLogging) {
                            S3DeviceStatesQuerier q = sender as S3DeviceStatesQuerier;
                            if (q != null) {
                                lock (this._log) {
                                    this._log.AppendLine("-------------------------------------------");
                                    this._log.Append(q.Log);
                                    this._log.AppendLine("---------------------------------------");
                                }
                            }
                        }
                        _evWaitFinished.Set();
                    };
                    this._lQueriers.Add(querier);
                    querier.Start();
                } else {
                    if (_lQueriers.Count > 0) {
                        // Waits at most 30 seconds for a completion signal; the timeout makes the
                        // loop re-check HasFinished even without a signal.
                        _evWaitFinished.WaitOne(30 * 1000);
                    }
                    // Progress counts queriers started, not finished: with 40 nodes and 20 running
                    // it already reports 50.
                    NotifyProgress(100.0 * nodeIndex / discoverNodes.Length, "queried nodes " + nodeIndex + "/" + discoverNodes.Length);
                    _lQueriers.RemoveAll(q => q.HasFinished);
                }
            } while (_lQueriers.Count > 0 || nodeIndex < discoverNodes.Length);
            NotifyProgress(100, "finished discovery");
            NotifyFinished();
        }

        /// <summary>
        /// Opens a temporary SchnickSchnackNet on the local address and broadcasts three info
        /// requests 500 ms apart, collecting replies over about 1.5 seconds. The progress reported
        /// here is 0, 1.67 and 3.33.
        /// </summary>
        private void DiscoverNodes() {
            this._s3net = new SchnickSchnackNet(_localIP, true, false);
            this._s3net.PacketReceivedEvent += PacketReceivedHandler;
            for (int i = 0; i < DISCOVER_RETRIES; i++) {
                NotifyProgress(5.0*i/DISCOVER_RETRIES, "searching network nodes");
                this._s3net.BroadcastInfoRequest();
                Thread.Sleep(500);
            }
            // Unsubscribing before Close keeps late replies from reaching the dictionary once the
            // search is over.
            this._s3net.PacketReceivedEvent -= PacketReceivedHandler;
            this._s3net.Close();
            this._s3net = null;
        }

        private void PacketReceivedHandler(Object o, S3NetPacketReceivedEventArgs eArgs) {
            // Only node replies are used, and a reply whose XML fails to parse is skipped. Because
            // several broadcasts are sent, the first reply from an IP wins.
            if (eArgs.S3NetPacket.OpCode == OpCode.NodeReply) {
                String xml = ((S3NetNodeReplyPacket)eArgs.S3NetPacket).XMLInfo;
                S3Node node = S3Node.CreateFromXML(eArgs.RemoteIP, xml);
                if (node != null && !this._dicNodes.ContainsKey(node.IP)) {
                    this._dicNodes.Add(node.IP, node);
                }
            }
        }

    }
}
