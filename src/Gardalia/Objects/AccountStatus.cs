/// <summary>
/// The state of an account as the service keeps it; in the global namespace, as its users share no other.
/// </summary>
public enum AccountStatus
{
    Unknown = 0,
    Active = 1,
    Locked = 2
}
