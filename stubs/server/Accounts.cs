// Stand-in for the remote service (README.md): the accounts it serves and the computers
// (client idents) registered to each, kept in its data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gardalia.Objects;
using File = System.IO.File;

namespace Gardalia.Service
{
    /// <summary>
    /// One account of the accounts file: "username password status type clientlimit", tab
    /// separated, one a line; status and type are the names of AccountStatus and AccountType.
    /// </summary>
    public class ServiceAccount
    {
        public int Id;
        public string Username;
        public string Password;
        public AccountStatus Status;
        public AccountType Type;
        public int ClientLimit;
        public string Folder;
        public Store Store;
        public readonly object Lock = new object();
        /// <summary>The token the web-portal links carry, one per run of the service.</summary>
        public readonly string AutoLogin = Guid.NewGuid().ToString("N");

        public Account ToAccount()
        {
            return new Account { Id = Id, Username = Username, Password = Password, FirstName = Username, LastName = string.Empty, Type = Type, Status = Status, SubDomain = Username, AutoLogin = AutoLogin, MasterSubdomain = string.Empty, BrandId = 1 };
        }

        string ClientsFile { get { return Path.Combine(Folder, "clients"); } }

        /// <summary>
        /// The registered computers: "uniqueid label compident" lines.
        /// </summary>
        public List<Client> Clients()
        {
            if (!File.Exists(ClientsFile))
                return new List<Client>();
            return File.ReadAllLines(ClientsFile).Where(l => l.Length > 0).Select(l => l.Split('\t'))
                .Select(f => new Client(f[1]) { UniqueId = f[0], CompIdent = f[2] }).ToList();
        }

        public void SaveClients(List<Client> clients)
        {
            File.WriteAllLines(ClientsFile, clients.Select(c => c.UniqueId + "\t" + c.Label + "\t" + (c.CompIdent ?? string.Empty)).ToArray());
        }
    }

    public static class Accounts
    {
        public static Dictionary<string, ServiceAccount> Load(string file, string dataFolder)
        {
            var accounts = new Dictionary<string, ServiceAccount>(StringComparer.OrdinalIgnoreCase);
            int id = 0;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split('\t');
                if (line.Trim().Length == 0 || line.StartsWith("#") || f.Length < 5)
                    continue;
                var account = new ServiceAccount
                {
                    Id = ++id,
                    Username = f[0],
                    Password = f[1],
                    Status = (AccountStatus)Enum.Parse(typeof(AccountStatus), f[2], true),
                    Type = (AccountType)Enum.Parse(typeof(AccountType), f[3], true),
                    ClientLimit = int.Parse(f[4]),
                    Folder = Path.Combine(dataFolder, f[0])
                };
                Directory.CreateDirectory(account.Folder);
                accounts[account.Username] = account;
            }
            return accounts;
        }
    }
}
