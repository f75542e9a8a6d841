/*
 * Returns this installation's instance id as a string, getting an existing one or creating one.
 */
namespace NorlaVia.Application.Security;

public interface IInstallationInstanceService
{
    string GetOrCreateInstanceId();
}
