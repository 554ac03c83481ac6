using System.Net;

namespace DordaVio.StreamsWrapper
{
	/// <summary>
	/// The device accounts, looked up by fqdn.
	/// </summary>
	public interface ICredentialsStorage
	{
		NetworkCredential GetCredentialsFor(string fqdn);
		void AdjustNetworkCredentials(string userName, string password);
	}
}
