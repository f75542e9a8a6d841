/*
 * Holds a stored username and password pair for a saved login.
 */
namespace NorlaVia.Application.Security;

public sealed record SavedLoginCredentials(
    string Username,
    string Password);
