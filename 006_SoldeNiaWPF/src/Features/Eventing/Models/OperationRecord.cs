/*
 * Holds one operation log line (timestamp, service, description, data) and reads or writes it as
 * comma-separated text.
 */
using System;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    public class OperationRecord
    {
        public OperationRecord(DateTimeOffset timestamp, string service, string description, string data)
        {
            Timestamp = timestamp;
            Service = service;
            Description = description;
            Data = data;
        }

        public string Data { get; }
        public string Description { get; set; }
        public string ProjectPlanItem { get; set; } = string.Empty;
        public string Service { get; set; }
        public DateTimeOffset Timestamp { get; }

        public static bool TryParse(string line, out OperationRecord? record)
        {
            // Captures up to four comma-separated groups, the second required; absent groups
            // become empty strings. Text after a fourth comma is ignored, and a line without any
            // comma fails. Example: a valid timestamp followed by ",Sonar,Ping" yields Service
            // Sonar, Description Ping and empty Data.
            Match m = Regex.Match(line, @"([^,]*),([^,]*)(?:,([^,]*)(?:,([^,]*))?)?");
            if (m.Success)
            {
                // A match whose first group is not a valid timestamp still returns false.
                if (DateTimeOffset.TryParse(m.Groups[1].Value, out var timestamp))
                {
                    record = new OperationRecord(timestamp, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);
                }
                else
                {
                    record = null;
                    return false;
                }
            }
            else
            {
                record = null;
            }
            return m.Success;
        }

        public override string ToString()
        {
            return $"{Timestamp},{Service},{Description},{Data}";
        }
    }
}
