/*
 * Opens a connection to the TPM device at /dev/tpmrm0 on each call and returns an adapter wrapping
 * both the device and a Tpm2 command object.
 */
using ObmeLia.Extensions;
using Tpm2Lib;

namespace ObmeLia.Utilities
{
    public class TpmConnector : ITpmConnector
    {
        public ITpm Connect()
        {
            var tpmDevice = new LinuxTpmDevice("/dev/tpmrm0");
            tpmDevice.Connect();
            var tpm = new Tpm2(tpmDevice, Behavior.Default);

            return new TpmAdapter(tpmDevice, tpm);
        }
    }
}
