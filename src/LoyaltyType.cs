/*
 * Two kinds of loyalty value: Points or Amount.
 */
namespace Ralvonia.HostComms
{
    public enum LoyaltyType
    {
        Points, Amount
    }
}
