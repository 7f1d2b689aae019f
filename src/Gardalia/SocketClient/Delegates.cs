using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.SocketClient
{
    // Hooks between a conversation (ICommunicationObject) and the SocketClient that carries it.
    public delegate Message GetAdditionalDataDelegate(Message message);
    public delegate ThrottledStreamWrapper[] SendAdditionalDataDelegate(Message message, ReadMode mode);
    public delegate string GetPassPhraseDelegate();
    public delegate byte[] GetInitVectorDelegate();
    public delegate void CloseDataPortDelegate();
    public delegate void ResetSocketTimeoutDelegate(int timeout);
    public delegate void UpdateConnectionDetails(string ipAddress, int? port);
    public delegate void DetailRetrievedDelegate(ICommunicationObject sender);

    // Events of the SocketClient itself.
    public delegate void AuthenticationCompleteEvent(GetAdditionalDataDelegate getAdditionalData);
    public delegate void AuthenticationRequiredEvent(out LoginDetails loginDetails);
    public delegate void AuthenticationFailEvent(Message response);
    public delegate void ControlCommandEvent(Message message);
    public delegate void EnteringOnlineModeEvent();
    public delegate void EnteringOfflineModeEvent();
    public delegate void ConversationCompleteEvent(ICommunicationObject commobject);

    /// <summary>
    /// How the client reaches the service: straight, or through a web or SOCKS proxy. DIRECT and
    /// None both mean no proxy.
    /// </summary>
    public enum ProxyType
    {
        None = 0,
        DIRECT = 0,
        WEB = 1,
        SOCKS4 = 2,
        SOCKS5 = 3
    }
}
