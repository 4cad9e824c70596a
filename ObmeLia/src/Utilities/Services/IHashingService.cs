using System.IO;
using System.Security.Cryptography;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Service to hash data with sha256
    /// </summary>
    public interface IHashingService
    {
        /// <summary>
        /// Computes the SHA256 hash of the contents of the <see cref="Stream" />.
        /// </summary>
        /// <param name="stream">The stream to hash.</param>
        /// <returns>A byte array containing the hash value.</returns>
        byte[] ComputeSha256Hash(Stream stream);

        /// <summary>
        /// Computes the SHA256 hash of the contents of the byte array.
        /// </summary>
        /// <param name="input">The bytes to hash.</param>
        /// <returns>A byte array containing the hash value.</returns>
        byte[] ComputeSha256Hash(byte[] input);
    }
}
