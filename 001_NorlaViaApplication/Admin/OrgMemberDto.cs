namespace NorlaVia.Application.Admin;

/// <summary>Członek konta organizacji: członkostwo i dane użytkownika.</summary>
public sealed record OrgMemberDto(
    long MembershipId,
    int UserId,
    string Username,
    string DisplayName,
    string OrganizationRole,
    string Status);
