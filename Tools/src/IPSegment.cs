using System.Collections.Generic;

namespace Tools
{
    /// <summary>
    /// One segment of an IPRange: an address with an optional mask, given as a prefix length
    /// ("24") or dotted ("255.255.255.0"). Without a mask the segment is the one address.
    /// </summary>
    public class IPSegment
    {
        private readonly uint ip;
        private readonly uint mask;

        public IPSegment(string ip, string mask)
        {
            this.ip = ip.Trim().ParseIp();
            this.mask = mask == null ? uint.MaxValue : mask.Trim().ParseIp();
        }

        /// <summary>
        /// The host addresses of the segment: network and broadcast address left out, except where
        /// the segment has no other address (a /31 or /32).
        /// </summary>
        public IEnumerable<uint> Hosts()
        {
            uint network = ip & mask;
            uint broadcast = network | ~mask;
            if (broadcast - network < 2)
            {
                for (ulong a = network; a <= broadcast; a++) yield return (uint)a;
                yield break;
            }
            for (uint a = network + 1; a < broadcast; a++) yield return a;
        }
    }
}
