/*
 * Contract for a disposable low-level transport. It raises OnDataIncome with the source endpoint,
 * a Guid and raw bytes, and it sends either strings or a byte range tagged with a buffer-type
 * Guid, with or without an explicit target endpoint.
 */
using System;

namespace Netlib2.Interfaces
{
    public delegate void DelegateOnDataIncome(
        object sender,
        string sourceEndPoint,
        Guid incomeGuid,
        byte[] serialData);

    public interface INetlibLowLevelClient : IDisposable
    {
        // events
        event DelegateOnDataIncome OnDataIncome;


        // properties
        string LocalEndPoint { get; set; }

        string RemoteEndPoint { get; set; }
        
        // methods
        void SendPlain(string data);
        void SendPlain(Guid bufferTypeGuid, byte[] data, int offset, int length);
        void SendPlainTo(string targetEndPoint, string data);
        void SendPlainTo(string targetEndPoint, Guid bufferTypeGuid, byte[] data, int offset, int length);

        bool IsValid();
    }
}
