/*
 * Pairs a provider's display name with the value passed on when it is chosen.
 */
namespace Prilarex
{
    public class AttachedCSP
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }
}
