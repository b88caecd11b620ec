using System;

namespace MibeFen.Models
{
    public class ProxyEntry
    {
        public long Id { get; set; }
        public string ProxyAddress { get; set; } = string.Empty;
        public string TestStatus { get; set; } = "Untested";
        public bool IsActive { get; set; } = true;
        public DateTime DateAdded { get; set; } = DateTime.Now;

        public ProxyEntry() { }

        /// <summary>
        /// Only this constructor rejects blank addresses; the parameterless one and the setter
        /// accept any value.
        /// </summary>
        public ProxyEntry(string proxyAddress)
        {
            if (string.IsNullOrWhiteSpace(proxyAddress))
                throw new ArgumentException("Proxy address cannot be null or whitespace.", nameof(proxyAddress));
            ProxyAddress = proxyAddress;
        }

        public override string ToString()
        {
            // Coalesces because the property setter still accepts null.
            return ProxyAddress ?? string.Empty;
        }
    }
}
