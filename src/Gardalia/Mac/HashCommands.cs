/*
 * Forwards hash progress events to DalnoNia.HashCalculator: the CommandType chosen at construction
 * makes Execute call either UpdateSize or HashFinished, each reading a hashid from parameters to
 * name the hash. Execute returns 0 in every case.
 */
namespace Gardalia.Mac
{
    public class HashCommands : Command
    {
        CommandType commandType;

        public HashCommands(CommandType type)
        {
            commandType = type;
        }

        public override int Execute()
        {
            int res = 0;
            switch (commandType)
            {
                case CommandType.eSHA256UpdateSize:
                    {
                        UpdateSize();
                        break;
                    }
                case CommandType.eSHA256HashFinished:
                    {
                        HashFinished();
                        break;
                    }
            }
            return res;
        }

        public void UpdateSize()
        {
            // These are unboxing casts: each entry must hold exactly a boxed ulong, or int for
            // hashid, or an InvalidCastException is thrown.
            ulong position = (ulong)parameters["position"];
            ulong length = (ulong)parameters["length"];
            int hashid = (int)parameters["hashid"];

            DalnoNia.HashCalculator.UpdateSize(position, length, hashid);
        }

        public void HashFinished()
        {
            int hashid = (int)parameters["hashid"];
            DalnoNia.HashCalculator.HashFinished(hashid);
        }
    }
}
