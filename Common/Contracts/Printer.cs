/*
 * Describes a target printer: host and port, vendor, delivery method, name, location, accounting
 * type, job encoding, print queue and system tags. Two printers are equal when their host names
 * match ignoring case, whatever the other fields hold, so hash-based sets and dictionaries keep
 * one entry per host.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Contracts
{
    public class Printer
    {
        public Printer(string hostName, int port, PrinterVendor vendor, DeliveryMethod deliveryMethod, string name,
            string location, DeviceAccountingType accountingType, string jobEncoding, string printQueue,
            IEnumerable<Tag> systemTags)
        {
            HostName = hostName;
            Port = port;
            Vendor = vendor;
            DeliveryMethod = deliveryMethod;
            Name = name;
            Location = location;
            AccountingType = accountingType;
            // Encoding.GetEncoding throws for a null or unknown name, so an invalid jobEncoding
            // makes construction fail.
            JobEncoding = Encoding.GetEncoding(jobEncoding);
            PrintQueue = printQueue;
            SystemTags = systemTags;
        }

        public string HostName { get; }

        public int Port { get; }

        public PrinterVendor Vendor { get; }

        public DeliveryMethod DeliveryMethod { get; }

        public string Name { get; }

        public string Location { get; }

        public DeviceAccountingType AccountingType { get; }

        /// <summary>
        /// The Encoding object itself is not serialized; the name below is written instead.
        /// </summary>
        [JsonIgnore]
        public Encoding JobEncoding { get; }

        /// <summary>
        /// Writes the encoding's web name, e.g. "utf-8", under the key jobEncoding, the same name
        /// the constructor's parameter takes.
        /// </summary>
        [JsonProperty("jobEncoding")]
        private string JobEncodingName => JobEncoding.WebName;

        public string PrintQueue { get; }

        public IEnumerable<Tag> SystemTags { get; }

        public override bool Equals(object obj)
        {
            return obj is Printer printer && string.Equals(HostName, printer.HostName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same case-insensitive comparison as Equals so equal printers hash alike; a null
        /// host hashes to 0, and two printers with null hosts are equal.
        /// </summary>
        public override int GetHashCode()
        {
            return HostName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(HostName);
        }

        public override string ToString()
        {
            return $"Name [{Name}], host [{HostName}]:[{Port}], queue [{PrintQueue}], vendor [{Vendor}], " +
                   $"delivery [{DeliveryMethod}], location [{Location}], accounting [{AccountingType}], encoding [{JobEncoding.WebName}]";
        }
    }
}
