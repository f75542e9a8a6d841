namespace NorlaVia.Application.Admin;

/// <summary>Zmiana §3.2.3.3 (2026-05-21): DTO dla OrganizationMemberRow — subset EdgarDb.OrganizationMember + Users join.</summary>
public sealed record OrgMemberDto(
    long MembershipId,
    int UserId,
    string Username,
    string DisplayName,
    string OrganizationRole,
    string Status);
