/*
 * Exercises a converter between PROFINET names and DNS names of station, and the CRC helper it
 * uses for its suffixes. The Crc and Encode helpers build expected values: Crc recomputes the
 * suffix for an escaped name, and Encode reads the text back out of the converter's StringBuilder.
 * Successful encodes lower-case and escape each label and append a CRC to the escaped controller
 * and IO-system labels. Decoding must restore the lower-case name. Error cases check both the
 * returned status and what is left in the output or out parameter.
 */
using System;
using System.Globalization;
using System.Text;
using dnsservices;
using Siemens.Welrator.HwConfiguration.Basics.Utilities;
using Xunit;
using Status = dnsservices.PnNameConverter.DnsNameConvertStatus;

namespace PortServices.Tests
{
    /// <summary>
    /// Tests of PnNameConverter and CrcUtilities; expected names follow the escape table, CRCs come from CrcUtilities.
    /// </summary>
    public class PortServicesTests
    {
        /// <summary>A label one character longer than DNS allows.</summary>
        private static readonly string s_Label64 = new string('a', 64);
        /// <summary>Two labels of the maximum length, 127 characters.</summary>
        private static readonly string s_TwoLabels63 = new string('a', 63) + "." + new string('a', 63);

        /// <summary>Encode errors: controller, interface and IO-system name with the expected status.</summary>
        public static readonly TheoryData<string, string, string, Status> s_EncodeErrors = new TheoryData<string, string, string, Status>
        {
            { "\ud800", null, null, Status.InvalidCpuName },
            { "plc", "\ud800", null, Status.InvalidInterfaceName },
            { "plc", null, "\ud800", Status.InvalidIOSystemName },
            { s_Label64, null, null, Status.CpuNameLengthExceeded },
            { "plc", s_Label64, null, Status.InterfaceNameLengthExceeded },
            { "plc", null, s_Label64, Status.IOSystemNameLengthExceeded },
            { s_TwoLabels63 + "." + s_TwoLabels63, null, null, Status.TotalLengthExceeded },
            { s_TwoLabels63, s_TwoLabels63, null, Status.TotalLengthExceeded },
        };

        /// <summary>
        /// The CRC suffix of an escaped name: CRC-16 over its UTF-8 bytes, four lower-case hex digits.
        /// </summary>
        private static string Crc(string escapedName)
        {
            // Format "x4" gives lower-case hex padded to at least four digits, so a CRC of 0xBB3D
            // becomes "bb3d".
            return CrcUtilities.CalculateCrc(Encoding.UTF8.GetBytes(escapedName)).ToString("x4");
        }

        /// <summary>
        /// Encodes into a new StringBuilder and hands back its text.
        /// </summary>
        private static Status Encode(string cpuOrHeadName, string interfaceName, string ioSystemName, out string dnsName)
        {
            StringBuilder output = new StringBuilder();
            // Callers rely on the builder staying empty when the status is an error.
            Status status = PnNameConverter.EncodePnNameOfStation(cpuOrHeadName, interfaceName, ioSystemName, output);
            dnsName = output.ToString();
            return status;
        }

        [Fact]
        public void CalculateCrc_GivesCrc16ArcCheckValue()
        {
            // "123456789" is the usual CRC check input, and 0xBB3D is the published CRC-16/ARC
            // result for it.
            Assert.Equal(0xBB3DUL, CrcUtilities.CalculateCrc(Encoding.ASCII.GetBytes("123456789")));
            Assert.Throws<ArgumentNullException>(() => CrcUtilities.CalculateCrc(null));
        }

        [Fact]
        public void Encode_ControllerInterfaceAndIOSystem()
        {
            string dnsName;
            Assert.Equal(Status.NoError, Encode("PLC_1", null, null, out dnsName));
            Assert.Equal("plcxb1d0ed", dnsName);
            // The interface label is escaped but gets no CRC of its own. The space in each name
            // appears as "xa", and only the IO-system label gets a suffix from Crc.
            Assert.Equal(Status.NoError, Encode("PLC_1", "PROFINET interface_1", "PROFINET IO-System", out dnsName));
            Assert.Equal("plcxb1d0ed.profinetxainterfacexb1.profinetxaio-system" + Crc("profinetxaio-system"), dnsName);
        }

