/*
 * Declares lookups of a given IProcess's name, version and administrator status.
 */
using ObmeLia.Extensions;

namespace ObmeLia.Utilities.Services
{
    public interface IProcessInfoService
    {
        string GetNameFromProcess(IProcess process);
        string GetVersionFromProcess(IProcess process);
        bool IsAdministrator(IProcess process);
    }
}
