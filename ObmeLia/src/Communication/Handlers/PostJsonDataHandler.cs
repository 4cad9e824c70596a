/*
 * Base class for the JSON POST handlers. It checks the content type, reads the body as text using
 * the request's declared encoding, and re-encodes that text as UTF-8 bytes. It deserializes the
 * bytes into the requested IPostCommand type and runs two validation passes before returning it.
 */
using ObmeLia.Command;
using ObmeLia.Extensions;
using ObmeLia.Utilities.Services;
using System;
using System.Net;
using System.Text;

namespace ObmeLia.Communication.Handlers
{
    public class PostJsonDataHandler
    {
        public T GetPostDataJsonFromRequest<T>(IHttpListenerRequest request) where T : IPostCommand
        {
            // A substring test rather than equality lets values such as "application/json;
            // charset=utf-8" pass.
            if (!request.ContentType.Contains("application/json"))
            {
                throw new HttpListenerException((int)HttpStatusCode.BadRequest, "handler requires a JSON content-type");
            }

            var jsonBytes = Encoding.UTF8.GetBytes(ReadPostDataFromRequest(request));

            var serializeService = new SerializeService();
            var command = serializeService.ReadObjectFromBytes<T>(jsonBytes);


            CommandParser.AssertCommandValid(command);
            command.Validate();

            return command;
        }

        private string ReadPostDataFromRequest(IHttpListenerRequest request)
        {
            try
            {
                using var reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding);
                return reader.ReadToEnd();
            }
            catch (Exception)
            {
                // A read failure is swallowed and yields an empty body, so deserialization then
                // works on zero bytes rather than the read error being reported here.
                return string.Empty;
            }
        }
    }
}
