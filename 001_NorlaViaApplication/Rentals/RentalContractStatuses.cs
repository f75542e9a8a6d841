/*
 * Defines the fixed uppercase codes for rental contract statuses, tenant types, cost kinds and
 * settlement statuses. Each class also has an All list that holds its constants in declaration
 * order, so callers can list or check the allowed values.
 */
namespace NorlaVia.Application.Rentals;

public static class RentalContractStatuses
{
    /// <summary>
    /// "DRAFT" is used both here and for settlement statuses, so a bare value does not show which
    /// set it belongs to.
    /// </summary>
    public const string Draft = "DRAFT";
    public const string Active = "ACTIVE";
    public const string Ended = "ENDED";
    public const string Cancelled = "CANCELLED";

    public static readonly IReadOnlyList<string> All =
    [
        Draft,
        Active,
        Ended,
        Cancelled
    ];
}

public static class RentalTenantTypes
{
    public const string Person = "PERSON";
    public const string Company = "COMPANY";

    public static readonly IReadOnlyList<string> All = [Person, Company];
}

public static class RentalCostKinds
{
    public const string Fixed = "FIXED";
    public const string Area = "AREA";
    /// <summary>
    /// This has the same text as RentalTenantTypes.Person, so checks must say which list they test
    /// against.
    /// </summary>
    public const string Person = "PERSON";
    public const string Meter = "METER";
    public const string Invoice = "INVOICE";

    public static readonly IReadOnlyList<string> All =
    [
        Fixed,
        Area,
        Person,
        Meter,
        Invoice
    ];
}

public static class RentalSettlementStatuses
{
    public const string Draft = "DRAFT";
    public const string Approved = "APPROVED";
    public const string Sent = "SENT";
    public const string Closed = "CLOSED";

    public static readonly IReadOnlyList<string> All =
    [
        Draft,
        Approved,
        Sent,
        Closed
    ];
}
