using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

namespace Tools
{
    /// <summary>
    /// Represents a range of ip-addresses
    /// The whole range of valid ip-addresses can be enumerated with <code>ValidHosts</code>
    /// </summary>
    public class IPRange
    {
        /// <summary>
        /// stores the specified segments to enumerate through
        /// </summary>
        private IPSegment[] _range;

        /// <summary>
        /// addresses excluded from the enumeration
        /// </summary>
        private Dictionary<uint, byte> _blackList = new Dictionary<uint, byte>();

        /// <summary>
        /// addresses enumerated even if they are blacklisted
        /// </summary>
        private Dictionary<uint, byte> _whiteList = new Dictionary<uint, byte>();

        /// <summary>
        /// <para>The default seperator for the <code>GetSegmentFromString</code> method if not specified otherwise</para>
        /// </summary>
        private const char defaultSeperator = ' ';

        /// <summary>
        /// <para>Returns an array of <code>IPSegment</code> generated from a string</para>
        /// <para>The format of the string and the seperator can be specified</para>
        /// <example>String: <code>"192.168.1.0/24 192.168.51.0/24 192.168.62.0/23"</code> Seperator: <code>" "</code></example>
        /// </summary>
        /// <param name="s">the format of the string e.g. 192.168.1.0/24</param>
        /// <param name="listseperator">the char which seperates different ranges</param>
        /// <returns></returns>
        public static IPSegment[] GetSegmentFromString(string s, char listseperator = defaultSeperator)
        {
            //check that seperator isn't invalid
            if (listseperator == '/')
            {
                throw new ArgumentException("'/' is an invalid listseperator because '/' is used to seperate the ip-part from the mask-part");
            }

            //empty or null string
            if (s == null || s.Trim().Equals(""))
            {
                // Returns null rather than an empty array. The array constructor treats a null
                // blacklist or whitelist as none, but rejects a null range.
                return null;
            }

            //split string and generate ips
            string[] ips = s.Split(new char[] { listseperator });
            var segments = new List<IPSegment>(ips.Length);
            for (int i = 0; i < ips.Length; i++)
            {
                if (ips[i] != null && !ips[i].Trim().Equals(""))
                {
                    if (!ips[i].Contains("/"))
                    {
                        var ip = new IPSegment(ips[i], null);
                        segments.Add(ip);
                    }
                    else
                    {
                        string[] split = ips[i].Split(new char[] { '/' });

                        var ip = new IPSegment(split[0], split[1]);
                        segments.Add(ip);
                    }
                }
            }

            return segments.ToArray();
        }

        /// <summary>
        /// The chained constructor runs first, so a blank range is already rejected with
        /// ArgumentException there. A '/' separator throws as well.
        /// </summary>
        public IPRange(string range, string blackList = null, string whiteList = null, char listseperator = defaultSeperator) :
            this(
            GetSegmentFromString(range, listseperator),
            GetSegmentFromString(blackList, listseperator),
            GetSegmentFromString(whiteList, listseperator)
            )
        {
            if (range == null || range.Trim().Equals(""))
            {
                throw new ArgumentException("Range can't be null or empty!");
            }
        }

        /// <summary>
        /// A null range throws. A null blacklist or whitelist means none.
        /// </summary>
        public IPRange(IPSegment range, IPSegment blackList = null, IPSegment whiteList = null)
            : this(
            new IPSegment[] { range },
            blackList == null ? new IPSegment[0] : new IPSegment[] { blackList },
            whiteList == null ? new IPSegment[0] : new IPSegment[] { whiteList }
            )
        {
            if (range == null)
            {
                throw new ArgumentException("Range can't be null");
            }
        }

        /// <summary>
        /// Blacklist and whitelist are expanded to every host address up front, so memory grows
        /// with their size. Range segments are enumerated lazily.
        /// </summary>
        public IPRange(IPSegment[] range, IPSegment[] blackList, IPSegment[] whiteList)
        {
            System.Diagnostics.Debug.Assert(range != null);

            if (range == null || range.Length == 0)
            {
                throw new ArgumentException("Range can't be null or empty");
            }

            this._range = range;

            if (blackList != null)
            {
                foreach (var item in blackList)
                {
                    foreach (var ip in item.Hosts())
                    {
                        // The dictionary acts as a set, with a placeholder byte value. Addresses
                        // listed more than once collapse into one entry.
                        this._blackList[ip] = 0;
                    }
                }
            }

            if (whiteList != null)
            {
                foreach (var item in whiteList)
                {
                    foreach (var ip in item.Hosts())
                    {
                        this._whiteList[ip] = 0;
                    }
                }
            }
        }

