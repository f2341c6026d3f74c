namespace Vallaria.LlmProxy.Agent.Security;

/// <summary>
/// Values are combined bitwise. FindProblems intersects an entry's rights with a forbidden mask.
/// </summary>
[Flags]
public enum AclRights
{
    None = 0,
    Read = 1 << 0,
    Write = 1 << 1,
    Delete = 1 << 2,
    ChangeAcl = 1 << 3,
}
