/*
 * Carries one step of a clock-sync exchange between peers: which of three packets it is, four
 * timestamps, and the sender's master and validity flags.
 */
using System;

namespace Netlib2.Timestamps
{
    /// <summary>
    /// One step of the four-timestamp exchange (see NetlibMasterTimeCorrection).
    /// </summary>
    [Serializable]
    public class NetlibTimeSyncPacket
    {
        public enum SyncRequestType
        {
            Packet1,
            Packet2,
            Packet3
        }

        public SyncRequestType SyncRequest;
        public long T1;
        public long T2;
        public long T3;
        public long T4;
        public bool Master;
        public bool Valid;
        public int HashCode;
    }
}
