/// <summary>
/// The kind of an account; in the global namespace, as its users share no other.
/// </summary>
public enum AccountType
{
    Unknown = 0,
    Standard = 1,
    Single = 2,
    Sharing = 3,
    BusinessUser = 4
}
