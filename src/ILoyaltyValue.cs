/*
 * Loyalty value contract: an integer value, a Points or Amount type, and a string encoding.
 */
using System;

namespace Ralvonia.HostComms
{
    public interface ILoyaltyValue
    {
        String Encode();

        LoyaltyType Type { get; }

        int Value { get; }
    }
}
