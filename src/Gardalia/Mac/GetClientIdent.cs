/*
 * Runs client-identity lookups and keeps the last list of existing clients in a static field
 * shared by every instance. eGetClientIdent asks the startup code for an identity and stores the
 * returned list. eGetClientIdentWithRemove picks an entry from that stored list by index, repeats
 * the call with it and replaces the list. eGetClientIdentList reads labels from the same list, so
 * both of these commands depend on an earlier lookup.
 */
using System.Windows.Forms;

namespace Gardalia.Mac
{
    public class GetClientIdent : Command
    {
        private CommandType commandType;

        private static Gardalia.Objects.Client[] clients = null;

        public GetClientIdent(CommandType type) => commandType = type;

        public override int Execute()
        {
            Gardalia.Objects.ClientIdentResponse result;

            switch (commandType)
            {
                case CommandType.eGetClientIdent:
                    result = LanveVan.Startup.GetClientIdent(parameters["MachineName"].ToString(), null);
                    clients = result.ExistingClients;
                    return (int)result.Result;

                case CommandType.eGetClientIdentWithRemove:
                    int identifier = (int)parameters["identifier"];

                    // The index points into the list stored by the previous lookup. With three
                    // stored clients, identifier 3 or more returns 0 without making a call.
                    if (identifier >= clients.Length)
                        return 0;

                    Gardalia.Objects.Client cl = clients[identifier];

                    if (cl == null)
                        return 0;

                    result = LanveVan.Startup.GetClientIdent(parameters["MachineName"].ToString(), cl);
                    clients = result.ExistingClients;
                    return (int)result.Result;
            }
            return 0;
        }

        public override string[] ExecuteArrayResponse()
        {
            switch (commandType)
            {
                case CommandType.eGetClientIdentList:
                    return GetGetClientIdentList();
            }
            return null;
        }

        private string[] GetGetClientIdentList()
        {
            // Before any lookup has stored a list, this returns an empty array rather than null.
            if (clients == null)
                return new string[0];

            string[] names = new string[clients.Length];
            int i = 0;

            foreach (Gardalia.Objects.Client cl in clients)
            {
                names[i] = cl.Label;
                i++;
            }

            return names;
        }
    }
}
