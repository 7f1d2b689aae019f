namespace Gardalia.Objects
{
	public class ClientIdentResponse
	{
		public readonly ClientIdentResult Result;
		public readonly Client[] ExistingClients;

		public ClientIdentResponse(ClientIdentResult result)
		{
			Result = result;
			// An empty array rather than null, so callers can enumerate without a check.
			ExistingClients = new Client[0];
		}

		public ClientIdentResponse(ClientIdentResult result, Client[] clients)
		{
			Result = result;
			ExistingClients = clients;
		}
	}
}
