/*
 * Declares writing any object to a stream, string or bytes, and reading one back from bytes.
 */
using ObmeLia.Health;
using ObmeLia.WiFi;
using System.IO;

namespace ObmeLia.Utilities.Services
{
    public interface ISerializeService
    {
        MemoryStream WriteObjectToMemoryStream<T>(T data);
        string WriteObjectToString<T>(T data);
        byte[] WriteObjectToArray<T>(T data);
        T ReadObjectFromBytes<T>(byte[] data);
    }
}
