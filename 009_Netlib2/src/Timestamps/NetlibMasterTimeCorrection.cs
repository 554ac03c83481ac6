/*
 * Synchronizes NetlibMasterTime clocks through a four-timestamp exchange of NetlibTimeSyncPacket.
 * A client thread periodically sends Packet1 carrying T1, and the server stamps T2 and T3 and
 * answers with Packet2. A non-master client turns that reply into an offset for its own clock. A
 * master client instead relabels the timestamps and returns Packet3, from which the server
 * corrects its clock toward that master.
 */
using System;
using System.Threading;
using Netlib2.Basis;
using Netlib2.Interfaces;

namespace Netlib2.Timestamps
{
    /// <summary>
    /// The constructor registers this object as the handler for NetlibTimeSyncPacket on the
    /// connection and starts the thread, which then sends a Packet1 about every two seconds.
    /// </summary>
    public class NetlibMasterTimeCorrectionClient : NetlibThread, INetlibHandler, IDisposable
    {
        public delegate void DlgSyncCallback(
            long current,
            long income,
            long incomeCorrected,
            long offset,
            long roundtrip);

        private const int FirstSyncPeriodMs = 50; // the phase shift should be the first - hit or miss
        private const int ResyncPeriodMs = 2000; // 0.5 Hz
        private const int SingleThreadSleepMs =  10; // thread check 100 Hz
        private const int SingleExceptionSleepMs = 2000; // back off and try later
        private readonly NetlibClient _serverConnection;
        private readonly NetlibMasterTime _clock;

        public DlgSyncCallback SyncCallback = null;


        public void Dispose()
        {
            base.Dispose();
        }

        public NetlibMasterTimeCorrectionClient(NetlibClient serverConnection, NetlibMasterTime clock)
        {
            _serverConnection = serverConnection;
            _clock = clock;
            serverConnection.AddHandler(
                typeof(NetlibTimeSyncPacket),
                this);
            Start();
        }

        /// <summary>
        /// Only Packet2 is handled. The value is cast without a check and relies on the type
        /// registration in the constructor, and current is read first so the arrival stamp is as
        /// early as possible.
        /// </summary>
        public void OnIncome(NetlibClient sender, string sourceEndPoint, object value)
        {
            long current = _clock.SyncTimestamp;
            NetlibTimeSyncPacket packet = (NetlibTimeSyncPacket) value;
            if (packet.SyncRequest == NetlibTimeSyncPacket.SyncRequestType.Packet2)
            {
                // A master reuses the reply as a new exchange toward the server: the server's send
                // time becomes T1, the master's receive time T2, and a fresh stamp T3. This lets
                // the server measure the master's clock against its own.
                if (_clock.IsMaster)
                {
                    // we are master here - do the same and send back
                    packet.T1 = packet.T3;
                    packet.T2 = current;
                    packet.Master = true;
                    packet.HashCode = GetHashCode();
                    packet.SyncRequest = NetlibTimeSyncPacket.SyncRequestType.Packet3;
                    packet.Valid = _clock.IsValid;
                    packet.T3 = _clock.SyncTimestamp;
                    _serverConnection?.Send(packet);
                }
                else
                {
                    packet.T4 = current;
                    // Offset of the server clock from this client's clock. Example: T1=1000,
                    // T2=1060, T3=1062 and T4=1020 give (60 - (-42))/2 = 51.
                    long timestampOffset = (
                        packet.T2 -
                        packet.T1 -
                        (packet.T4 - packet.T3)
                    )/2;
                    // Half the round trip, excluding the server's holding time: (60 + (-42))/2 = 9
                    // for the same numbers.
                    long roundtripTime = (
                        packet.T2 -
                        packet.T1 +
                        (packet.T4 - packet.T3)
                    )/2;
                    // This client's arrival time expressed in server time, 1020 + 51 = 1071; it is
                    // applied only when the server reported its clock as valid.
                    long incomeCorrected = packet.T4 +
                                           timestampOffset;
                    if (packet.Valid)
                    {
                        _clock.ApplyCorrection(
                            incomeCorrected,
                            false);
                    }
                    SyncCallback?.Invoke(
                        packet.T4,
                        packet.T3,
                        incomeCorrected,
                        timestampOffset,
                        roundtripTime
                    );
                }
            }
        }

