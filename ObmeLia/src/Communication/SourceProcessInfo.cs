/*
 * Identifies the local process at the other end of a connection from port numbers and exposes its
 * name, version, file path and owner as a parameter dictionary. The constructor does every lookup
 * through the given services, and Params reads the results.
 */
using Common.Logging;
using ObmeLia.Browser;
using ObmeLia.Extensions;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Tpm2Lib;

namespace ObmeLia.Communication;

public class SourceProcessInfo
{
    private static readonly ILog logger = LogManager.GetLogger<SourceProcessInfo>();
    public string CallingProcessName { get; private set; }
    public string CallingProcessVersion { get; private set; }
    public string CallingProcessFileName { get; private set; }

    public IProcess CallingProcess { get; private set; }

    /// <summary>
    /// With sourcePort at 0 or below nothing is looked up, every property stays null and Params is
    /// empty. A destPort of 0 looks up the process listening on sourcePort, and a positive destPort
    /// looks up the one holding a connection between the two ports. A negative destPort finds
    /// nothing and throws.
    /// </summary>
    public SourceProcessInfo(IConnectionService connectionService, IProcessInfoService processInfoService, IProcessService processService, int sourcePort = 0, int destPort = 0)
    {
        if (sourcePort > 0)
        {
            IProcess foundCallingProcess = null;
            // Browser to device health communication
            if (destPort == 0)
            {
                foundCallingProcess = connectionService.GetProcessFromListeningPort(sourcePort);
            }
            // Device health to browser communication
            else if (destPort > 0)
            {
                foundCallingProcess = connectionService.GetProcessWithOpenConnection(sourcePort, destPort);
            }

            // A null from either lookup throws here, so no object is left half filled.
            if (foundCallingProcess == null)
            {
                throw new Exception("Unable to find matching process");
            }
            CallingProcessFileName = processService.GetFilePathFromProcess(foundCallingProcess);
            CallingProcess = foundCallingProcess;
            CallingProcessName = processInfoService.GetNameFromProcess(foundCallingProcess);
            CallingProcessVersion = processInfoService.GetVersionFromProcess(foundCallingProcess);
        }
        logger.Debug($"Connected process information: {this.CallingProcessName}: {this.CallingProcessVersion}");
    }

    /// <summary>
    /// Built fresh on each read, and empty unless CallingProcessName is set. When it is set, the
    /// browser label is always added; the other entries are added only when non-empty, and the name
    /// is left out for the broker plugin process. e.g. "firefox" with an empty version and path
    /// gives the label and name, plus the owner if known.
    /// </summary>
    public Dictionary<string, string> Params
    {
        get
        {
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(CallingProcessName))
            {
                var browserLabel = BrowserLabel.FromProcessName(CallingProcessName);

                parameters.Add(Configuration.Constants.ProcessDetection.BrowserLabel, browserLabel.Value);
                if (CallingProcessName != "Microsoft.AAD.BrokerPlugin")
                {
                    parameters.Add(Configuration.Constants.ProcessDetection.BrowserProcessName, CallingProcessName);
                }

                if (!string.IsNullOrEmpty(CallingProcessVersion))
                {
                    parameters.Add(Configuration.Constants.ProcessDetection.BrowserVersion, CallingProcessVersion);
                }

                if (!string.IsNullOrEmpty(CallingProcessFileName))
                {
                    parameters.Add(Configuration.Constants.ProcessDetection.ProcessFileName, CallingProcessFileName);
                }

                if (!string.IsNullOrEmpty(CallingProcess?.ProcessOwner))
                {
                    parameters.Add(Configuration.Constants.ProcessDetection.BrowserProcessOwner, CallingProcess.ProcessOwner);
                }
            }
            return parameters;
        }
    }
}
