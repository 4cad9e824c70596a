/*
 * Converts objects to and from JSON with DataContractJsonSerializer, writing dictionaries as plain
 * JSON objects instead of key/value arrays. Every write goes through WriteObjectToMemoryStream,
 * which leaves its stream positioned at the end of the data. The string and array helpers wrap
 * that stream and dispose of it.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace ObmeLia.Utilities.Services
{
    public class SerializeService : ISerializeService
    {
        public MemoryStream WriteObjectToMemoryStream<T>(T data)
        {
            MemoryStream objStream = new MemoryStream();
            var settings = new DataContractJsonSerializerSettings();

			// Serialize dictionaries as plain JSON objects
			settings.UseSimpleDictionaryFormat = true;
            // The serializer is built from the runtime type of data, not T, so an object passed as
            // a base type is written with its own members. A null data fails here on GetType.
            var serializer = new DataContractJsonSerializer(data.GetType(), settings);
            serializer.WriteObject(objStream, data);
            return objStream;
        }

        public string WriteObjectToString<T>(T data)
        {
            using (MemoryStream objStream = WriteObjectToMemoryStream(data))
            {
                // Set position to beginning of stream before writing to string as WriteObject doesn't
                // set it back to the beginning.
                objStream.Position = 0;
                using (StreamReader sr = new StreamReader(objStream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public byte[] WriteObjectToArray<T>(T data)
        {
            using (MemoryStream objStream = WriteObjectToMemoryStream(data))
            {
                // ToArray copies every written byte whatever the position, so no rewind is needed
                // here, unlike WriteObjectToString.
                return objStream.ToArray();
            }
        }

        public T ReadObjectFromBytes<T>(byte[] data)
        {
            // An empty array returns default(T) without deserializing, for example null for a
            // class or 0 for an int.
            if (data.Length < 1)
            {
                return default;
            }

            MemoryStream dataStream = new MemoryStream();
            dataStream.Write(data, 0, data.Length);
            dataStream.Position = 0;

            var settings = new DataContractJsonSerializerSettings();

			// Serialize dictionaries as plain JSON objects
			settings.UseSimpleDictionaryFormat = true;

            // Reading uses typeof(T), so the bytes must match T's data contract; writing uses the
            // runtime type instead.
            DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(T), settings);
            return (T)deserializer.ReadObject(dataStream);
        }
    }
}
