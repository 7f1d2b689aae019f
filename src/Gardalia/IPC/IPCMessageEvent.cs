namespace Gardalia.IPC
{
    /// <summary>
    /// Answers a message from another process of the client.
    /// </summary>
    public delegate IPCMessage IPCMessageEvent(IPCMessage message);
}
