/*
 * An Exception subtype that adds nothing beyond passing its message to the base.
 */
using System;


namespace Telrotia.Validation.Servicies
{
    public class IdAlreadyDefinedInQueueException : Exception
    {
        public IdAlreadyDefinedInQueueException(string message) : base(message)
        {
        }
    }
}
