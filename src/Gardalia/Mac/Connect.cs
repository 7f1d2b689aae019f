/*
 * Serves one login or welcome-flow request per instance: the CommandType given at construction
 * picks which call on LanveVan.Startup or its Welcome object runs. Execute answers yes/no
 * questions as 1 or 0, ExecuteStringResponse returns URLs, and ExecuteObjectResponse returns the
 * settings URL as an object. Arguments come from the inherited parameters collection, so it has to
 * be filled before a call. Types a method does not handle fall back to 0, "Unimplemented" or null.
 */
using System;

namespace Gardalia.Mac
{
    public class Connect : Command
    {
        /// <summary>
        /// Set once in the constructor; every Execute variant switches on it.
        /// </summary>
        CommandType commandType;
        public Connect(CommandType type)
        {
            commandType = type;
        }

        public override int Execute()
        {
            // Stays 0 for types this method does not handle and whenever a checked dialog flag is
            // false.
            int res = 0;

            switch (commandType)
            {
                case CommandType.eConnectCommand:
                    {
                        // The result of VerifyAccount is returned unchanged; the keys are read
                        // exactly as written, "username" and "Password", and each value goes
                        // through ToString.
                        res = LanveVan.Startup.VerifyAccount(parameters["username"].ToString(), parameters["Password"].ToString());
                        break;
                    }
                case CommandType.eNewClientIdentRequired:
                    {
                        // The cast to LanveVan.Welcome is needed to reach the Dialog_ properties;
                        // an explicit cast throws InvalidCastException if Welcome is some other
                        // type.
                        if (((LanveVan.Welcome)LanveVan.Startup.Welcome).Dialog_NeedsClientIdent)
                            res = 1;
                        break;
                    }
                case CommandType.eIntegrityCheckRequired:
                    {
                        if (LanveVan.Startup.Welcome.Integrity)
                            res = 1;
                        break;
                    }
                case CommandType.eWelcomeShowOptions:
                    {
                        if (((LanveVan.Welcome)LanveVan.Startup.Welcome).Dialog_ShowOptions)
                            res = 1;
                        break;
                    }
                case CommandType.eWelcomeNoPresync:
                    {
                        if (((LanveVan.Welcome)LanveVan.Startup.Welcome).Dialog_NoPreSync)
                            res = 1;
                        break;
                    }
                case CommandType.eWelcomeFinished:
                    {
                        // Reports 1 unconditionally once Finished returns.
                        LanveVan.Startup.Welcome.Finished();
                        res = 1;
                        break;
                    }
            }

            return res;
        }

        public override string ExecuteStringResponse()
        {
            switch (commandType)
            {
                case CommandType.eAccountUpgradeURL:
                    {
                        string upgradeURL = LanveVan.Startup.VerifyAccountUpgradeURL();
                        return upgradeURL;
                    }
                case CommandType.eGetWelcomeWebPortalURL:
                    {
                        string webPortal = LanveVan.Startup.GetWelcomeWebPortalURL();
                        return webPortal;
                    }
            }

            return "Unimplemented";
        }

        public override Object ExecuteObjectResponse()
        {
            switch (commandType)
            {
                case CommandType.eGetSettingsURLForWelcome:
                    {
                        // An absent Welcome yields an empty string rather than null, so it differs
                        // from an unhandled type, which yields null.
                        return (LanveVan.Startup.Welcome == null) ? "" : LanveVan.Startup.Welcome.GetSettingsURL();
                    }
            }
            return null;
        }
    }
}