        [Fact]
        public void Decode_ControllerName()
        {
            string name;
            Assert.Equal(Status.NoError, PnNameConverter.DecodePnNameOfStation("plcxb1d0ed", out name));
            Assert.Equal("plc_1", name);
            // A plain middle label such as "if" passes through unchanged.
            Assert.Equal(Status.NoError, PnNameConverter.DecodePnNameOfStation("plcxb1d0ed.if.profinetxaio-system" + Crc("profinetxaio-system"), out name));
            Assert.Equal("plc_1.if.profinet io-system", name);
        }

        /// <summary>
        /// Each escaping rule, and the decoding back; escapedName is null where nothing needs escaping,
        /// so the name stays as it is with no CRC, and decoding it finds no CRC.
        /// </summary>
        [Theory]
        [InlineData("1plc", "xd1plc")]
        [InlineData("-plc-", "xqplcxq")]
        [InlineData("port-001", "xport-001")]
        [InlineData("a..b", "a.x3.b")]
        [InlineData("a~\U0001F600", "axh7exhf09f9880")]
        [InlineData("Müller_1", "müllerxb1")]
        [InlineData("Box-1", null)]
        public void Encode_EscapesByTable_AndDecodeRestores(string cpuOrHeadName, string escapedName)
        {
            // Encoding drops case, so the decoder can only give back the lower-cased text.
            string lowerCaseName = cpuOrHeadName.ToLower(CultureInfo.CurrentCulture);
            // The expected DNS name is the IDNA ASCII form of the escaped name plus its CRC. ASCII
            // input stays as it is, while "müller" becomes an xn-- label.
            string expected = escapedName == null ? lowerCaseName : new IdnMapping().GetAscii(escapedName + Crc(escapedName));
            string dnsName;
            Assert.Equal(Status.NoError, Encode(cpuOrHeadName, null, null, out dnsName));
            Assert.Equal(expected, dnsName);
            string name;
            // Names that needed no escaping carry no CRC, so decoding reports InvalidCrc but still
            // returns the name.
            Assert.Equal(escapedName == null ? Status.InvalidCrc : Status.NoError, PnNameConverter.DecodePnNameOfStation(dnsName, out name));
            Assert.Equal(lowerCaseName, name);
        }

        [Fact]
        public void Encode_NullControllerName_Throws()
        {
            // A null controller name throws, while a null interface or IO-system name simply
            // leaves that label out.
            Assert.Throws<ArgumentNullException>(() => PnNameConverter.EncodePnNameOfStation(null, null, null, new StringBuilder()));
        }

        [Theory]
        [MemberData(nameof(s_EncodeErrors), DisableDiscoveryEnumeration = true)]
        public void Encode_InvalidOrTooLongName_GivesStatusAndNoOutput(string cpuOrHeadName, string interfaceName, string ioSystemName, Status expected)
        {
            string dnsName;
            Assert.Equal(expected, Encode(cpuOrHeadName, interfaceName, ioSystemName, out dnsName));
            // Any error status must leave the output builder empty.
            Assert.Equal("", dnsName);
        }

        /// <summary>
        /// Empty input and the malformed punycode label "xn--a" give InvalidIdn and echo the input
        /// back. A trailing NUL character is ignored.
        /// </summary>
        [Theory]
        [InlineData("", Status.InvalidIdn, "")]
        [InlineData("xn--a", Status.InvalidIdn, "xn--a")]
        [InlineData("plcxb1d0ed\0", Status.NoError, "plc_1")]
        public void Decode_Input(string dnsName, Status expected, string expectedName)
        {
            string name;
            Assert.Equal(expected, PnNameConverter.DecodePnNameOfStation(dnsName, out name));
            Assert.Equal(expectedName, name);
        }

        [Theory]
        [InlineData("ax0", Status.InvalidEscapeSequence)]
        [InlineData("ax", Status.InvalidEscapeSequence)]
        [InlineData("axhff", Status.InvalidUnicodeString)]
        [InlineData("axhc3", Status.InvalidUnicodeString)]
        public void Decode_BadEscapeAfterValidCrc(string escapedName, Status expected)
        {
            string name;
            // The appended CRC is valid, so any failure comes from escape parsing. "x0" and a bare
            // trailing "x" are not valid escapes. "xhff" and "xhc3" yield bytes that are not valid
            // UTF-8, since 0xff never occurs in UTF-8 and 0xc3 is a lead byte with no
            // continuation.
            Assert.Equal(expected, PnNameConverter.DecodePnNameOfStation(escapedName + Crc(escapedName), out name));
            // On these failures the name is returned in its escaped form, without the CRC.
            Assert.Equal(escapedName, name);
        }
    }
}
