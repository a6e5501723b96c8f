/*
 * An exception type that can be raised either with no message or with a caller-supplied message.
 */
using System;

namespace PriraRen.Common
{
    public class ControllerToolsException : Exception
    {
        public ControllerToolsException()
        {
        }

        public ControllerToolsException(string message)
            : base(message)
        {
        }
    }
}
