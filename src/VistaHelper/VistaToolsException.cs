/*
 * Exception type derived from ApplicationException, whose three constructors forward an optional
 * message and inner exception to the base.
 */
using System;

namespace GaltaVan.VistaHelper
{
    internal class VistaToolsException : ApplicationException
    {
        internal VistaToolsException()
            : base()
        {
        }
        internal VistaToolsException(string message)
            : base(message)
        {
        }
        internal VistaToolsException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
