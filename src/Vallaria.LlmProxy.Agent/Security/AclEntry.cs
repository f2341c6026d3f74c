/*
 * An access control entry: a SID, allow or deny, rights, and inherit-only flag.
 */
namespace Vallaria.LlmProxy.Agent.Security;

public sealed record AclEntry(
    string Sid,
    bool Allow,
    AclRights Rights,
    bool InheritOnly = false);
