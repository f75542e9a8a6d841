/*
 * Gives permissions from the role text, matched without regard to case. OWNER and ADMIN can manage
 * and edit, MEMBER can only edit, and any other role gets none.
 */
namespace NorlaVia.Application.Security;

public sealed record AccountMembership(
    long AccountId,
    string AccountName,
    string AccountStatus,
    string BaseCurrency,
    string OrganizationRole)
{
    public bool IsOwner => string.Equals(OrganizationRole, "OWNER", StringComparison.OrdinalIgnoreCase);
    public bool CanManage =>
        IsOwner ||
        string.Equals(OrganizationRole, "ADMIN", StringComparison.OrdinalIgnoreCase);
    public bool CanEdit => CanManage ||
        string.Equals(OrganizationRole, "MEMBER", StringComparison.OrdinalIgnoreCase);
}
