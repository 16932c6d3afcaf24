using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Siemens.Welrator.HwConfiguration.Basics.Utilities;
using System.Text.RegularExpressions;

namespace dnsservices
{
    /// <summary>
    /// Converts a PROFINET name of station between its parts and one DNS name. If any part needed
    /// escaping, a four-hex-digit CRC is added to the controller name and to any IO-system name.
    /// Names that needed no escaping go out as they are, with no CRC.
    /// </summary>
    public static class PnNameConverter
    {
        /// <summary>
        /// Escape-Table für Sonderzeichen für die Konvertierung zwischen Dns-Namen und Unicode-Namen.
        /// </summary>
        private static Dictionary<string, string> s_DnsLabelEscapeTable;
        /// <summary>
        /// Encoder für UTF8.
        /// </summary>
        private static UTF8Encoding s_Utf8Encoder;
        /// <summary>
        /// Umschaltzeichen "ESCAPE" im modifizierten DNS-Format (IDN)
        /// </summary>
        private const char c_DnsLabelEscapeChar = 'x';
        /// <summary>
        /// Maximum length of a DNS-name including dots.
        /// </summary>
        private const int c_DnsNameMaxLength = 255-15; // 240
        private const string c_Dot = ".";
        /// <summary>
        /// Builds the shared encoder and escape table on first use. Every method that reads them
        /// calls this first.
        /// </summary>
        private static void Initialize()
        {
            if (s_Utf8Encoder == null)
            {
                s_Utf8Encoder = new UTF8Encoding();
            }
            if (s_DnsLabelEscapeTable == null)
            {
                s_DnsLabelEscapeTable = new Dictionary<string, string>();
                // Each key is written as 'x' followed by its value. No value is a prefix of
                // another and 'h' is not a value, so the decoder can take the first match and keep
                // "xh" for the hex form. The empty key turns an empty label into "x3", e.g. "a..b"
                // becomes "a.x3.b".
                s_DnsLabelEscapeTable.Add("", "3");
                s_DnsLabelEscapeTable.Add(" ", "a");
                s_DnsLabelEscapeTable.Add("!", "1");
                s_DnsLabelEscapeTable.Add("\"", "c");
                s_DnsLabelEscapeTable.Add("#", "e");
                s_DnsLabelEscapeTable.Add("$", "f");
                s_DnsLabelEscapeTable.Add("%", "g");
                s_DnsLabelEscapeTable.Add("&", "i");
                s_DnsLabelEscapeTable.Add("\'", "j");
                s_DnsLabelEscapeTable.Add("(", "k");
                s_DnsLabelEscapeTable.Add(")", "l");
                s_DnsLabelEscapeTable.Add("*", "m");
                s_DnsLabelEscapeTable.Add("+", "n");
                s_DnsLabelEscapeTable.Add(",", "o");
                s_DnsLabelEscapeTable.Add("-", "q");
                s_DnsLabelEscapeTable.Add("/", "r");
                s_DnsLabelEscapeTable.Add("0", "d0");
                s_DnsLabelEscapeTable.Add("1", "d1");
                s_DnsLabelEscapeTable.Add("2", "d2");
                s_DnsLabelEscapeTable.Add("3", "d3");
                s_DnsLabelEscapeTable.Add("4", "d4");
                s_DnsLabelEscapeTable.Add("5", "d5");
                s_DnsLabelEscapeTable.Add("6", "d6");
                s_DnsLabelEscapeTable.Add("7", "d7");
                s_DnsLabelEscapeTable.Add("8", "d8");
                s_DnsLabelEscapeTable.Add("9", "d9");
                s_DnsLabelEscapeTable.Add(":", "s");
                s_DnsLabelEscapeTable.Add(";", "t");
                s_DnsLabelEscapeTable.Add("<", "4");
                s_DnsLabelEscapeTable.Add("=", "v");
                s_DnsLabelEscapeTable.Add(">", "w");
                s_DnsLabelEscapeTable.Add("?", "y");
                s_DnsLabelEscapeTable.Add("@", "z");
                s_DnsLabelEscapeTable.Add("[", "2");
                s_DnsLabelEscapeTable.Add("\\", "u");
                s_DnsLabelEscapeTable.Add("]", "5");
                s_DnsLabelEscapeTable.Add("_", "b");
                s_DnsLabelEscapeTable.Add("`", "6");
                s_DnsLabelEscapeTable.Add("p", "p");
                // A literal 'x' is doubled so the decoder never reads it as the start of an
                // escape.
                s_DnsLabelEscapeTable.Add("x", "x");
                s_DnsLabelEscapeTable.Add("{", "7");
                s_DnsLabelEscapeTable.Add("|", "8");
                s_DnsLabelEscapeTable.Add("}", "9");
            }
        }
        /// <summary>
        /// Statuscodes die Rückgabewerte der Umwandlungsmethoden sind.
        /// </summary>
        public enum DnsNameConvertStatus
        {
            NoError = 0,
            InvalidCpuName = 1,
            CpuNameLengthExceeded = 2,
            InvalidInterfaceName = 3,
            InterfaceNameLengthExceeded = 4,
            InvalidIOSystemName = 5,
            IOSystemNameLengthExceeded = 6,
            TotalLengthExceeded = 7,
            InvalidIdn = 8,
            InvalidEscapeSequence = 9,
            InvalidCrc = 10,
            InvalidUnicodeString = 11
        }
        /// <summary>
        /// Umwandlung eines PROFINET-Namens aus seinen Komponenten in einen DNS-Namen.
        /// </summary>
        /// <param name="cpuOrHeadName">PROFINET-Name des Controllers.</param>
        /// <param name="interfaceName">PROFINET-Name der Schnittstelle am Controller.</param>
        /// <param name="ioSystemName">PROFINET-Name des PROFINET-Systems an der Schnittstelle.</param>
        /// <param name="output">Stringbuilder, an den das Ergebnis angehängt wird.</param>
        /// <returns>Fehlercode.</returns>
        public static DnsNameConvertStatus EncodePnNameOfStation(string cpuOrHeadName, string interfaceName, string ioSystemName, StringBuilder output)
        {
            if (cpuOrHeadName == null)
            {
                throw new ArgumentNullException("cpuOrHeadName");
            }
            bool escapingNeededForCpuName;
            string convertedCpuName;
            // Lower-cased with the current culture. The decoder lower-cases the same way before it
            // checks the CRC.
            string lowerCaseCpuName = cpuOrHeadName.ToLower(CultureInfo.CurrentCulture);
            // Only the controller name passes true, so only its first label is checked for the
            // port-name form.
            if (EscapeDnsName(lowerCaseCpuName, out convertedCpuName, out escapingNeededForCpuName, true) != DnsNameConvertStatus.NoError)
            {
                output = null;
                return DnsNameConvertStatus.InvalidCpuName;
            }
            bool escapingNeededForInterfaceName = false;
            string convertedInterfaceName = null;
            string lowerCaseInterfaceName = null;
            if (interfaceName != null)
            {
                lowerCaseInterfaceName = interfaceName.ToLower(CultureInfo.CurrentCulture);
                if (EscapeDnsName(lowerCaseInterfaceName, out convertedInterfaceName, out escapingNeededForInterfaceName, false) != DnsNameConvertStatus.NoError)
                {
                    output = null;
                    return DnsNameConvertStatus.InvalidInterfaceName;
                }
            }
            bool escapingNeededForIOSystemName = false;
            string convertedIOSystemName = null;
            string lowerCaseIOSystemName = null;
            if (ioSystemName != null)
            {
                lowerCaseIOSystemName = ioSystemName.ToLower(CultureInfo.CurrentCulture);
                if (EscapeDnsName(lowerCaseIOSystemName, out convertedIOSystemName, out escapingNeededForIOSystemName, false) != DnsNameConvertStatus.NoError)
                {
                    output = null;
                    return DnsNameConvertStatus.InvalidIOSystemName;
                }
            }
            string processedCpuName;
            string processedInterfaceName;
            string processedIOSystemName;
            // Escaping in any one part adds the CRCs. Each CRC is computed over the escaped text,
            // before IDN conversion.
            bool crcRequired = (escapingNeededForCpuName || escapingNeededForInterfaceName || escapingNeededForIOSystemName);
            if (crcRequired)
            {
                // Wenn Escaping stattgefunden hat, wird die CRC des umgewandelten Controllernamens bzw. IO-Systemnamens
                // berechnet und an diesen Namen angehängt.
                processedCpuName = convertedCpuName + CalculateCrc(convertedCpuName);
                // The interface name never gets a CRC. The decoder finds the IO-system name by its
                // CRC and leaves the labels in between untouched.
                processedInterfaceName = convertedInterfaceName;
                processedIOSystemName = convertedIOSystemName;
                // A CRC is added only when an IO-system name was given.
                if (! string.IsNullOrEmpty(convertedIOSystemName))
                {
                    processedIOSystemName += CalculateCrc(convertedIOSystemName);
                }
            }
            else
            {
                // The unescaped lower-case names are used here. So a name whose only change was a
                // doubled 'x' goes out with a single 'x' and no CRC.
                processedCpuName = lowerCaseCpuName;
                processedInterfaceName = lowerCaseInterfaceName;
                processedIOSystemName = lowerCaseIOSystemName;
            }
            // This checks the controller part alone. The whole result is checked again after IDN
            // conversion.
            if (processedCpuName.Length > c_DnsNameMaxLength)
            {
                output = null;
                return DnsNameConvertStatus.TotalLengthExceeded;
            }
            StringBuilder resultBuffer = new StringBuilder();
            IdnMapping mapper = new IdnMapping();
            string processedCpuNameIdn;
            try
            {
                // Any ArgumentException from IdnMapping, e.g. a label over 63 characters, is
                // reported as CpuNameLengthExceeded.
                string[] processedCpuNameLabels = processedCpuName.Split(c_Dot.ToCharArray());
                if (processedCpuNameLabels.Length > 0)
                {
                    mapper.GetAscii(processedCpuNameLabels[processedCpuNameLabels.Length-1]);
                }
                processedCpuNameIdn = mapper.GetAscii(processedCpuName);
            }
            catch (ArgumentException)
            {
                processedCpuNameIdn = null;
                output = null;
                return DnsNameConvertStatus.CpuNameLengthExceeded;
            }
            resultBuffer.Append(processedCpuNameIdn);
            if (processedInterfaceName != null)
            {
                string processedInterfaceNameIdn;
                try
                {
                    processedInterfaceNameIdn = mapper.GetAscii(processedInterfaceName);
                }
                catch (ArgumentException)
                {
                    processedInterfaceNameIdn = null;
                    output = null;
                    return DnsNameConvertStatus.InterfaceNameLengthExceeded;
                }
                resultBuffer.Append(c_Dot);
                resultBuffer.Append(processedInterfaceNameIdn);
            }
            if (processedIOSystemName != null)
            {
                string processedIOSystemNameIdn;
                try
                {
                    processedIOSystemNameIdn = mapper.GetAscii(processedIOSystemName);
                }
                catch (ArgumentException)
                {
                    processedIOSystemNameIdn = null;
                    output = null;
                    return DnsNameConvertStatus.IOSystemNameLengthExceeded;
                }
                resultBuffer.Append(c_Dot);
                resultBuffer.Append(processedIOSystemNameIdn);
            }
            // Measured after IDN conversion, so non-ASCII letters count at their punycode length.
            // Example: a 127-character controller name plus a 127-character interface name plus
            // the dot gives 255 > 240.
            if (resultBuffer.Length > c_DnsNameMaxLength)
            {
                output = null;
                return DnsNameConvertStatus.TotalLengthExceeded;
            }
            // This is the only write to the caller's builder, so on every error status it is left
            // as it was.
            output.Append(resultBuffer);
            return DnsNameConvertStatus.NoError;
        }
        #region DecodePNDomainName method
        /// <summary>
        /// Umwandlung eines DNS-Names in eine komponentenweise Darstellung.
        /// Die Rückgabe übernimmt dabei der output-Parameter.
        /// </summary>
        /// <param name="input">DecodePNDomainName Input String</param>
        /// <param name="output">DecodePNDomainName Output String</param>
        /// <returns>Statuscode.</returns>
        public static DnsNameConvertStatus DecodePnNameOfStation(string input, out string output)
        {

            // Empty or null input gives InvalidIdn, with the input itself as output.
            if(string.IsNullOrEmpty(input))
            {
                //sometimes CPU-name is not available (GetStations Services routines)
               output = input;
               return DnsNameConvertStatus.InvalidIdn;
            } // if

            IdnMapping mapper = new IdnMapping();
            string normalizedIdn;
            string[] separatedNames;
            bool idnCorrect = false;
            StringBuilder lowerIdnName = new StringBuilder();
            try {
                //Needed for GetStationWithPNames-function
                int positionCut = input.LastIndexOf('\0');
                // Only the text before the last '\0' is kept. A '\0' at position 0 cuts nothing.
                if (positionCut > 0)
                    input = input.Substring(0, positionCut);

                // GetUnicode restores the escaped text the CRC was computed over, e.g. punycode
                // back to "müllerxb1".
                normalizedIdn = mapper.GetUnicode(input);
            } catch(ArgumentException) {
                output = input;
                return DnsNameConvertStatus.InvalidIdn;
            } // catch

            // Lower-cased before the CRC check because encoding computed the CRC over lower-case
            // text.
            separatedNames = normalizedIdn.ToLower(CultureInfo.CurrentCulture).Split('.');

            // Check CRC to find out where controller name ends
            for(int i = 0; i < separatedNames.Length; i++)
            {
                // Labels are added one at a time with their dots. The first prefix whose last four
                // characters equal the CRC of the rest ends the controller name.
                lowerIdnName.Append(separatedNames[i]);
                if (lowerIdnName.Length >= 4)
                {
                    string lowerIdnNameString = lowerIdnName.ToString();
                    // Try to recalculate the CRC of the controller name without it
                    string shortIdnName = lowerIdnNameString.Substring(0, lowerIdnNameString.Length-4);
                    string idnCrc = lowerIdnNameString.Substring(lowerIdnNameString.Length-4, 4);
                    if (CalculateCrc(shortIdnName) == idnCrc)
                    {
                        idnCorrect = true;
                        // Cut off the crc at the end of the string
                        separatedNames[i] = separatedNames[i].Substring(0, separatedNames[i].Length-4);
                        // An IO-system name behind it ends with its own crc: cut it off the last label
                        int last = separatedNames.Length-1;
                        // Tries the last label alone first, then widens to the left. Only the last
                        // label loses four characters. If no tail matches, the labels after the
                        // controller name stay as they are.
                        for (int j = last; j > i; j--)
                        {
                            string ioSystemIdnName = string.Join(c_Dot, separatedNames, j, separatedNames.Length-j);
                            if (separatedNames[last].Length >= 4 &&
                                CalculateCrc(ioSystemIdnName.Substring(0, ioSystemIdnName.Length-4)) == ioSystemIdnName.Substring(ioSystemIdnName.Length-4))
                            {
                                separatedNames[last] = separatedNames[last].Substring(0, separatedNames[last].Length-4);
                                break;
                            }
                        }
                        break;
                    }
                }
                // Keeps the dot so longer prefixes are checked as the same dotted text the encoder
                // hashed.
                lowerIdnName.Append('.');
            }
            // A name that was never escaped has no CRC and always ends here. Plain names therefore
            // come back as InvalidCrc, with the Unicode form, not lower-cased, as output.
            if (!idnCorrect)
            {
                output = normalizedIdn;
                return DnsNameConvertStatus.InvalidCrc;
            }
            string joinedName = string.Join(c_Dot, separatedNames);
            // Unescapes all parts in one pass. Dots are not escapes and pass through unchanged.
            return UnescapeDnsName(joinedName, out output);
        }
        #endregion
        /// <summary>
        /// Zurückwandeln eines DNS-Namens in den ursprünglichen PROFINET-Controllernamen, IO-Identifier oder IO-Systemnamen.
        /// Escape-Sequenzen werden mit Hilfe der Escape-Table zurückgewandelt.
        /// Die Rückgabe geschieht über den output-Parameter.
        /// </summary>
        /// <param name="input">Der umzuwandelnde DNS-Name.</param>
        /// <param name="output">Der umgewandelte Name.</param>
        /// <returns>Statuscode.</returns>
        private static DnsNameConvertStatus UnescapeDnsName(string input, out string output)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            Initialize();

