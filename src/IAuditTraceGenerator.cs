/*
 * Exposes a single read-only 64-bit number through a getter.
 */
using System;

namespace Ralvonia.HostComms
{
    interface IAuditTraceGenerator
    {
        Int64 NextNumber { get; }
    }
}
