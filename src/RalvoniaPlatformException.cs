/*
 * Exception the platform throws for local failures, such as settings that fail to load in
 * Initialise or echoed fields that do not match the request.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralvonia.HostComms
{
    /// <summary>
    /// Thrown if an unhandled terminal exception occurs.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class RalvoniaPlatformException : Exception
    {
        public RalvoniaPlatformException() : base() { }

        public RalvoniaPlatformException(string message): base(message) { }

        public RalvoniaPlatformException(string message, Exception innerException): base(message, innerException) { }

        /// <summary>
        /// Serialization constructor that rebuilds the exception from serialized data.
        /// </summary>
        public RalvoniaPlatformException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

    }
}