            StringBuilder returnBuffer = new StringBuilder();
            int bufIndex = 0;
            while (bufIndex < input.Length)
            {
                if (input[bufIndex] == c_DnsLabelEscapeChar)
                {
                    if (bufIndex + 1 < input.Length)
                    {
                        // "xh" needs at least one more character. An "xh" at the very end falls to
                        // the table, finds no match and fails.
                        if (input[bufIndex+1] == 'h' && bufIndex + 2 < input.Length)
                        {
                            // Prefix ist die Folge 'x' 'h', danach folgt die Unicode-Bytefolge
                            bufIndex += 2;
                            string special;
                            DnsNameConvertStatus specialStatus = DecodeSpecialCharHexa(input, ref bufIndex, out special);
                            if (specialStatus != DnsNameConvertStatus.NoError)
                            {
                                output = input;
                                return specialStatus;
                            }
                            returnBuffer.Append(special);
                        }
                        else
                        {
                            bool found = false;
                            foreach (KeyValuePair<string, string> pair in s_DnsLabelEscapeTable)
                            {
                                // The value must fit after the 'x'. E.g. "xd1" matches "d1",
                                // yields '1' and advances three characters.
                                if (bufIndex + pair.Value.Length < input.Length)
                                {
                                    if (pair.Value == input.Substring(bufIndex + 1, pair.Value.Length))
                                    {
                                        returnBuffer.Append(pair.Key);
                                        bufIndex += (pair.Value.Length + 1);
                                        found = true;
                                        break;
                                    }
                                }
                            }
                            // Der gefundene Wert war kein Eintrag aus der Tabelle.
                            if (! found)
                            {
                                // An unknown sequence such as "x0" fails the whole name. The
                                // output is then the text being unescaped, with CRCs already
                                // removed.
                                output = input;
                                return DnsNameConvertStatus.InvalidEscapeSequence;
                            }
                        }
                    }
                    else
                    {
                        // Ein Escape-Zeichen am Ende des Namens ist nicht korrekt.
                        output = input;
                        return DnsNameConvertStatus.InvalidEscapeSequence;
                    }
                }
                else
                {
                    // Kein Escape-Buchstabe, also den Buchstaben so lassen
                    returnBuffer.Append(input[bufIndex]);
                    ++bufIndex;
                }
            }

