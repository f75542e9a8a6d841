/*
 * Holds one account's id, name, type, currency and balance as an immutable row.
 */
namespace NorlaVia.Infrastructure.Finance;

internal sealed record AccountBalanceRow(int Id, string Name, string Type, string Currency, decimal Balance);
