/*
 * Application-specific exception that carries a message and, optionally, the exception that caused
 * it.
 */
using System;

namespace Burst.Bcl;

class BclAppException : Exception
{
    public BclAppException(string message) : base(message)
    {
    }

    public BclAppException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
