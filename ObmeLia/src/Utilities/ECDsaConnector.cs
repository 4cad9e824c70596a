/*
 * Creates a new ECDsaAdapter for the named key pair on each call, always passing
 * CngAlgorithm.Sha256.
 */
using ObmeLia.Extensions;
using System.Security.Cryptography;

namespace ObmeLia.Utilities
{
    public class ECDsaConnector : IECDsaConnector
    {
        public IECDsa Connect(string keypairName)
        {
            return new ECDsaAdapter(keypairName, CngAlgorithm.Sha256);
        }
    }
}
