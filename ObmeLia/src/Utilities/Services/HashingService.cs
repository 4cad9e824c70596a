using System.IO;
using System.Security.Cryptography;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// A wrapper class around SHA256 used to provide hashing capabilities to be optionally injected as a dependency
    /// </summary>
    public class HashingService : IHashingService
    {
        /// <summary>
        /// An instance of SHA256
        /// </summary>
        private readonly SHA256 Sha256;

        /// <summary>
        /// A single SHA256 instance is reused, so one HashingService instance must not be called
        /// from several threads at the same time.
        /// </summary>
        public HashingService()
        {
            Sha256 = SHA256.Create();
        }

        /// <summary>
        /// Computes the SHA256 hash of an arbitrary stream, using the SHA256 instance.
        /// </summary>
        /// <param name="stream">The stream to hash</param>
        /// <returns>The hash value</returns>
        public byte[] ComputeSha256Hash(Stream stream)
        {
            return Sha256.ComputeHash(stream);
        }

        /// <summary>
        /// Computes the SHA256 hash of an arbitrary byte array, using the SHA256 instance.
        /// </summary>
        /// <param name="input">The byte array to hash</param>
        /// <returns>The hash value</returns>
        public byte[] ComputeSha256Hash(byte[] input)
        {
            return Sha256.ComputeHash(input);
        }
    }
}
