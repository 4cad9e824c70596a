using ObmeLia.Command;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObmeLia.Communication;

/// <summary>
/// Carries out a parsed command, or parses a request URI into one and carries it out.
/// </summary>
public interface IUriHandler
{
    Task<bool> HandleCommand(ICommand command);
    Task<bool> HandleUri(Uri uri, Dictionary<string, string> additionalParams = null);
}
