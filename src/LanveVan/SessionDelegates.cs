using System.IO;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace LanveVan
{
    // Facts of the machine and the host that the session asks the program for.
    public delegate string StringGetter();
    public delegate long LongGetter();
    public delegate int GetIdleTimeEvent();
    public delegate Stream GetBrandImageDelegate(int brandid);
    public delegate ComputerDetails GetComputerDetailsDelegate(IUserSession session);
}
