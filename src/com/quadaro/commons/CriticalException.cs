/*
 * An Exception that adds nothing but its own type and a message.
 */
using System;

namespace com.quadaro.commons
{
    public class CriticalException : Exception
    {
        public CriticalException(string message) : base(message)
        {
        }
    }
}
