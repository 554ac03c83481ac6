/*
 * Receives an object chunk from a NetlibClient together with the endpoint it came from.
 */
namespace Netlib2.Interfaces
{
    public interface INetlibHandler
    {
        void OnIncome(
            NetlibClient sender,
            string sourceEndPoint,
            object chunk);
    }
}
