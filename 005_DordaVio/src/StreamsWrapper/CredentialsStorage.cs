using System.Net;

namespace DordaVio.StreamsWrapper
{
	public class CredentialsStorage : ICredentialsStorage
	{
		private readonly NetworkCredential _networkAccount;

		public CredentialsStorage(NetworkCredential defaultCredentials)
		{
			_networkAccount = defaultCredentials;
		}

		public NetworkCredential GetCredentialsFor(string fqdn)
		{
			// now we still have single account to connect
			// but in the future here could came another logic
			return _networkAccount;
		}

		public void AdjustNetworkCredentials(string userName, string password)
		{
			// Changes the one shared credential object, so every camera's login changes at once.
			_networkAccount.UserName = userName;
			_networkAccount.Password = password;
		}
	}
}