            output = returnBuffer.ToString();
            return DnsNameConvertStatus.NoError;
        }
        /// <summary>
        /// Reads one UTF-8 character from lower-case hex pairs starting just after "xh", and moves
        /// bufIndex past the pairs it used. Hex digits beyond that character are left for the
        /// caller.
        /// </summary>
        private static DnsNameConvertStatus DecodeSpecialCharHexa(string inBuffer, ref int bufIndex, out string outString)
        {
            // Berechnen wie viel Bytes für das zu umwandlede Zeichen verwendet werden.
            // Nach dem Escape_Char folgen bis zu 8 Nibbles.
            int maxNibblesCount = 8;
            int nibbleIndex;
            // Counts at most 8 hex digits, the most one UTF-8 character needs. An upper-case A-F
            // stops the count.
            for (nibbleIndex = 0; nibbleIndex < maxNibblesCount; nibbleIndex++)
            {
                if (bufIndex + nibbleIndex >= inBuffer.Length)
                {
                    break; // end of buffer
                }
                char current = inBuffer[bufIndex + nibbleIndex];
                // Go on while hex nibbles
                if (! (   Char.IsDigit(current) 
                       || ((current >= 'a') && (current <= 'f'))))
                {
                    break; // no hex character
                }
            }
            // Abgeschnittene Nibblepaare entfernen
            nibbleIndex = (nibbleIndex / 2) * 2;
            // Fewer than two hex digits leave no byte to read.
            if (nibbleIndex <= 0) 
            {
                outString = null;
                return DnsNameConvertStatus.InvalidEscapeSequence;
            }
            // UTF-8 max 4 byte, first byte of encoded char includes the sequence length
            byte[] xbyte = new byte[4]; 
            xbyte[0] = Byte.Parse(inBuffer.Substring(bufIndex, 2), NumberStyles.HexNumber);
            int uniLength;
            // The lead byte gives the length: 0xxxxxxx is one byte, 110xxxxx two, 1110xxxx three,
            // 11110xxx four. E.g. "f0" announces four bytes, so "f09f9880" is read as one
            // character. A continuation byte or a byte such as "ff" fails.
            if ((xbyte[0] & 0x80) == 0x00)
            {
                uniLength = 1;
            }
            else if ((xbyte[0] & 0xE0) == 0xC0)
            {
                uniLength = 2;
            }
            else if ((xbyte[0] & 0xF0) == 0xE0)
            {
                uniLength = 3;
            }
            else if ((xbyte[0] & 0xF8) == 0xF0)
            {
                uniLength = 4;
            }
            else
            {
                outString = null;
                return DnsNameConvertStatus.InvalidUnicodeString;
            }
            // If less hex data available than the encoding requires,
            // the unicode string is invalid
            if (uniLength > (nibbleIndex / 2))
            {
                // E.g. "c3" alone announces two bytes but only one is present.
                outString = null;
                return DnsNameConvertStatus.InvalidUnicodeString;
            }
            bufIndex = bufIndex + 2;
            // For further hex words, no length information is available. 
            // So parse all hex pairs
            for (int i = 2; i < (uniLength * 2); i += 2)
            {
                // Only the announced bytes are consumed. So after "7e", a following hex-looking
                // letter stays a literal character.
                xbyte[i/2] = Byte.Parse(inBuffer.Substring(bufIndex, 2), NumberStyles.HexNumber);
                bufIndex = bufIndex + 2;
            }
            try
            {
                // xbyte can hold four bytes; only the first uniLength are decoded.
                outString = s_Utf8Encoder.GetString(xbyte, 0, uniLength);
            }
            catch (ArgumentException)
            {
                outString = null;
                return DnsNameConvertStatus.InvalidUnicodeString;
            }
            return DnsNameConvertStatus.NoError;
        }
        /// <summary>
        /// Wandelt einen gegebenen Namen (CPU-/Interface-/IO-Systemname) in einen DNS-Namen.
        /// </summary>
        /// <param name="input">Der umzuwandelnde Name.</param>
        /// <param name="output">Der umgewandelte Name.</param>
        /// <param name="escapingNeeded">Escaping was done for one ore more labels.</param>
        /// <param name="firstNamePart">Indicates whether the name is the first name part.</param>
        /// <returns>Statuscode.</returns>
        private static DnsNameConvertStatus EscapeDnsName(string input, out string output, out bool escapingNeeded, bool firstNamePart)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            // Splits on every dot, so "a..b" gives an empty middle label, which is escaped rather
            // than dropped.
            string[] labels = input.Split(c_Dot.ToCharArray());
            StringBuilder returnBuffer = new StringBuilder();
            escapingNeeded = false;
            for (int i = 0; i < labels.Length; ++i)
            {
                string escapedLabel;
                bool escapingneededInLabel;
                // Only the first label of the first name part is treated as a first label.
                DnsNameConvertStatus ret = EscapeDnsLabel(labels[i], out escapedLabel, out escapingneededInLabel, firstNamePart && i == 0);
                if (ret != DnsNameConvertStatus.NoError)
                {
                    output = null;
                    return ret;
                }
                if (escapingneededInLabel)
                {
                    escapingNeeded = true;
                }
                returnBuffer.Append(escapedLabel);
                if (i < labels.Length-1)
                {
                    returnBuffer.Append(c_Dot);
                }
            }
            output = returnBuffer.ToString();
            return DnsNameConvertStatus.NoError;
        }
        /// <summary>
        /// Escapen eines DNS-Labels.
        /// </summary>
        /// <param name="input">Der umzuwandelnde Name.</param>
        /// <param name="output">Das Ergebnis.</param>
        /// <param name="escapingNeeded">True, wenn das Escapen mindestens einmal stattgefunden hat.</param>
        /// <param name="firstLabel">Zeigt an, ob das erste Label des PROFINET-Namen umgewandelt wird.</param>
        /// <returns>Status des Aufrufs.</returns>
        private static DnsNameConvertStatus EscapeDnsLabel(string input, out string output, out bool escapingNeeded, bool firstLabel)
        {
            // The caller has already split on dots, so input holds no '.'.
            Initialize();

            StringBuilder buffer = new StringBuilder();
            escapingNeeded = false;

            // Trivial case of empty string
            if (input.Length == 0)
            {
                // An empty label always counts as escaping, so the encoder's raw branch never
                // receives an empty label.
                escapingNeeded = true;
                string emptyString;
                s_DnsLabelEscapeTable.TryGetValue("", out emptyString);
                buffer.Append(c_DnsLabelEscapeChar);
                buffer.Append(emptyString);
            }

            #region Conversion loop
            // for all characters in input
            for (int i = 0; i < input.Length; )
            {
                int processChars = 1;
                string escapedChar;

                // Look in escape table
                if (s_DnsLabelEscapeTable.TryGetValue(input[i].ToString(), out escapedChar))
                {
                    /* - a '-' inside the label and digits after the first position are kept
                     * - 'p' is kept, except at the first position of the first label if the
                     *   label is a port name ("port-...")
                     * - all other characters from the table are escaped */
                    if (input[i] == '-' && i != 0 && i != input.Length-1 || Char.IsDigit(input[i]) && i != 0 ||
                        input[i] == 'p' &&
                            ( ! firstLabel || i != 0 || ! Regex.Match(input, "^port-(\\d*$|\\d{3})").Success))
                    {
                        // && binds tighter than ||. A table character is therefore kept when it is
                        // an inner '-', a digit after position 0, or a 'p' that does not start a
                        // first label of the form "port-" followed by only digits or by three
                        // digits. E.g. "port-001" becomes "xport-001" and "1plc" becomes "xd1plc".
                        buffer.Append(input[i]);
                    }
                    else
                    {
                        buffer.Append(c_DnsLabelEscapeChar);
                        buffer.Append(escapedChar);
                        // Only the doubled 'x' leaves escapingNeeded false.
                        if (escapedChar != c_DnsLabelEscapeChar.ToString())
                        {
                            escapingNeeded = true;
                        }
                    }
                }
                else
                {
                    // Special case for invalid characters and escaping sequences
                    if ( ! (Char.IsLetterOrDigit(input[i]) || input[i] == '-' || input[i] == '.'))
                    {
                        // Letters and digits of any script stay as they are for IdnMapping.
                        // Everything else becomes "xh" followed by its UTF-8 bytes in hex.
                        escapingNeeded = true;
                        // Two chars are possible in .NET string representation (surrogate pair)
                        if (Char.IsHighSurrogate(input[i]))
                        {
                            // A high surrogate must be followed by a low surrogate. A lone one
                            // fails the whole encode.
                            if (((i+1) >= input.Length) || ! Char.IsLowSurrogate(input[i+1]))  // followed by low surrogate?
                            {
                                // Bad UTF-16 since the high surrogate is not followed by a low surrogate
                                output = null;
                                return DnsNameConvertStatus.InvalidUnicodeString;
                            }
                            else
                            {
                                // Next char included in processble Unicode character
                                processChars = 2;
                            }
                        }
                        // Four bytes hold any single code point, including one from a surrogate
                        // pair.
                        byte[] xbyte = new byte[4];
                        int unibyteWidth = s_Utf8Encoder.GetBytes(input, i, processChars, xbyte, 0);
                        buffer.Append(c_DnsLabelEscapeChar);   // Escape character
                        buffer.Append('h');   // special escaping
                        for (int j = 0; j < unibyteWidth; j++)
                        {
                            // Writes lower-case two-digit hex, the only form the decoder accepts,
                            // e.g. '~' gives "xh7e".
                            buffer.Append(String.Format("{0:x2}", xbyte[j]));
                        }
                    }
                    else
                    {
                        // Normal printable DNS character: Just append the char to the string
                        buffer.Append(input[i]);
                    }
                }

                // Moves past both halves of a surrogate pair.
                i += processChars;
            }
            #endregion

            output = buffer.ToString();
            return DnsNameConvertStatus.NoError;
        }
        /// <summary>
        /// Calculates a CRC for a given input string.
        /// </summary>
        /// <param name="input">The input string for which the CRC will be calculated.</param>
        /// <returns>A string representation of the calculated CRC, in lower case.</returns>
        private static string CalculateCrc(string input)
        {
            Initialize();
            // The CRC is computed over the UTF-8 bytes of the string.
            ulong check = CrcUtilities.CalculateCrc(s_Utf8Encoder.GetBytes (input));
            // "x4" pads to at least four lower-case digits. The decoder always takes exactly the
            // last four, which only matches while the value fits in 16 bits.
            return String.Format("{0:x4}", check);
        }
    }
}
