/*
 * Parameterless exception type that adds no message, data or inner exception of its own.
 */
using System;

namespace ObmeLia.Exceptions
{
    public class InvalidPathException : Exception
    {
        public InvalidPathException() { }
    }
}
