/*
 * Defines an exception type that carries only a caller-supplied message and no other state.
 */
namespace LanteLor.Exceptions
{
    public class PortUnavailableException : Exception
    {
        public PortUnavailableException(string message) : base(message)
        {
        }
    }
}
