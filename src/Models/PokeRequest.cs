using System;
using System.Text.Json.Serialization;

namespace MibeFen.Models
{
    public class PokeRequest
    {
        public long Id { get; set; }

        public string RequestType { get; set; } = string.Empty;

        public string RequestPayload { get; set; } = string.Empty;

        public DateTime ReceivedTimestamp { get; set; } = DateTime.Now;

        public string Status { get; set; } = "Pending";

        public string? ErrorMessage { get; set; }

        public PokeRequest() { }

        public PokeRequest(string requestType, string requestPayload)
        {
            // A null type or payload throws, but empty strings are accepted.
            RequestType = requestType ?? throw new ArgumentNullException(nameof(requestType));
            RequestPayload = requestPayload ?? throw new ArgumentNullException(nameof(requestPayload));
            ReceivedTimestamp = DateTime.Now;
            Status = "Pending";
        }

        public override string ToString()
        {
            // ToLocalTime keeps a Local-kind time as it is, but treats an Unspecified-kind time as
            // UTC and shifts it.
            return $"ID: {Id}, Type: {RequestType}, Status: {Status}, Received: {ReceivedTimestamp.ToLocalTime()}";
        }
    }
}
