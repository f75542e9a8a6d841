/*
 * Immutable record of a universe sync's counts, with source, quality and message text.
 */
namespace NorlaVia.Application.Alpha;

public sealed record AlphaUniverseSyncResult(
    int UpsertedCompanies,
    int OpenListings,
    int ClosedListings,
    int Skipped,
    string SurvivorshipControls,
    string Source,
    string Quality,
    string Message);