        public IEnumerable<uint> ValidHosts()
        {
            foreach (var segment in _range)
            {
                foreach (var ip in segment.Hosts())
                {
                    // A whitelisted address only counts when it is also blacklisted, and whitelist
                    // entries outside the range are never yielded. Overlapping range segments
                    // yield the same address more than once.
                    if (!this._blackList.ContainsKey(ip) || (this._blackList.ContainsKey(ip) && this._whiteList.ContainsKey(ip)))
                    {
                        yield return ip;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first address of test, in enumeration order, that is also valid in pool, as
        /// dotted text. Returns null when they do not overlap. The whole pool is expanded into the
        /// cache first, so cost grows with its size.
        /// </summary>
        public static string Contains_String(IPRange pool, IPRange test)
        {
            // cache IP pool for quick checks
            Dictionary<UInt32, byte> cache = new Dictionary<uint, byte>();

            foreach (var ip in pool.ValidHosts())
            {
                cache[ip] = 0;
            }

            foreach (var ip in test.ValidHosts())
            {
                if (cache.ContainsKey(ip))
                {
                    return Tools.IpHelpers.ToIpString(ip);
                }
            }

            return null;
        }
        public static bool Contains(IPRange pool, IPRange test)
        {
            return Contains_String(pool, test) != null;
        }
    }
    
    /// <summary>
    /// Contains a few usefull methods to convert ips between their uint form and strings in normal ip format
    /// </summary>
    public static class IpHelpers
    {
        /// <summary>
        /// Allows to convert an uint into a ipaddress by returning all four segments seperated by dots as a whole ip address
        /// </summary>
        /// <param name="value">ipaddress as uint to convert into a string</param>
        /// <returns></returns>
        public static string ToIpString(this uint value)
        {
            uint mask = 0xff000000;
            var octets = new string[4];
            for (int i = 0; i < 4; i++)
            {
                var masked_value = (value & mask);
                var octet = masked_value >> ((3 - i) * 8);

                mask = mask >> 8;
                octets[i] = octet.ToString(CultureInfo.InvariantCulture);
            }

            return string.Join(".", octets);
        }

        /// <summary>
        /// Parses an ip to an uint, or a mask length to the corresponding mask
        /// </summary>
        /// <param name="ipAddress">ipaddress to convert</param>
        /// <returns></returns>
        public static uint ParseIp(this string ipAddress)
        {
            // Exactly four dot-separated pieces are read as an address. Anything else is taken as
            // a prefix length: "24" gives 0xFFFFFF00, which is 255.255.255.0.
            var ipAddressPieces = ipAddress.Split(new char[] { '.' });
            uint ret = 0;
            
            if(ipAddressPieces.Length != 4)
            {
                ret = (uint)((ulong)uint.MaxValue << (32 - Int32.Parse(ipAddressPieces[0])));
            }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    ret = ret << 8;
                    ret += UInt32.Parse(ipAddressPieces[i]);
                }
            }

            return ret;
        }

        /// <summary>
        /// just a call to <code>System.Net.IPAddress.Parse(value.ToIpString());</code>
        /// </summary>
        /// <param name="value">a single uint to convert into an IPAddress</param>
        /// <returns></returns>
        public static System.Net.IPAddress ToIPAddress(this uint value)
        {
            // Converts via dotted text, so the address uses the same byte order as ToIpString.
            return System.Net.IPAddress.Parse(value.ToIpString());
        }

        /// <summary>
        /// formats an ip so that all segments of the ip are getting filled up with zeros
        /// 192.168.0.1 --> 192.168.000.001
        /// </summary>
        /// <param name="ipAddress">ip address to convert</param>
        /// <returns></returns>
        public static string IpWithZeroPadding(this string ipAddress)
        {
            var ipAddressPieces = ipAddress.Split(new char[] { '.' });

            var ret = new string[ipAddressPieces.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                // Each piece is parsed as a number first, so existing leading zeros are
                // normalised: "01" and "1" both give "001".
                ret[i] = string.Format("{0:000}", short.Parse(ipAddressPieces[i]));
            }

            return string.Join(".", ret);
        }
    }
}
