using System;
using System.Net.NetworkInformation;

namespace Ixdalin.Net.Amc.Communications
{
    /// <summary>
    /// DCS format description: see 716292_resourcesAndTechDoc/geprueftFuerFW_V619/
    /// TargetAMC_Requirements/Security_Subchapter/HxH_key_derivation/HxH_Key_Deriv_Param.pdf
    /// </summary>
    internal class DeviceCommunicationSalt
    {
        /// <summary>
        /// A DCS is valid only at exactly 28 or 32 characters; lengths in between are rejected.
        /// </summary>
        private const int _dcsMinLength = 28;
        private const int _dcsMaxLength = 32;
        /// <summary>
        /// The MAC address is the 12 characters right after the leading 'M', at indexes 1 to 12.
        /// </summary>
        private const int _startIndexOfMacAddress = 1;
        private const int _macAddressLength = 12;
        // Start index of Serial number following the fixed string ";SN:"
        private const int _startIndexOfSerialNumber = 14;
        /// <summary>
        /// Index 13 must hold 'S' (case-insensitive); the serial number starts one past it.
        /// </summary>
        private const int _serialNumberPrefixStartIndex = 13;
        private const int _serialNumberLength = 1;

        /// <summary>
        /// Gets the <see cref="DeviceCommunicationSalt"/>.
        /// </summary>
        public string Dcs { get; }

        /// <summary>
        /// Gets the <see cref="PhysicalAddress"/>.
        /// </summary>
        public PhysicalAddress MacAddress { get; }

        /// <summary>
        /// Gets the device SerialNumber.
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// Creates DeviceCommunicationSalt instance with a valid DCS.
        /// </summary>
        /// <param name="dcs">Device Communication Salt</param>
        public DeviceCommunicationSalt(string dcs)
        {
            if (string.IsNullOrEmpty(dcs))
            {
                // An empty string also throws ArgumentNullException here, not FormatException.
                throw new ArgumentNullException(nameof(dcs));
            }

            if (!IsValidDcs(dcs))
            {
                throw new FormatException("Invalid DCS format.");
            }

            Dcs = dcs;
            // PhysicalAddress.Parse throws FormatException if those 12 characters are not hex
            // digits, even after IsValidDcs passed.
            MacAddress = PhysicalAddress.Parse(dcs.Substring(_startIndexOfMacAddress, _macAddressLength));
            // The serial number runs to the end of the string, so it is 14 characters for a
            // 28-character DCS and 18 for a 32-character one.
            SerialNumber = dcs.Substring(_startIndexOfSerialNumber);
        }

        private static bool IsValidDcs(string dcs)
        {
            if (dcs.Length == _dcsMinLength || dcs.Length == _dcsMaxLength)
            {
                if (dcs.StartsWith("M", StringComparison.InvariantCultureIgnoreCase))
                {
                    return dcs.Substring(_serialNumberPrefixStartIndex, _serialNumberLength)
                              .Equals("S", StringComparison.InvariantCultureIgnoreCase);
                }
            }

            return false;
        }
    }
}