        protected override void Go()
        {
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            // The random start in [0, 50) staggers clients. For example, a start of 37 reaches
            // 2007 after 197 ticks and sends the first request; later requests follow every 201
            // ticks, because 2010 > 2000.
            int resyncCountdownMs = (int) (new Random().NextDouble()*FirstSyncPeriodMs);
            while (!IsTerminated)
            {
                try
                {
                    if (_serverConnection != null && _clock != null && resyncCountdownMs > ResyncPeriodMs)
                    {
                        resyncCountdownMs = 0;
                        NetlibTimeSyncPacket packet = new NetlibTimeSyncPacket
                        {
                            Master = false,
                            HashCode = GetHashCode(),
                            SyncRequest = NetlibTimeSyncPacket.SyncRequestType.Packet1,
                            T1 = _clock.SyncTimestamp
                        };
                        _serverConnection.Send(packet);
                    }
                    Thread.Sleep(SingleThreadSleepMs);
                    resyncCountdownMs += SingleThreadSleepMs;
                }
                catch (Exception)
                {
                    // After a failure the thread sleeps two seconds without advancing the
                    // countdown.
                    Thread.Sleep(SingleExceptionSleepMs);
                }
            }
        }
    }


    /// <summary>
    /// Server side: answers Packet1 requests with its own timestamps and corrects its clock from
    /// the Packet3 packets of one followed master client.
    /// </summary>
    public class NetlibMasterTimeCorrectionServer : INetlibHandler
    {
        public delegate void DlgSyncCallback(
            long current,
            long income,
            long incomeCorrected,
            long offset,
            long roundtrip);

        private const int VoteForMasterEveryMs = 5000;
        private readonly NetlibMasterTime _clock;
        /// <summary>
        /// 0 means no master is followed yet; the first accepted master Packet3 claims it.
        /// </summary>
        private int _masterHash = 0;
        private long _lastMasterUpdate = 0;

        public DlgSyncCallback SyncCallback = null;

        public void OnIncome(NetlibClient sender, string sourceEndPoint, object value) // never call directly
        {
            if (_clock == null)
            {
                return;
            }
            if (!(value is NetlibTimeSyncPacket))
            {
                return;
            }

            long current = _clock.SyncTimestamp;
            NetlibTimeSyncPacket packet = (NetlibTimeSyncPacket)value;

            // T2 is the arrival time and T3 the reply time. The reply goes back to the requesting
            // endpoint, and nothing is sent when there is no sender.
            if (packet.SyncRequest == NetlibTimeSyncPacket.SyncRequestType.Packet1)
            {
                if (sender != null)
                {
                    packet.T2 = current;
                    packet.SyncRequest = NetlibTimeSyncPacket.SyncRequestType.Packet2;
                    packet.Valid = _clock.IsValid;
                    packet.T3 = _clock.SyncTimestamp;
                    sender.SendTo(sourceEndPoint, packet);
                }
            }
            else if (packet.SyncRequest == NetlibTimeSyncPacket.SyncRequestType.Packet3)
            {
                if (_clock != null && packet.Master)
                { // sync from master client only and only if the valid master is chosen
                    // Only the followed master, or any master while none is followed, may correct
                    // this clock; each accepted packet renews _lastMasterUpdate.
                    if (_masterHash == packet.HashCode || _masterHash == 0)
                    {
                        packet.T4 = current;
                        _masterHash = packet.HashCode;
                        _lastMasterUpdate = current;
                        // Here T1 and T4 are server times and T2 and T3 are master times, so the
                        // offset is master minus server and incomeCorrected is this server's
                        // arrival time in master time.
                        long timestampOffset = (
                            packet.T2 - packet.T1 - (packet.T4 - packet.T3)
                        ) / 2;
                        long roundtripTime = (
                            packet.T2 - packet.T1 + (packet.T4 - packet.T3)
                        ) / 2;
                        long incomeCorrected = packet.T4 +
                                               timestampOffset;
                        if (packet.Valid)
                        {
                            _clock.ApplyCorrection(
                                incomeCorrected,
                                false);
                        }
                        SyncCallback?.Invoke(
                            packet.T4,
                            packet.T3,
                            incomeCorrected,
                            timestampOffset,
                            roundtripTime
                        );
                    }
                }
            }

            {
                // very old source - reset if no server responds
                if (current - _lastMasterUpdate > VoteForMasterEveryMs * 1000L)
                {
                    // This check runs for every packet type. Once current exceeds the last
                    // accepted master packet by more than VoteForMasterEveryMs times 1000
                    // SyncTimestamp units, the choice is dropped so that another master can be
                    // followed.
                    _masterHash = 0;
                }
            }
        }

        public NetlibMasterTimeCorrectionServer(NetlibMasterTime clock)
        {
            _clock = clock;
        }
    }
}
