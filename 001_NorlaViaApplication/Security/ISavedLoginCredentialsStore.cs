/*
 * Contract for loading, saving and clearing one remembered username and password pair.
 */
namespace NorlaVia.Application.Security;

public interface ISavedLoginCredentialsStore
{
    SavedLoginCredentials Load();
    void Save(string username, string password);
    void Clear();
}
