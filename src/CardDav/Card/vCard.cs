/*
 * Holds one contact card or calendar object in two forms: an ordered list of raw items and the
 * flat ContactItem dictionary of named fields. The typed properties read and write the item list,
 * and ToString, ToStream, ToByte and ToFile write it out between BEGIN:VCARD and END:VCARD. The
 * Parse overloads, ParseFromString and ParseMultiple turn text into a list of lines and pass it to
 * ParseStrings. ParseStrings joins continued lines, splits each into name, parameters and value,
 * maps known properties to ContactItem keys through SetCI and SetIM, and appends the raw item to
 * the list. ParseIcsFromString feeds ParseIcsStrings instead, which walks calendar components with
 * a stack and writes ContactItem and vObjectType but never the item list. SetCI spreads repeated
 * properties over numbered keys, so several phones, addresses or e-mails can sit side by side.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
namespace CardDav.Card
{
    /// <summary>
    /// Neither parse path clears ContactItem. Entries from an earlier parse therefore stay and take
    /// part in SetCI's duplicate handling. ParseStrings, by contrast, empties the item list before
    /// it refills it. Callers that parse a second text into the same object should keep this in
    /// mind.
    /// </summary>
    public class vCard
    {
        #region member variables
        /// <summary>
        /// Ordered raw items. The typed properties, HomeURL, WorkURL and all serializers use this
        /// list. ParseStrings rebuilds it from the input, keeping each item's name (with any group
        /// prefix), its parameter text and its value as read, without decoding.
        /// </summary>
        private ItemCollection m_pItems;
        /// <summary>
        /// Built on first use by Addresses around this card. Unlike the phone and e-mail views,
        /// ParseStrings does not reset it.
        /// </summary>
        private DeliveryAddressCollection m_pAddresses;
        /// <summary>
        /// Built on first use by PhoneNumbers. ParseStrings sets it back to null, so the next
        /// access builds a fresh view over the new items.
        /// </summary>
        private PhoneNumberCollection      m_pPhoneNumbers;
        /// <summary>
        /// Built on first use by EmailAddresses. ParseStrings resets it to null, just like the
        /// phone view.
        /// </summary>
        private EmailAddressCollection     m_pEmailAddresses;

        // dictionary containing the contact items in key=value pairs
        // key is the vCard item name & value is the vCard item value
        public Dictionary<string, string> ContactItem;

        // vCard source to store the original vCard
        public string vCardSource = "";
        public string vCardSourceDL = "";

        public string vJsonSource = "";

        // this one keeps the object type of the vCard (VEVENT, VTODO)
        public string vObjectType = "";

        // characters to trim at the end of each line of the vCard
        private char[] charsToTrim = new char[] { '\r', '\n' };
        #endregion

        #region public methods
        /// <summary>
        /// The item list must exist before Version and UID are assigned, because both setters write
        /// items into it. Each new card gets a fresh GUID as UID and version 3.0. A later
        /// ParseStrings clears both items together with everything else in the list.
        /// </summary>
        public vCard()
        {
            ContactItem = new Dictionary<string, string>();
            this.m_pItems = new ItemCollection();
            this.Version = "3.0";
            this.UID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Serializes through ToStream into memory, so the bytes are the same UTF-8 text ToStream
        /// writes. There is no byte order mark, because Encoding.GetBytes never emits one.
        /// </summary>
        public byte[] ToByte()
        {
            MemoryStream m = new MemoryStream();
            this.ToStream(m);
            return m.ToArray();
        }

        /// <summary>
        /// File.Create makes the file or truncates an existing one. The using block closes the file
        /// even when ToStream throws.
        /// </summary>
        public void ToFile(string file)
        {
            using (FileStream stream = File.Create(file))
            {
                this.ToStream(stream);
            }
        }

        /// <summary>
        /// Writes each item's ToItemString on its own CRLF-terminated line, wrapped in BEGIN:VCARD
        /// and END:VCARD. Items named BEGIN or END, in any letter case, are skipped so the wrapper
        /// lines never appear twice. A card with no items still yields the two wrapper lines.
        /// </summary>
        public override string ToString()
        {
            StringBuilder vcard = new StringBuilder();

            vcard.Append("BEGIN:VCARD\r\n");
            foreach (Item item in this.m_pItems)
            {
                if (!(item.Name.ToUpper().Equals("BEGIN") || item.Name.ToUpper().Equals("END")))
                {
                    vcard.Append(item.ToItemString() + "\r\n");
                }
            }
            vcard.Append("END:VCARD\r\n");

            return vcard.ToString();
        }

        /// <summary>
        /// Builds the same text as ToString, encodes it as UTF-8 and writes it with one Write call.
        /// The stream is neither flushed nor closed here; the caller keeps ownership of it.
        /// </summary>
        public void ToStream(Stream stream)
        {
            StringBuilder vcard = new StringBuilder();

            vcard.Append("BEGIN:VCARD\r\n");
            foreach (Item item in this.m_pItems)
            {
                if (!(item.Name.ToUpper().Equals("BEGIN") || item.Name.ToUpper().Equals("END")))
                {
                    vcard.Append(item.ToItemString() + "\r\n");
                }
            }
            vcard.Append("END:VCARD\r\n");
            byte[] data = System.Text.Encoding.UTF8.GetBytes(vcard.ToString());
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads the file with Encoding.Default and cuts it into cards. A line equal to BEGIN:VCARD
        /// (any case, no surrounding blanks) starts collecting. A line equal to END:VCARD closes
        /// the block, which is then parsed into a new vCard. Lines outside blocks are ignored. A
        /// block still open at end of file is dropped. An empty file gives an empty list.
        /// </summary>
        public static List<vCard> ParseMultiple(string file)
        {
            List<vCard> retObject = new List<vCard>();
            List<string> strings = new List<string>();
            string fileLine = "";
            bool foundStart = false;
            using (FileStream stream = File.OpenRead(file))
            {
                TextReader reader = new StreamReader(stream, Encoding.Default);
                // The loop runs one last time for the null that ReadLine returns at end of file.
                // The null checks keep that pass from matching either marker.
                while (fileLine != null)
                {
                    fileLine = reader.ReadLine();

                    if (fileLine != null && fileLine.ToUpper() == "BEGIN:VCARD")
                    {
                        foundStart = true;
                    }

                    if (foundStart == true)
                    {
                        strings.Add(fileLine);
                        if (fileLine != null && fileLine.ToUpper() == "END:VCARD")
                        {
                            vCard obj = new vCard();
                            // Each block handed over ends with its END:VCARD line, which is what
                            // stops ParseStrings.
                            obj.ParseStrings(strings);
                            retObject.Add(obj);

                            // ParseStrings does not keep the list it is given, so the same list is
                            // cleared and reused for the next block.
                            strings.Clear();
                            foundStart = false;
                        }
                    }
                }
            }
            return retObject;
        }

        /// <summary>
        /// Sets key to value, replacing any existing entry. A null key or a null value leaves the
        /// dictionary unchanged. ParseIcsStrings uses it for fields where a later line should
        /// overwrite an earlier one.
        /// </summary>
        public void SUPP_addto_dictionary(ref Dictionary<string, string> attrsdict, string key, string value)
        {
            if ((key == null) || (value == null))
            {
                return;
            }
            if (attrsdict.ContainsKey(key))
            {
                attrsdict.Remove(key);
            }
            attrsdict.Add(key, value);
        }

        /// <summary>
        /// Reads every line with Encoding.Default and hands the lines to ParseStrings. Unlike the
        /// reader overloads, it appends no trailing null. The file must therefore contain
        /// BEGIN:VCARD and END:VCARD lines for ParseStrings to stop inside the list.
        /// </summary>
        public void Parse(string file)
        {
            List<string> strings = new List<string>();
            string[] readFile = File.ReadAllLines(file, Encoding.Default);
            foreach (string s in readFile)
            {
                strings.Add(s);
            }
            this.ParseStrings(strings);
        }

        // added this to parse vCard source from string
        public void ParseFromString(string source)
        {
            // The complete text is kept in vCardSource before any splitting.
            vCardSource = source;
            List<string> strings = new List<string>();
            // Splitting on LF and then trimming CR and LF from each piece handles both LF and CRLF
            // text. For CRLF input each line simply loses its trailing CR.
            string[] readFile = source.Split('\n');
            // fall back to carriage returns as line separator
            if ((readFile.Length == 1) && !(source.Contains("\n")))
            {
                // A text with no LF at all is split on CR instead, so CR-only input still gives
                // one string per line. A single line with no break also ends up here and splits
                // into itself.
                readFile = source.Split('\r');
            }
            foreach (string s in readFile)
            {
                strings.Add(s.TrimEnd(charsToTrim));
            }
            // No null is appended, so ParseStrings can stop only at an END:VCARD line.
            this.ParseStrings(strings);
        }

        /// <summary>
        /// Turns the day, hour and minute part of a duration into whole minutes. Digits are
        /// collected until a D, H or M (any case) assigns them to days, hours or minutes. Any other
        /// character is ignored, and digits before it carry over to the next letter. For 1DT2H30M:
        /// days 1, hours 2, minutes 30, giving 1*1440 + 2*60 + 30 = 1590. Callers strip the leading
        /// P or -P and any T first. convOk reports whether the final conversion worked.
        /// </summary>
        public int ParsePtimeString(string NumPart, ref bool convOk)
        {
            int retnum = 0;
            StringBuilder numTemp = new StringBuilder();
            string numDays = "0";
            string numHours = "0";
            string numMinutes = "0";
            for (int i = 0; i < NumPart.Length; i++)
            {
                // Characters 48 to 57 are the ASCII digits 0 to 9. They are gathered in numTemp
                // until a unit letter claims them.
                if ((NumPart[i] >= 48) && (NumPart[i] <= 57))
                {
                    numTemp.Append(NumPart[i].ToString());
                }
                else if ((NumPart[i] == 'D') || (NumPart[i] == 'd'))
                {
                    // A unit letter with no digits before it leaves the earlier value in place. A
                    // repeated letter overwrites, so 1H2H gives two hours, not three.
                    if (numTemp.Length > 0)
                    {
                        numDays = numTemp.ToString();
                        numTemp.Clear();
                    }
                }
                else if ((NumPart[i] == 'H') || (NumPart[i] == 'h'))
                {
                    if (numTemp.Length > 0)
                    {
                        numHours = numTemp.ToString();
                        numTemp.Clear();
                    }
                }
                else if ((NumPart[i] == 'M') || (NumPart[i] == 'm'))
                {
                    // M always counts as minutes here. Digits left pending at the end, for example
                    // the 30 in 1H30S, are never assigned, so that text gives 60.
                    if (numTemp.Length > 0)
                    {
                        numMinutes = numTemp.ToString();
                        numTemp.Clear();
                    }
                }
            }
            try
            {
                // Days are scaled by 60 * 24 = 1440 and hours by 60. The default string "0" keeps
                // absent parts out of the sum, so 45M alone gives 45.
                retnum = ((Int32.Parse(numDays) * 60) * 24) + (Int32.Parse(numHours) * 60) + Int32.Parse(numMinutes);
                convOk = true;
            }
            catch (FormatException)
            {
                retnum = 0;
                convOk = false;
            }
            return retnum;
        }

        // added this to parse ICS source from string
        public void ParseIcsFromString(string source)
        {
            // As in ParseFromString, the raw calendar text is kept in vCardSource and split into
            // lines for ParseIcsStrings.
            vCardSource = source;
            List<string> strings = new List<string>();
            string[] readFile = source.Split('\n');
            // fall back to carriage returns as line separator
            if ((readFile.Length == 1) && !(source.Contains("\n")))
            {
                readFile = source.Split('\r');
            }
            foreach (string s in readFile)
            {
                strings.Add(s.TrimEnd(charsToTrim));
            }
            this.ParseIcsStrings(strings);
        }

        /// <summary>
        /// Splits on splitchar except inside double-quoted runs, keeping the quotes in the pieces.
        /// For DTSTART;TZID="A:B":V split on ':', it returns DTSTART;TZID="A:B" and V, where
        /// string.Split would cut inside the quotes. A trailing separator yields a final empty
        /// piece, and an empty input yields no pieces.
        /// </summary>
        private string[] splitString(string stringToSplit, char splitchar)
        {
            char[] chis = stringToSplit.ToCharArray();
            List<string> outArr = new List<string>();
            string tmps = "";
            bool isstr = false;
            int strcnt = 0;
            foreach (char chi in chis)
            {
                strcnt++;
                // Each quote flips the in-quotes state. Quotes cannot be escaped here, so an odd
                // number of quotes leaves the rest of the text unsplit.
                if (chi == '"')
                {
                    if (isstr == false)
                    {
                        isstr = true;
                    }
                    else if (isstr == true)
                    {
                        isstr = false;
                    }
                }
                if (chi != splitchar)
                {
                    tmps += chi.ToString();
                }
                else if ((chi == splitchar) && (isstr != false))
                {
                    // A separator inside quotes is kept as an ordinary character of the current
                    // piece.
                    tmps += chi.ToString();
                }
                else
                {
                    outArr.Add(tmps);
                    tmps = "";
                }
                // strcnt counts the characters handled so far. This runs once, on the last
                // character, after that character has been handled.
                if (strcnt == chis.Length)
                {
                    outArr.Add(tmps);
                    tmps = "";
                }
            }
            return outArr.ToArray();
        }

        // converts a "rev" or "last-modified" date string to a DateTime so that
        //  newer values can be told apart from older ones
        public bool UTL_convert_rev_to_datetime(string rev, ref DateTime otime)
        {
            try
            {
                // The shape is chosen by length: 16 characters for yyyyMMddTHHmmssZ, 20 for
                // yyyy-MM-ddTHH:mm:ssZ, and 25 for yyyy-MM-ddTHH:mm:ss+hh:mm. Upper-casing first
                // lets a lower-case t or z pass the checks. Only a plus sign is accepted as the
                // offset in the 25-character shape.
                rev = rev.ToUpper();
                if (rev.Length == 16)
                {
                    if ((rev.Substring(8, 1) == "T") && (rev.Substring(15, 1) == "Z"))
                    {
                        // yyyyMMddTHHmmssZ becomes yyyy-MM-dd HH:mm:ss+00:00 by taking fixed digit
                        // positions around the T at index 8. Convert.ToDateTime then reads that
                        // string.
                        string correcteddate = rev.Substring(0, 4) + "-" +
                            rev.Substring(4, 2) + "-" +
                            rev.Substring(6, 2) + " " +
                            rev.Substring(9, 2) + ":" +
                            rev.Substring(11, 2) + ":" +
                            rev.Substring(13, 2) + "+00:00";
                        otime = Convert.ToDateTime(correcteddate);
                        return true;
                    }
                }
                else if (rev.Length == 20)
                {
                    if ((rev.Substring(4, 1) == "-") && (rev.Substring(7, 1) == "-") &&
                        (rev.Substring(10, 1) == "T") && (rev.Substring(13, 1) == ":") &&
                        (rev.Substring(16, 1) == ":") && (rev.Substring(19, 1) == "Z"))
                    {
                        // The first ten characters give the date and characters 11 to 18 the time.
                        // +00:00 replaces the trailing Z.
                        string correcteddate = rev.Substring(0, 10) + " " +
                            rev.Substring(11, 8) + "+00:00";
                        otime = Convert.ToDateTime(correcteddate);
                        return true;
                    }
                }
                else if (rev.Length == 25)
                {
                    if ((rev.Substring(4, 1) == "-") && (rev.Substring(7, 1) == "-") &&
                        (rev.Substring(10, 1) == "T") && (rev.Substring(13, 1) == ":") &&
                        (rev.Substring(16, 1) == ":") && (rev.Substring(19, 1) == "+"))
                    {
                        // The offset, starting at index 19, is copied after the time unchanged.
                        string correcteddate = rev.Substring(0, 10) + " " +
                            rev.Substring(11, 8) + rev.Substring(19, 6);
                        otime = Convert.ToDateTime(correcteddate);
                        return true;
                    }
                }
            }
            catch (Exception)
            {

            }
            // Reached for any other length, for separators in the wrong places, or after a
            // conversion exception. otime is then left as the caller passed it.
            return false;
        }

        /// <summary>
        /// The final null that ReadLine returns is added too. ParseStrings treats a null entry as
        /// the end of input, so a card without END:VCARD still stops there. The reader is not
        /// disposed here.
        /// </summary>
        public void Parse(TextReader reader)
        {
            List<string> strings = new List<string>();
            string read = "";
            while (read != null)
            {
                read = reader.ReadLine();
                strings.Add(read);
            }

            this.ParseStrings(strings);
        }

        /// <summary>
        /// Wraps the stream in a reader using Encoding.Default. The reader is not disposed, so the
        /// stream stays open for the caller. As in the TextReader overload, the final null is kept
        /// as the end marker.
        /// </summary>
        public void Parse(FileStream stream)
        {
            List<string> strings = new List<string>();
            string read = "";
            TextReader reader = new StreamReader(stream, Encoding.Default);
            while (read != null)
            {
                read = reader.ReadLine();
                strings.Add(read);
            }

            this.ParseStrings(strings);
        }

        /// <summary>
        /// The double backslash is set aside first and restored last, so the other replacements
        /// do not act on it. An escaped "\n" becomes CRLF. Null gives an empty string.
        /// </summary>
        public string SUPP_vcal_unescape(string str)
        {
            if (str == null)
            {
                return "";
            }

            // For example, the characters a, backslash, backslash, n give a, backslash, n rather
            // than a line break. The characters a, backslash, comma give a, comma. A NUL character
            // already in the input also comes back as a backslash.
            str = str.Replace("\\\\", "\0");
            str = str.Replace("\\,", ",");
            str = str.Replace("\\;", ";");
            str = str.Replace("\\n", "\r\n");
            str = str.Replace("\\:", ":");
            str = str.Replace("\0", "\\");
            return str;
        }

        // required to take multiple values of similar vCard contact items into account
        public void SetCI(string k, string v, string label, bool decodeqp)
        {
            // Stores v under k in ContactItem. A new k is added directly. For an existing k, the
            // branches below pick another key, merge, or replace. The value is then unescaped,
            // after QP decoding as UTF-8 when decodeqp is set. A non-empty label goes to the final
            // key plus "Label", but only if that label key is still free, so a replaced value
            // keeps its earlier label.
            string labelending = "";
            if (ContactItem.ContainsKey(k))
            {
                // request to convert the vcard item name to something that needs to be unique atleast
                bool tocont = false;
                // tocont sends a telephone number whose own slots are full to the shared pool of
                // voice-number keys further down. tocont2 does the same for fax numbers.
                bool tocont2 = false;
                if (k == "BusinessTelephoneNumber")
                {
                    // A second business number goes to Business2TelephoneNumber. Only a third one,
                    // with both slots taken, falls through to the shared pool.
                    k = "Business2TelephoneNumber";
                    if (ContactItem.ContainsKey(k))
                    {
                        tocont = true;
                    }
                }
                else if (k == "HomeTelephoneNumber")
                {
                    // Home numbers follow the business scheme: one numbered slot, then the pool.
                    k = "Home2TelephoneNumber";
                    if (ContactItem.ContainsKey(k))
                    {
                        tocont = true;
                    }
                }
                else if (k == "CustomTelephoneNumber")
                {
                    // Custom and mobile numbers get three slots each. The third mobile number
                    // lands in Mobile3TelephoneNumber, and a fourth goes to the pool.
                    k = "Custom2TelephoneNumber";
                    if (ContactItem.ContainsKey(k))
                    {
                        k = "Custom3TelephoneNumber";
                        if (ContactItem.ContainsKey(k))
                        {
                            tocont = true;
                        }
                    }
                }
                else if (k == "MobileTelephoneNumber")
                {
                    k = "Mobile2TelephoneNumber";
                    if (ContactItem.ContainsKey(k))
                    {
                        k = "Mobile3TelephoneNumber";
                        if (ContactItem.ContainsKey(k))
                        {
                            tocont = true;
                        }
                    }
                }
                else if ((k == "PrimaryTelephoneNumber") || (k == "OtherTelephoneNumber") || (k == "CompanyMainTelephoneNumber"))
                {
                    // These three keys have no numbered variant of their own, so a repeat goes
                    // straight to the pool.
                    tocont = true;
                }
                else if (k == "BusinessFaxNumber")
                {
                    // Each fax kind gets one numbered slot; a third fax of the same kind goes to
                    // the fax pool.
                    k = "Business2FaxNumber";
                    if (ContactItem.ContainsKey(k))
                    {
                        tocont2 = true;
                    }
                }
                else if (k == "HomeFaxNumber")
                {
                    k = "Home2FaxNumber";
                    if (ContactItem.ContainsKey(k))
                    {
                        tocont2 = true;
                    }
                }
                else if (k == "OtherFaxNumber")
                {
                    k = "Other2FaxNumber";
                    if (ContactItem.ContainsKey(k))
                    {
                        tocont2 = true;
                    }
                }
                else if (k == "CustomEvent1")
                {
                    // The first free key from CustomEvent2 to CustomEvent8 is used. With all eight
                    // taken, CustomEvent1 is removed and written again, so the newest value
                    // replaces the first one.
                    if (!(ContactItem.ContainsKey("CustomEvent2")))
                    {
                        k = "CustomEvent2";
                    }
                    else if (!(ContactItem.ContainsKey("CustomEvent3")))
                    {
                        k = "CustomEvent3";
                    }
                    else if (!(ContactItem.ContainsKey("CustomEvent4")))
                    {
                        k = "CustomEvent4";
                    }
                    else if (!(ContactItem.ContainsKey("CustomEvent5")))
                    {
                        k = "CustomEvent5";
                    }
                    else if (!(ContactItem.ContainsKey("CustomEvent6")))
                    {
                        k = "CustomEvent6";
                    }
                    else if (!(ContactItem.ContainsKey("CustomEvent7")))
                    {
                        k = "CustomEvent7";
                    }
                    else if (!(ContactItem.ContainsKey("CustomEvent8")))
                    {
                        k = "CustomEvent8";
                    }
                    else
                    {
                        ContactItem.Remove(k);
                    }
                }
                else if (k == "RelatedName1")
                {
                    // Same scheme with sixteen slots. Once RelatedName1 to RelatedName16 are all
                    // filled, RelatedName1 is replaced.
                    if (!(ContactItem.ContainsKey("RelatedName2")))
                    {
                        k = "RelatedName2";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName3")))
                    {
                        k = "RelatedName3";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName4")))
                    {
                        k = "RelatedName4";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName5")))
                    {
                        k = "RelatedName5";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName6")))
                    {
                        k = "RelatedName6";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName7")))
                    {
                        k = "RelatedName7";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName8")))
                    {
                        k = "RelatedName8";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName9")))
                    {
                        k = "RelatedName9";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName10")))
                    {
                        k = "RelatedName10";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName11")))
                    {
                        k = "RelatedName11";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName12")))
                    {
                        k = "RelatedName12";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName13")))
                    {
                        k = "RelatedName13";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName14")))
                    {
                        k = "RelatedName14";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName15")))
                    {
                        k = "RelatedName15";
                    }
                    else if (!(ContactItem.ContainsKey("RelatedName16")))
                    {
                        k = "RelatedName16";
                    }
                    else
                    {
                        ContactItem.Remove(k);
                    }
                }
                else if (k == "WebPage")
                {
                    // Up to ten web pages are kept: WebPage, then WebPage2 to WebPage10. An
                    // eleventh replaces WebPage.
                    if (!(ContactItem.ContainsKey("WebPage2")))
                    {
                        k = "WebPage2";
                    }
                    else if (!(ContactItem.ContainsKey("WebPage3")))
                    {
                        k = "WebPage3";
                    }
                    else if (!(ContactItem.ContainsKey("WebPage4")))
                    {
                        k = "WebPage4";
                    }
                    else if (!(ContactItem.ContainsKey("WebPage5")))
                    {
                        k = "WebPage5";
                    }
                    else if (!(ContactItem.ContainsKey("WebPage6")))
                    {
                        k = "WebPage6";
                    }
                    else if (!(ContactItem.ContainsKey("WebPage7")))
                    {
                        k = "WebPage7";
                    }
                    else if (!(ContactItem.ContainsKey("WebPage8")))
                    {
                        k = "WebPage8";
                    }
                    else if (!(ContactItem.ContainsKey("WebPage9")))
                    {
                        k = "WebPage9";
                    }
                    else if (!(ContactItem.ContainsKey("WebPage10")))
                    {
                        k = "WebPage10";
                    }
                    else
                    {
                        ContactItem.Remove(k);
                    }
                }
                else if (k == "Email1Address")
                {
                    // Up to ten e-mail addresses go to Email1Address to Email10Address. An
                    // eleventh replaces Email1Address.
                    if (!(ContactItem.ContainsKey("Email2Address")))
                    {
                        k = "Email2Address";
                    }
                    else if (!(ContactItem.ContainsKey("Email3Address")))
                    {
                        k = "Email3Address";
                    }
                    else if (!(ContactItem.ContainsKey("Email4Address")))
                    {
                        k = "Email4Address";
                    }
                    else if (!(ContactItem.ContainsKey("Email5Address")))
                    {
                        k = "Email5Address";
                    }
                    else if (!(ContactItem.ContainsKey("Email6Address")))
                    {
                        k = "Email6Address";
                    }
                    else if (!(ContactItem.ContainsKey("Email7Address")))
                    {
                        k = "Email7Address";
                    }
                    else if (!(ContactItem.ContainsKey("Email8Address")))
                    {
                        k = "Email8Address";
                    }
                    else if (!(ContactItem.ContainsKey("Email9Address")))
                    {
                        k = "Email9Address";
                    }
                    else if (!(ContactItem.ContainsKey("Email10Address")))
                    {
                        k = "Email10Address";
                    }
                    else
                    {
                        ContactItem.Remove(k);
                    }
                }
                else if (k == "Categories")
                {
                    // Repeated categories are joined, so an existing "a" and a new " b " give "a,
                    // b". This path returns early: the new part is only trimmed, not unescaped or
                    // QP-decoded, and any label is dropped.
                    string catstr = ContactItem[k];
                    catstr = catstr + ", " + v.Trim();
                    ContactItem.Remove(k);
                    ContactItem.Add(k, catstr);
                    return;
                }
                else
                {
                    // Any other repeated key is replaced, so the last value read wins.
                    ContactItem.Remove(k);
                }
                // The pool is searched in this fixed order. A third business number, for example,
                // takes PrimaryTelephoneNumber if that is free. If all ten pool keys are filled,
                // the current k is removed and overwritten.
                if (tocont)
                {
                    if (!(ContactItem.ContainsKey("PrimaryTelephoneNumber")))
                    {
                        k = "PrimaryTelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("CompanyMainTelephoneNumber")))
                    {
                        k = "CompanyMainTelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("BusinessTelephoneNumber")))
                    {
                        k = "BusinessTelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("Business2TelephoneNumber")))
                    {
                        k = "Business2TelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("HomeTelephoneNumber")))
                    {
                        k = "HomeTelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("Home2TelephoneNumber")))
                    {
                        k = "Home2TelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("OtherTelephoneNumber")))
                    {
                        k = "OtherTelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("TTYTDDTelephoneNumber")))
                    {
                        k = "TTYTDDTelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("RadioTelephoneNumber")))
                    {
                        k = "RadioTelephoneNumber";
                    }
                    else if (!(ContactItem.ContainsKey("CarTelephoneNumber")))
                    {
                        k = "CarTelephoneNumber";
                    }
                    else
                    {
                        ContactItem.Remove(k);
                    }
                }
                // Fax pool: business, then home, then other fax. With all three taken, the current
                // key is overwritten.
                if (tocont2)
                {
                    if (!(ContactItem.ContainsKey("BusinessFaxNumber")))
                    {
                        k = "BusinessFaxNumber";
                    }
                    else if (!(ContactItem.ContainsKey("HomeFaxNumber")))
                    {
                        k = "HomeFaxNumber";
                    }
                    else if (!(ContactItem.ContainsKey("OtherFaxNumber")))
                    {
                        k = "OtherFaxNumber";
                    }
                    else
                    {
                        ContactItem.Remove(k);
                    }
                }
            }
            // The Add below never meets an existing key. Every branch above either picked a free
            // key or removed the one it keeps. QP decoding runs before unescaping, so escape
            // sequences that appear after decoding are also processed.
            if (decodeqp)
            {
                ContactItem.Add(k, this.SUPP_vcal_unescape(DecodeQP(v, "UTF-8")));
            }
            else
            {
                ContactItem.Add(k, this.SUPP_vcal_unescape(v));
            }
            // An empty label stores nothing. A label passes through the same decoding as the
            // value.
            if (label != "")
            {
                labelending = k + "Label";
                if (!(ContactItem.ContainsKey(labelending)))
                {
                    if (decodeqp)
                    {
                        ContactItem.Add(labelending, this.SUPP_vcal_unescape(DecodeQP(label, "UTF-8")));
                    }
                    else
                    {
                        ContactItem.Add(labelending, this.SUPP_vcal_unescape(label));
                    }
                }
            }
        }

        /// <summary>
        /// Stores an instant-messaging address like SetCI does, with its own slot scheme:
        /// IMAddress, then IMAddress2 to IMAddress20; a twenty-first replaces IMAddress. Any other
        /// repeated key is replaced. The Label, Type and Protocol companions use k plus that suffix
        /// and are written only when still free. Values are unescaped but never QP-decoded, since
        /// this method has no decode flag.
        /// </summary>
        public void SetIM(string k, string v, string label = "", string type = "", string protocol = "")
        {
            string labelending = "";
            if (ContactItem.ContainsKey(k))
            {
                if (k == "IMAddress")
                {
                    if (!(ContactItem.ContainsKey("IMAddress2")))
                    {
                        k = "IMAddress2";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress3")))
                    {
                        k = "IMAddress3";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress4")))
                    {
                        k = "IMAddress4";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress5")))
                    {
                        k = "IMAddress5";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress6")))
                    {
                        k = "IMAddress6";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress7")))
                    {
                        k = "IMAddress7";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress8")))
                    {
                        k = "IMAddress8";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress9")))
                    {
                        k = "IMAddress9";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress10")))
                    {
                        k = "IMAddress10";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress11")))
                    {
                        k = "IMAddress11";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress12")))
                    {
                        k = "IMAddress12";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress13")))
                    {
                        k = "IMAddress13";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress14")))
                    {
                        k = "IMAddress14";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress15")))
                    {
                        k = "IMAddress15";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress16")))
                    {
                        k = "IMAddress16";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress17")))
                    {
                        k = "IMAddress17";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress18")))
                    {
                        k = "IMAddress18";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress19")))
                    {
                        k = "IMAddress19";
                    }
                    else if (!(ContactItem.ContainsKey("IMAddress20")))
                    {
                        k = "IMAddress20";
                    }
                    else
                    {
                        ContactItem.Remove(k);
                    }
                }
                else
                {
                    ContactItem.Remove(k);
                }
            }

            // The value is stored under the key chosen above, which is free at this point.
            ContactItem.Add(k, this.SUPP_vcal_unescape(v));
            if (label != "")
            {
                labelending = k + "Label";
                if (!(ContactItem.ContainsKey(labelending)))
                {
                    ContactItem.Add(labelending, this.SUPP_vcal_unescape(label));
                }
            }
            if (type != "")
            {
                labelending = k + "Type";
                if (!(ContactItem.ContainsKey(labelending)))
                {
                    ContactItem.Add(labelending, this.SUPP_vcal_unescape(type));
                }
            }
            if (protocol != "")
            {
                labelending = k + "Protocol";
                if (!(ContactItem.ContainsKey(labelending)))
                {
                    ContactItem.Add(labelending, this.SUPP_vcal_unescape(protocol));
                }
            }
        }

        /// <summary>
        /// Decodes quoted-printable. A soft break ("=" followed by CRLF) is removed, "==" keeps a
        /// single "=", and "=XX" becomes the byte XX. An "=" with fewer than two characters after
        /// it is kept as it is. Any other error returns the input unchanged.
        /// </summary>
        private static string DecodeQP(string input, string bodycharset)
        {
            try
            {
                // posi walks the input, and nehme is the index just after an "=", so nehme + 1 <
                // Length means two characters follow it. Any character outside an escape is stored
                // as the low byte of its UTF-16 code. The result is byte-exact only for characters
                // below 256.
                int posi = 0;
                List<byte> bytes = new List<byte>();
                while (posi < input.Length)
                {
                    int nehme = posi + 1;
                    // "=" followed by CR LF is a soft line break. All three characters are skipped
                    // and nothing is stored.
                    if ((nehme + 1 < input.Length) && (input[posi] == '=') && (input[posi + 1] == '\r') && (input[posi + 2] == '\n'))
                    {
                        posi += 3;
                    }
                    else if ((nehme < input.Length) && (input[posi] == '=') && (input[posi + 1] == '='))
                    {
                        // Only the first "=" is skipped; the second is read again on the next
                        // pass. So a trailing "==" yields "=", but "==41" yields the byte 0x41.
                        posi += 1;
                    }
                    else if ((nehme + 1 < input.Length) && (input[posi] == '='))
                    {
                        // The two characters after "=" are read as hex, so =C3=A9 adds bytes C3
                        // and A9, which UTF-8 turns into é. Non-hex characters make Convert throw,
                        // and the catch then returns the whole input undecoded.
                        string szStr = input.Substring(posi + 1, 2);
                        int intVal = Convert.ToInt32(szStr, 16);
                        byte b = Convert.ToByte(intVal);
                        bytes.Add(b);
                        posi += 3;
                    }
                    else
                    {
                        // Plain characters land here, and so does a lone "=" with fewer than two
                        // characters after it, which is kept as it is.
                        bytes.Add((byte)input[posi]);
                        posi++;
                    }
                }
                // The collected bytes are decoded with the named charset, or UTF-8 when none is
                // given. An unknown name throws, and the catch returns the raw input. Every call
                // in this class passes UTF-8.
                if (String.IsNullOrEmpty(bodycharset))
                {
                    return Encoding.UTF8.GetString(bytes.ToArray());
                }
                else
                {
                    if (String.Compare(bodycharset, "ISO-2022-JP", true) == 0)
                    {
                        return Encoding.GetEncoding("Shift_JIS").GetString(bytes.ToArray());
                    }
                    else
                    {
                        return Encoding.GetEncoding(bodycharset).GetString(bytes.ToArray());
                    }
                }
            }
            catch (Exception) { return input; }
        }

        /// <summary>
        /// Rebuilds the item list from the lines and maps every known property into ContactItem, in
        /// two passes. The first pass collects group labels (ITEMn.X-ABLABEL), so a property can
        /// use a label that appears after it. The second pass starts at BEGIN:VCARD, joins each
        /// logical line, splits it and dispatches on the upper-cased name. The list must hold
        /// BEGIN:VCARD and end with END:VCARD or a null entry, because the loops index forward
        /// until one of those.
        /// </summary>
        public void ParseStrings(List<string> fileStrings)
        {
            // Clear parsed phone numbers
            m_pItems.Clear();
            // Dropping these views makes PhoneNumbers and EmailAddresses rebuild over the new
            // items; the address view is kept. The clear above also removes the VERSION and UID
            // items the constructor added.
            m_pPhoneNumbers = null;
            m_pEmailAddresses = null;

            // strindex drives the second pass, and strsearchindex only flags that a VERSION line
            // was seen. attachmentIndex and addressbookmemberIndex number their raw keys from 0.
            // customaddressIndex numbers addresses from 1.
            int strindex = 0;
            int strsearchindex = 0;
            int attachmentIndex = 0;
            int addressbookmemberIndex = 0;
            int customaddressIndex = 1;
            // versionv only ever holds 2.1, 3.0 or 4.0, so the mapping branch further down runs
            // for every line.
            string versionv = "3.0";
            string fileLine = fileStrings[strsearchindex];

            // Maps a group name such as ITEM1 to the raw text of that group's first X-ABLABEL
            // line.
            Dictionary<string, string> ablabel = new Dictionary<string, string>();

            // Records groups already used by a TEL, EMAIL, ADR, IMPP or social-profile line. Later
            // lines of the same group are then kept out of X-REMAIN-ITEMS.
            Dictionary<string, string> imlabel = new Dictionary<string, string>();

            // Gathers raw lines that have no mapping. They are stored at the end under
            // X-REMAIN-ITEMS.
            StringBuilder moreinfotext = new StringBuilder("");
            // Read strings from vCard
            int linecounter = 0;
            // First pass. Every line is split as it stands, without joining continuation lines, so
            // that all group labels are known before the second pass needs them.
            fileLine = fileStrings[linecounter];
            while (fileLine != null && linecounter < fileStrings.Count)
            {
                fileLine = fileStrings[linecounter++];
                String itemLabel = "";
                StringBuilder item = new StringBuilder();
                item.Append(fileLine);

                String[] itemSplitted = new String[2] { "", "" };

                string tempitem = item.ToString();

                if (tempitem.Length >= 1)
                {
                    for (int j = (tempitem.Length - 1); j >= 0; j--)
                    {
                        if (tempitem.Substring(j, 1) == ":")
                        {
                            int endposi = j;
                            if ((j >= 5) && (tempitem[j - 1] == 'p') && (tempitem[j - 2] == 't') && (tempitem[j - 3] == 't') && (tempitem[j - 4] == 'h') && (tempitem[j - 5] == ':'))
                            {
                                endposi = j - 5;
                            }
                            else if ((j >= 5) && (tempitem[j - 1] == '\\') && (tempitem[j - 2] == 'p') && (tempitem[j - 3] == 't') && (tempitem[j - 4] == 't') && (tempitem[j - 5] == 'h') && (tempitem[j - 6] == ':'))
                            {
                                endposi = j - 6;
                            }
                            else if ((j >= 6) && (tempitem[j - 1] == 's') && (tempitem[j - 2] == 'p') && (tempitem[j - 3] == 't') && (tempitem[j - 4] == 't') && (tempitem[j - 5] == 'h') && (tempitem[j - 6] == ':'))
                            {
                                endposi = j - 6;
                            }
                            else if ((j >= 6) && (tempitem[j - 1] == '\\') && (tempitem[j - 2] == 's') && (tempitem[j - 3] == 'p') && (tempitem[j - 4] == 't') && (tempitem[j - 5] == 't') && (tempitem[j - 6] == 'h') && (tempitem[j - 7] == ':'))
                            {
                                endposi = j - 7;
                            }
                            itemSplitted[0] = tempitem.Substring(0, endposi);
                            if (endposi > tempitem.Length)
                            {
                                break;
                            }
                            itemSplitted[1] = tempitem.Substring(endposi + 1);
                            break;
                        }
                    }
                    // Only the first eight ';'-separated parts are looked at, since items2 has
                    // eight slots. Escaped commas in them are unescaped.
                    String[] items = itemSplitted[0].Split(';');
                    String[] items2 = new String[8];
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (i == 8)
                        {
                            break;
                        }
                        items2[i] = items[i].ToUpper();
                        if (items2[i].Contains("\\,"))
                        {
                            items2[i] = items2[i].Replace("\\,", ",");
                        }
                    }
                    // A name of the form ITEMn.PROP marks a group. The group's first X-ABLABEL
                    // line wins, and later ones are ignored.
                    string[] subitem = items2[0].Split('.');
                    if (subitem.Length == 2)
                    {
                        if (subitem[0].Length >= 4)
                        {
                            if (subitem[0].Substring(0, 4).ToUpper() == "ITEM")
                            {
                                string iabl = subitem[0].ToUpper();
                                itemLabel = iabl;
                                items2[0] = subitem[1];
                                if ((subitem[1].ToUpper() == "X-ABLABEL") && (!(ablabel.ContainsKey(iabl))))
                                {
                                    ablabel.Add(iabl, itemSplitted[1]);
                                }
                            }
                        }
                    }
                }
            }

            // Second pass. The index moves forward to BEGIN:VCARD. If that is the very first line,
            // the step below reads it again and the BEGIN: check in the fallback branch drops it
            // later. Otherwise the line after it is read.
            fileLine = fileStrings[strindex];
            while ((fileLine != null) && (fileLine.ToUpper() != "BEGIN:VCARD"))
            {
                fileLine = fileStrings[strindex++];
            }
            fileLine = fileStrings[strindex++];


            while ((fileLine != null) && (fileLine.ToUpper() != "END:VCARD"))
            {
                String itemLabel = "";
                // Only the first VERSION line counts; strsearchindex is set once one matches.
                if (strsearchindex == 0)
                {
                    if (fileLine.ToUpper() == "VERSION:3.0")
                    {
                        versionv = "3.0";
                        strsearchindex = 1;
                    }
                    if (fileLine.ToUpper() == "VERSION:4.0")
                    {
                        versionv = "4.0";
                        strsearchindex = 1;
                    }
                    if (fileLine.ToUpper() == "VERSION:2.1")
                    {
                        versionv = "2.1";
                        strsearchindex = 1;
                    }
                }
                StringBuilder item = new StringBuilder();
                item.Append(fileLine);
                // fileLine now looks one line ahead, so continuation lines can be folded into item
                // before item is parsed.
                fileLine = fileStrings[strindex++];
                // If the next line holds only a colon, the current item is dropped without being
                // stored, and the colon line itself becomes the next item.
                if (fileLine == ":")
                {
                    continue;
                }
                // A line starting with a tab or space continues the previous one. Its single
                // leading blank is removed and the rest is appended without a separator.
                while (fileLine != null && (fileLine.StartsWith("\t") || fileLine.StartsWith(" ")))
                {
                    item.Append(fileLine.Substring(1));
                    fileLine = fileStrings[strindex++];
                }

                // This is for behavior of Android Contacts App
                // It seems that the data field should not exceed 72 chars.
                // if exceeeds then a new line is started with whitespace at the beginning
                while ((fileLine != null) &&
                        (
                            (!(fileLine.StartsWith("\t")) && !(fileLine.StartsWith(" ")) && ((fileLine.Length == 72) && !(fileLine.Contains(":")))) ||
                            ((fileLine.Length <= 72) && (fileLine.Length >= 2) && !(fileLine.Contains(":")))
                         ))
                {
                    // A line is also taken as a continuation when it is 2 to 72 characters long
                    // and has no colon, or exactly 72 characters without a colon or leading blank.
                    // A short colon-free line, such as a wrapped part of a note, is thus joined to
                    // the item above with nothing in between.
                    item.Append(fileLine);
                    fileLine = fileStrings[strindex++];
                }

                // The plain first-colon split of the joined line. It is used only at the end of
                // the loop, where the raw item is added to the list.
                String[] itemSplitted = item.ToString().Split(new char[] { ':' }, 2);
                if ((versionv == "2.1") || (versionv == "3.0") || (versionv == "4.0"))
                {
                    // attrsdict holds every parameter after the property name, upper-cased, as a
                    // key with an empty value. For TEL;TYPE=CELL;TYPE=VOICE it holds TYPE=CELL and
                    // TYPE=VOICE. Most mappings below test for these exact keys.
                    Dictionary<string, string> attrsdict = new Dictionary<string, string>();
                    string[] itemSplitted2 = new string[2] { "", "" };
                    string tempitem = item.ToString();
                    // An empty logical line is skipped without being added to the item list.
                    if (tempitem.Length < 1)
                    {
                        continue;
                    }
                    // These properties may have colons in their values, so they are split at the
                    // first colon. StartsWith("N") also catches every other name starting with N.
                    // The test is case-sensitive, so lower-case names take the last-colon split
                    // below.
                    if (tempitem.StartsWith("PHOTO") || tempitem.StartsWith("NOTE") || tempitem.StartsWith("N") || tempitem.StartsWith("FN") || tempitem.StartsWith("ORG") || tempitem.StartsWith("TITLE") || tempitem.StartsWith("CATEGORIES") || tempitem.StartsWith("AGENT") || tempitem.StartsWith("HOBBY") || tempitem.StartsWith("NICKNAME") || tempitem.StartsWith("EXPERTISE") || tempitem.StartsWith("UID") || tempitem.StartsWith("X-ADDRESSBOOKSERVER-MEMBER"))
                    {
                        for (int j = 0; j < tempitem.Length; j++)
                        {
                            if (tempitem.Substring(j, 1) == ":")
                            {
                                itemSplitted2[0] = tempitem.Substring(0, j);
                                itemSplitted2[1] = tempitem.Substring(j + 1);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // All other properties are split at the last colon, with the same http and
                        // https rule as in the first pass.
                        for (int j = (tempitem.Length - 1); j >= 0; j--)
                        {
                            if (tempitem.Substring(j, 1) == ":")
                            {
                                int endposi = j;
                                if ((j >= 5) && (tempitem[j - 1] == 'p') && (tempitem[j - 2] == 't') && (tempitem[j - 3] == 't') && (tempitem[j - 4] == 'h') && (tempitem[j - 5] == ':'))
                                {
                                    endposi = j - 5;
                                }
                                else if ((j >= 5) && (tempitem[j - 1] == '\\') && (tempitem[j - 2] == 'p') && (tempitem[j - 3] == 't') && (tempitem[j - 4] == 't') && (tempitem[j - 5] == 'h') && (tempitem[j - 6] == ':'))
                                {
                                    endposi = j - 6;
                                }
                                else if ((j >= 6) && (tempitem[j - 1] == 's') && (tempitem[j - 2] == 'p') && (tempitem[j - 3] == 't') && (tempitem[j - 4] == 't') && (tempitem[j - 5] == 'h') && (tempitem[j - 6] == ':'))
                                {
                                    endposi = j - 6;
                                }
                                else if ((j >= 6) && (tempitem[j - 1] == '\\') && (tempitem[j - 2] == 's') && (tempitem[j - 3] == 'p') && (tempitem[j - 4] == 't') && (tempitem[j - 5] == 't') && (tempitem[j - 6] == 'h') && (tempitem[j - 7] == ':'))
                                {
                                    endposi = j - 7;
                                }
                                itemSplitted2[0] = tempitem.Substring(0, endposi);
                                if (endposi > tempitem.Length)
                                {
                                    break;
                                }
                                itemSplitted2[1] = tempitem.Substring(endposi + 1);
                                break;
                            }
                        }
                    }
                    // decodeqp and hasenc both become true only for ENCODING=QUOTED-PRINTABLE.
                    // hasenc is the flag every SetCI call below passes on.
                    bool decodeqp = false;
                    bool hasenc = false;
                    string charset = "";
                    string[] items = itemSplitted2[0].Split(';');
                    String[] items2 = new String[8];
                    // Parameters beyond the seventh are ignored. Each is upper-cased, and
                    // key=value pairs are checked for the encoding and charset parameters.
                    // Upper-casing the name lets lower-case property names reach the dispatch
                    // below.
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (i == 8)
                        {
                            break;
                        }
                        items2[i] = items[i].ToUpper();
                        if (items2[i].Contains("\\,"))
                        {
                            items2[i] = items2[i].Replace("\\,", ",");
                        }
                        if (i > 0)
                        {
                            if (!(attrsdict.ContainsKey(items2[i])))
                            {
                                attrsdict.Add(items2[i], "");
                            }
                        }
                        string[] attrsub = items2[i].Split("=");
                        if (attrsub.Length == 2)
                        {
                            if ((attrsub[0] == "ENCODING") && (attrsub[1] == "QUOTED-PRINTABLE"))
                            {
                                decodeqp = true;
                            }
                            if ((attrsub[0] == "CHARSET"))
                            {
                                charset = attrsub[1];
                            }
                        }
                    }
                    if (decodeqp == true)
                    {
                        hasenc = true;
                    }
                    // A group prefix is stripped from the name and kept in itemLabel. For
                    // ITEM1.TEL the name becomes TEL and itemLabel becomes ITEM1.
                    string[] subitem = items2[0].Split('.');
                    if (subitem.Length == 2)
                    {
                        if (subitem[0].Length >= 4)
                        {
                            if (subitem[0].Substring(0, 4).ToUpper() == "ITEM")
                            {
                                string iabl = subitem[0].ToUpper();
                                itemLabel = iabl;
                                items2[0] = subitem[1];
                                if ((subitem[1].ToUpper() == "X-ABLABEL") && (!(ablabel.ContainsKey(iabl))))
                                {
                                    ablabel.Add(iabl, itemSplitted2[1]);
                                }
                            }
                        }
                    }
                    if (items2[0] == "FN")
                    {
                        // A repeated FN replaces the earlier full name, because SetCI replaces
                        // keys it has no slot scheme for.
                        this.SetCI("FullName", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "N")
                    {
                        // The structured name needs at least five ';'-parts: family, given,
                        // additional, prefix, suffix. A shorter value stores nothing. Empty parts
                        // are skipped, so a value with only a given name sets FirstName alone.
                        string[] name = itemSplitted2[1].Split(';');
                        if (name.Length >= 5)
                        {
                            if ((name[0].Length != 0) || (name[1].Length != 0) ||
                            (name[2].Length != 0) || (name[3].Length != 0) ||
                            (name[4].Length != 0))
                            {
                                if (name[0].Length > 0)
                                {
                                    this.SetCI("LastName", name[0], "", hasenc);
                                }
                                if (name[1].Length > 0)
                                {
                                    this.SetCI("FirstName", name[1], "", hasenc);
                                }
                                if (name[2].Length > 0)
                                {
                                    this.SetCI("MiddleName", name[2], "", hasenc);
                                }
                                if (name[3].Length > 0)
                                {
                                    this.SetCI("Title", name[3], "", hasenc);
                                }
                                if (name[4].Length > 0)
                                {
                                    this.SetCI("Suffix", name[4], "", hasenc);
                                }
                            }
                        }
                    }
                    else if (items2[0] == "ORG")
                    {
                        string[] org = itemSplitted2[1].Split(';');
                        // When the value contains an escaped semicolon, that escape is used as the
                        // separator, so plain semicolons stay inside the parts.
                        if (itemSplitted2[1].Contains("\\;"))
                        {
                            org = itemSplitted2[1].Split("\\;");
                        }
                        // With two or more parts, the first two become CompanyName and Department
                        // and any further parts are dropped. A single part is taken whole as the
                        // company name.
                        if (org.Length >= 2)
                        {
                            if (org[0].Length > 0)
                            {
                                this.SetCI("CompanyName", org[0], "", hasenc);
                            }
                            if (org[1].Length > 0)
                            {
                                this.SetCI("Department", org[1], "", hasenc);
                            }
                        }
                        else
                        {
                            this.SetCI("CompanyName", itemSplitted2[1], "", hasenc);
                        }
                    }
                    else if (items2[0] == "REV")
                    {
                        // REV, CATEGORIES and UID are copied as read, after the usual decoding;
                        // repeated categories are joined by SetCI.
                        this.SetCI("REV", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "CATEGORIES")
                    {
                        this.SetCI("Categories", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "UID")
                    {
                        this.SetCI("UID", itemSplitted2[1], "", hasenc);
                    }
                    else if (((items2[0] == "IMPP")) ||
                              (items2[0].StartsWith("IMPP")))
                    {
                        // Recording the group keeps its label line out of X-REMAIN-ITEMS when that
                        // line comes later in the card.
                        if (itemLabel != "")
                        {
                            this.SUPP_addto_dictionary(ref imlabel, itemLabel, "");
                        }
                        string label = "";
                        string type = "";
                        string proto = "";
                        string imaddress = itemSplitted2[1];
                        // With the last-colon split, IMPP:xmpp:a@b gives the name IMPP:XMPP after
                        // upper-casing, so the protocol is taken from after that colon. This is
                        // why the branch also accepts names that only start with IMPP.
                        if (items2[0].Contains(":"))
                        {
                            string[] ipara = items2[0].Split(':');
                            if (ipara.Length == 2)
                            {
                                proto = ipara[1].ToUpper();
                            }
                        }
                        else
                        {
                            // Without such a colon, an X-SERVICE-TYPE parameter gives the
                            // protocol, and the part after a colon in its value gives the type. A
                            // TYPE parameter sets the type directly.
                            foreach (KeyValuePair<string, string> pair in attrsdict)
                            {
                                string[] attrsub = pair.Key.Split('=');
                                if (attrsub.Length == 2)
                                {
                                    if (attrsub[0].ToUpper() == "X-SERVICE-TYPE")
                                    {
                                        string[] intemp = attrsub[1].Split(':');
                                        if (intemp.Length == 2)
                                        {
                                            proto = intemp[0].ToUpper();
                                            type = intemp[1].ToUpper();
                                        }
                                        else
                                        {
                                            proto = attrsub[1].ToUpper();
                                        }
                                    }
                                    else if (attrsub[0].ToUpper() == "TYPE")
                                    {
                                        type = attrsub[1].ToUpper();
                                    }
                                }
                            }
                        }
                        if ((itemLabel != "") && ablabel.ContainsKey(itemLabel))
                        {
                            label = this.SUPP_clean_label(ablabel[itemLabel]);
                        }
                        // All IM addresses start at IMAddress; SetIM moves repeats to IMAddress2
                        // and onward.
                        this.SetIM("IMAddress", imaddress, label, type, proto);
                    }
                    else if (items2[0] == "X-GOOGLE-TALK")
                    {
                        // Each single-service X- property maps to an IM address with a fixed
                        // protocol name and no label or type.
                        this.SetIM("IMAddress", itemSplitted2[1], "", "", "GOOGLETALK");
                    }
                    else if (items2[0] == "X-AIM")
                    {
                        this.SetIM("IMAddress", itemSplitted2[1], "", "", "AIM");
                    }
                    else if (items2[0] == "X-YAHOO")
                    {
                        this.SetIM("IMAddress", itemSplitted2[1], "", "", "YAHOO");
                    }
                    else if (items2[0] == "X-SKYPE-USERNAME")
                    {
                        this.SetIM("IMAddress", itemSplitted2[1], "", "", "SKYPE");
                    }
                    else if (items2[0] == "X-QQ")
                    {
                        this.SetIM("IMAddress", itemSplitted2[1], "", "", "QQ");
                    }
                    else if (items2[0] == "X-MSN")
                    {
                        this.SetIM("IMAddress", itemSplitted2[1], "", "", "MSN");
                    }
                    else if (items2[0] == "X-ICQ")
                    {
                        this.SetIM("IMAddress", itemSplitted2[1], "", "", "ICQ");
                    }
                    else if (items2[0] == "X-JABBER")
                    {
                        this.SetIM("IMAddress", itemSplitted2[1], "", "", "JABBER");
                    }
                    else if (items2[0] == "X-SOCIALPROFILE")
                    {
                        if (itemLabel != "")
                        {
                            this.SUPP_addto_dictionary(ref imlabel, itemLabel, "");
                        }
                        string label = "";
                        string type = "";
                        string proto = "";
                        string socaddress = "";
                        // The address comes from the X-USER parameter rather than the value, so it
                        // is upper-cased like every parameter. A TYPE parameter gives the label up
                        // to its first colon, and a group label replaces that. Type and protocol
                        // stay empty.
                        foreach (KeyValuePair<string, string> pair in attrsdict)
                        {
                            string[] attrsub = pair.Key.Split('=');
                            if (attrsub.Length == 2)
                            {
                                if (attrsub[0].ToUpper() == "X-USER")
                                {
                                    socaddress = attrsub[1];
                                }
                                else if (attrsub[0].ToUpper() == "TYPE")
                                {
                                    string[] s1val = attrsub[1].Split(":");
                                    if (s1val.Length >= 1)
                                    {
                                        label = s1val[0];
                                    }
                                }
                            }
                        }
                        if ((itemLabel != "") && ablabel.ContainsKey(itemLabel))
                        {
                            label = this.SUPP_clean_label(ablabel[itemLabel]);
                        }
                        this.SetIM("IMAddress", socaddress, label, type, proto);
                    }
                    else if (items2[0] == "PRODID")
                    {
                        this.SetCI("PRODID", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "TITLE")
                    {
                        // The plain text properties in this chain each map to one ContactItem key:
                        // TITLE to JobTitle, NOTE to Body, CLASS to Sensitivity, and so on. A
                        // repeat replaces the earlier value.
                        this.SetCI("JobTitle", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "NOTE")
                    {
                        this.SetCI("Body", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "CLASS")
                    {
                        this.SetCI("Sensitivity", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "AGENT")
                    {
                        this.SetCI("AssistantName", itemSplitted2[1], "", hasenc);
                    }
                    else if ((items2[0] == "GENDER") || (items2[0] == "X-GENDER"))
                    {
                        this.SetCI("Gender", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "HOBBY")
                    {
                        this.SetCI("Hobby", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "LANG")
                    {
                        this.SetCI("Language", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "NICKNAME")
                    {
                        this.SetCI("NickName", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "X-ANDROID-CUSTOM")
                    {
                        // This custom-row value needs at least ten ';'-parts. The first names the
                        // row kind, the second holds the value and the fourth the label. Nickname,
                        // event and relation rows are mapped; any other kind stores nothing.
                        string[] xaod = itemSplitted2[1].Split(';');
                        if (xaod.Length >= 10)
                        {
                            if (xaod[0] == "vnd.android.cursor.item/nickname")
                            {
                                this.SetCI("NickName", xaod[1], "", hasenc);
                            }
                            else if (xaod[0] == "vnd.android.cursor.item/contact_event")
                            {
                                this.SetCI("Anniversary", xaod[1], xaod[3], hasenc);
                            }
                            else if (xaod[0] == "vnd.android.cursor.item/relation")
                            {
                                this.SetCI("RelatedName1", xaod[1], xaod[3], hasenc);
                            }
                        }
                    }
                    else if (items2[0] == "EXPERTISE")
                    {
                        this.SetCI("Profession", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "BDAY")
                    {
                        string[] bdays = itemSplitted2[1].Split('-');
                        // A date without a year, such as "--0415", is kept as it is.
                        if ((bdays.Length == 3) && (bdays[0] != ""))
                        {
                            // A hyphenated year, month and day are re-padded to four, two and two
                            // digits, so 1-2-3 would give 0001-02-03. A part that is not a plain
                            // integer makes Convert.ToInt32 throw out of ParseStrings.
                            string bdayll = string.Format("{0:D4}-{1:D2}-{2:D2}", Convert.ToInt32(bdays[0]), Convert.ToInt32(bdays[1]), Convert.ToInt32(bdays[2]));
                            this.SetCI("Birthday", bdayll, "", hasenc);
                        }
                        else if (itemSplitted2[1].Length == 8)
                        {
                            // An eight-character value is read as yyyyMMdd and gets hyphens; any
                            // other form is stored unchanged.
                            this.SetCI("Birthday", itemSplitted2[1].Substring(0, 4) + "-" + itemSplitted2[1].Substring(4, 2) + "-" + itemSplitted2[1].Substring(6, 2), "", hasenc);
                        }
                        else
                        {
                            this.SetCI("Birthday", itemSplitted2[1], "", hasenc);
                        }
                    }
                    else if ((items2[0] == "ANNIVERSARY") || (items2[0] == "X-ANNIVERSARY"))
                    {
                        // Anniversaries follow the same three cases as birthdays.
                        string[] aday = itemSplitted2[1].Split('-');
                        if ((aday.Length == 3) && (aday[0] != ""))
                        {
                            string adayll = string.Format("{0:D4}-{1:D2}-{2:D2}", Convert.ToInt32(aday[0]), Convert.ToInt32(aday[1]), Convert.ToInt32(aday[2]));
                            this.SetCI("Anniversary", adayll, "", hasenc);
                        }
                        else if (itemSplitted2[1].Length == 8)
                        {
                            this.SetCI("Anniversary", itemSplitted2[1].Substring(0, 4) + "-" + itemSplitted2[1].Substring(4, 2) + "-" + itemSplitted2[1].Substring(6, 2), "", hasenc);
                        }
                        else
                        {
                            this.SetCI("Anniversary", itemSplitted2[1], "", hasenc);
                        }
                    }
                    else if (items2[0] == "X-ABRELATEDNAMES")
                    {
                        // A related name takes its label from the group's X-ABLABEL and goes
                        // through SetCI's sixteen related-name slots.
                        string label = "";
                        if ((itemLabel != "") && ablabel.ContainsKey(itemLabel))
                        {
                            label = this.SUPP_clean_label(ablabel[itemLabel]);
                        }
                        this.SetCI("RelatedName1", itemSplitted2[1], label, hasenc);
                    }
                    else if (items2[0] == "X-ABDATE")
                    {
                        // The cleaned group label decides first: ANNIVERSARY in any case fills
                        // Anniversary. A TYPE=OTHER parameter fills OtherDate, and every other
                        // date becomes a custom event that keeps its label.
                        string label = "";
                        if ((itemLabel != "") && ablabel.ContainsKey(itemLabel))
                        {
                            label = this.SUPP_clean_label(ablabel[itemLabel]);
                        }
                        if (label.ToUpper() == "ANNIVERSARY")
                        {
                            this.SetCI("Anniversary", itemSplitted2[1], "", hasenc);
                        }
                        else if (attrsdict.ContainsKey("TYPE=OTHER"))
                        {
                            this.SetCI("OtherDate", itemSplitted2[1], "", hasenc);
                        }
                        else
                        {
                            this.SetCI("CustomEvent1", itemSplitted2[1], label, hasenc);
                        }
                    }
                    else if (items2[0] == "EMAIL")
                    {
                        if (itemLabel != "")
                        {
                            this.SUPP_addto_dictionary(ref imlabel, itemLabel, "");
                        }
                        // The label comes first from the group's X-ABLABEL. A bare parameter of
                        // the form X-NAME then replaces it with its suffix, so X-WORK gives WORK,
                        // which the checks below turn into Work. Parameters with more hyphens,
                        // such as X-SERVICE-TYPE=..., split into more than two parts and are
                        // ignored.
                        string label = "";
                        if ((itemLabel != "") && ablabel.ContainsKey(itemLabel))
                        {
                            label = this.SUPP_clean_label(ablabel[itemLabel]);
                        }
                        foreach (KeyValuePair<string, string> pair in attrsdict)
                        {
                            string[] attrsub = pair.Key.Split('-');
                            if (attrsub.Length == 2)
                            {
                                if ((attrsub[0].ToUpper() == "X"))
                                {
                                    label = attrsub[1];
                                }
                            }
                        }
                        if (label == "HOME")
                        {
                            label = "Home";
                        }
                        if (label == "WORK")
                        {
                            label = "Work";
                        }
                        if (label == "OTHER")
                        {
                            label = "Other";
                        }
                        if (label == "SCHOOL")
                        {
                            label = "School";
                        }
                        // The TYPE combinations only fill an empty label, tried as work, then
                        // home, then other. Custom is used when nothing matched. TYPE=WORK,PREF
                        // and TYPE=HOME,PREF count only when they are the sole parameter.
                        if ((attrsdict.ContainsKey("TYPE=INTERNET,WORK")) ||
                             (attrsdict.ContainsKey("TYPE=WORK,INTERNET")) ||
                             (attrsdict.ContainsKey("TYPE=WORK")) ||
                             ((attrsdict.ContainsKey("TYPE=WORK,PREF")) && (attrsdict.Count == 1)))
                        {
                            if (label == "")
                            {
                                label = "Work";
                            }
                        }
                        else if ((attrsdict.ContainsKey("TYPE=INTERNET,HOME")) ||
                                  (attrsdict.ContainsKey("TYPE=HOME,INTERNET")) ||
                                  (attrsdict.ContainsKey("TYPE=HOME")) ||
                                  ((attrsdict.ContainsKey("TYPE=HOME,PREF")) && (attrsdict.Count == 1)))
                        {
                            if (label == "")
                            {
                                label = "Home";
                            }
                        }
                        else if ((attrsdict.ContainsKey("TYPE=PREF,INTERNET")) ||
                                  (attrsdict.ContainsKey("TYPE=OTHER")) ||
                                  (attrsdict.ContainsKey("TYPE=OTHER,PREF")) ||
                                  (attrsdict.ContainsKey("TYPE=PREF")) ||
                                  (attrsdict.ContainsKey("TYPE=DEFAULT")) ||
                                  (attrsdict.ContainsKey("TYPE=INTERNET,PREF")))
                        {
                            if (label == "")
                            {
                                label = "Other";
                            }
                        }
                        else
                        {
                            if (label == "")
                            {
                                label = "Custom";
                            }
                        }
                        // Every address starts at Email1Address, and SetCI moves repeats to the
                        // next free slot.
                        this.SetCI("Email1Address", itemSplitted2[1], label, hasenc);
                    }
                    else if (items2[0] == "ADR")
                    {
                        if (itemLabel != "")
                        {
                            this.SUPP_addto_dictionary(ref imlabel, itemLabel, "");
                        }
                        string label = "";
                        if ((itemLabel != "") && ablabel.ContainsKey(itemLabel))
                        {
                            label = this.SUPP_clean_label(ablabel[itemLabel]);
                        }
                        // As for e-mail, a bare X-NAME parameter replaces the group label with its
                        // upper-case suffix.
                        foreach (KeyValuePair<string, string> pair in attrsdict)
                        {
                            string[] attrsub = pair.Key.Split('-');
                            if (attrsub.Length == 2)
                            {
                                if ((attrsub[0].ToUpper() == "X"))
                                {
                                    label = attrsub[1];
                                }
                            }
                        }
                        // The branches run home, then work, then other. Each one sets the label
                        // only when it is empty or the matching upper-case word, so a free-text
                        // group label survives unchanged.
                        if ((label == "HOME") || (attrsdict.ContainsKey("TYPE=HOME")) ||
                            (attrsdict.ContainsKey("TYPE=HOME,PREF")) ||
                            (attrsdict.ContainsKey("TYPE=HOME,POSTAL,PARCEL")) ||
                            (attrsdict.ContainsKey("TYPE=WORK,POSTAL,PARCEL,HOME,POSTAL,PARCEL")) ||
                            (attrsdict.ContainsKey("TYPE=DEFAULT")))
                        {
                            if ((label == "") || (label == "HOME"))
                            {
                                label = "Home";
                            }
                        }
                        else if ((label == "WORK") || (attrsdict.ContainsKey("TYPE=WORK")) ||
                                 (attrsdict.ContainsKey("TYPE=WORK,PREF")) ||
                                 (attrsdict.ContainsKey("TYPE=WORK,POSTAL,PARCEL")) ||
                                 (attrsdict.ContainsKey("TYPE=HOME,POSTAL,PARCEL,WORK,POSTAL,PARCEL")) ||
                                 (attrsdict.ContainsKey("TYPE=DEFAULT")))
                        {
                            if ((label == "") || (label == "WORK"))
                            {
                                label = "Work";
                            }
                        }
                        else if ((label == "OTHER") || (attrsdict.ContainsKey("TYPE=OTHER")) ||
                                 (attrsdict.ContainsKey("TYPE=OTHER,PREF")) ||
                                 (attrsdict.ContainsKey("TYPE=OTHER,POSTAL,PARCEL")) ||
                                 (attrsdict.ContainsKey("TYPE=POSTAL,PARCEL")))
                        {
                            if ((label == "") || (label == "OTHER"))
                            {
                                label = "Other";
                            }
                        }
                        if (label == "SCHOOL")
                        {
                            label = "School";
                        }
                        // The value is split on ';': part 0 post office box, 1 extended address
                        // (stored as Street2), 2 street, 3 city, 4 region, 5 postal code, 6
                        // country. Seven or eight parts fill all of these, and six parts fill all
                        // but the country. Any other count stores the whole value under
                        // CustomNAddress.
                        string[] address = itemSplitted2[1].Split(';');
                        if ((address.Length == 7) || (address.Length == 8))
                        {
                            if (address[0].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressPostOfficeBox",
                                            address[0], "", hasenc);
                            }
                            // The street key is written even when empty, so the address label
                            // always has a key to attach to.
                            if (address[2].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressStreet",
                                            address[2], label, hasenc);
                            }
                            else
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressStreet",
                                            "", label, hasenc);
                            }
                            if (address[1].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressStreet2",
                                            address[1], label, hasenc);
                            }
                            if (address[3].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressCity",
                                            address[3], "", hasenc);
                            }
                            if (address[4].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressState",
                                            address[4], "", hasenc);
                            }
                            if (address[5].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressPostalCode",
                                            address[5], "", hasenc);
                            }
                            if (address[6].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressCountry",
                                            address[6], "", hasenc);
                            }
                        }
                        else if (address.Length == 6)
                        {
                            // The six-part form is handled the same way, just without a country.
                            if (address[0].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressPostOfficeBox",
                                            address[0], "", hasenc);
                            }
                            if (address[2].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressStreet",
                                            address[2], label, hasenc);
                            }
                            else
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressStreet",
                                            "", label, hasenc);
                            }
                            if (address[1].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressStreet2",
                                            address[1], label, hasenc);
                            }
                            if (address[3].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressCity",
                                            address[3], "", hasenc);
                            }
                            if (address[4].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressState",
                                            address[4], "", hasenc);
                            }
                            if (address[5].Length > 0)
                            {
                                this.SetCI("Custom" + customaddressIndex.ToString() + "AddressPostalCode",
                                            address[5], "", hasenc);
                            }
                        }
                        else
                        {
                            this.SetCI("Custom" + customaddressIndex.ToString() + "Address",
                                        itemSplitted2[1], label, hasenc);
                        }
                        // Each ADR line gets its own number, so a card's second address uses keys
                        // starting with Custom2Address.
                        customaddressIndex = customaddressIndex + 1;
                    }
                    else if ((items2[0] == "PHOTO") || (items2[0] == "X-MS-CARDPICTURE"))
                    {
                        if (itemSplitted2.Length >= 2)
                        {
                            // PHOTODATA holds the value, and PHOTOPARA holds the name with its
                            // parameters, for example PHOTO;ENCODING=b;TYPE=JPEG.
                            this.SetCI("PHOTODATA", itemSplitted2[1], "", hasenc);
                        }
                        this.SetCI("PHOTOPARA", itemSplitted2[0], "", hasenc);
                    }
                    else if (items2[0] == "X-ATTACH")
                    {
                        if (itemSplitted2.Length >= 2)
                        {
                            // Attachments bypass SetCI. They are stored raw, without unescaping,
                            // under AttachmentParaN and AttachmentDataN numbered from 0.
                            ContactItem["AttachmentPara" + attachmentIndex.ToString()] = itemSplitted2[0];
                            ContactItem["AttachmentData" + attachmentIndex.ToString()] = itemSplitted2[1];
                            attachmentIndex = attachmentIndex + 1;
                        }
                    }
                    else if (items2[0] == "TEL")
                    {
                        if (itemLabel != "")
                        {
                            this.SUPP_addto_dictionary(ref imlabel, itemLabel, "");
                        }
                        string label = "";
                        // A bare X-NAME parameter gives an upper-case label such as CUSTOM or
                        // MOBILE, which several branches below test.
                        foreach (KeyValuePair<string, string> pair in attrsdict)
                        {
                            string[] attrsub = pair.Key.Split('-');
                            if (attrsub.Length == 2)
                            {
                                if ((attrsub[0].ToUpper() == "X"))
                                {
                                    label = attrsub[1];
                                }
                            }
                        }
                        // The branches are tried in order and the first match wins, so
                        // TYPE=CELL,HOME becomes a home mobile before the home branch is reached.
                        // Many checks need one exact combined TYPE string, like TYPE=WORK,VOICE,
                        // or two separate TYPE parameters. The order of words inside a combined
                        // string matters.
                        if (((attrsdict.ContainsKey("TYPE=IPHONE")) &&
                              (attrsdict.ContainsKey("TYPE=VOICE"))) ||
                                  (label == "IPHONE"))
                        {
                            this.SetCI("MobileTelephoneNumber", itemSplitted2[1], "iPhone", hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=CELL,HOME")))
                        {
                            this.SetCI("MobileTelephoneNumber", itemSplitted2[1], "Mobile (Home)", hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=CELL,WORK")))
                        {
                            this.SetCI("MobileTelephoneNumber", itemSplitted2[1], "Mobile (Work)", hasenc);
                        }
                        else if (label == "CUSTOM")
                        {
                            this.SetCI("CustomTelephoneNumber", itemSplitted2[1], label, hasenc);
                        }
                        else if ((label == "MOBILE") || (attrsdict.ContainsKey("TYPE=CELL")) ||
                                   (attrsdict.ContainsKey("TYPE=MOBILE")) ||
                                   (attrsdict.ContainsKey("TYPE=CELL,VOICE")) ||
                                   (attrsdict.ContainsKey("TYPE=VOICE,CELL")) ||
                                   ((attrsdict.ContainsKey("TYPE=CELL")) && (attrsdict.Count == 1)) ||
                                   ((attrsdict.ContainsKey("TYPE=CELL,PREF")) && (attrsdict.Count == 1)) ||
                                   ((attrsdict.ContainsKey("TYPE=CELL")) && (attrsdict.ContainsKey("TYPE=VOICE"))) ||
                                   ((attrsdict.ContainsKey("CELL")) && (attrsdict.ContainsKey("VOICE"))))
                        {
                            // For example, TEL;TYPE=CELL:123 has attrsdict {TYPE=CELL} and is
                            // stored here with the label Mobile.
                            this.SetCI("MobileTelephoneNumber", itemSplitted2[1], "Mobile", hasenc);
                        }
                        else if ((label == "WORK") || (attrsdict.ContainsKey("TYPE=WORK,VOICE")) ||
                                 (attrsdict.ContainsKey("TYPE=VOICE,WORK")) ||
                                 (attrsdict.ContainsKey("TYPE=WORK,CELL")) ||
                                ((attrsdict.ContainsKey("TYPE=WORK,PREF")) && (attrsdict.Count == 1)) ||
                                ((attrsdict.ContainsKey("TYPE=WORK")) && (attrsdict.Count == 1)) ||
                                ((attrsdict.ContainsKey("WORK")) && (attrsdict.ContainsKey("VOICE"))) ||
                                (attrsdict.ContainsKey("TYPE=WORK") && (attrsdict.ContainsKey("X-REF=1"))) ||
                                ((attrsdict.ContainsKey("TYPE=WORK,PREF")) && (attrsdict.ContainsKey("X-REF=1"))) ||
                                (attrsdict.ContainsKey("TYPE=WORK") && (attrsdict.ContainsKey("TYPE=VOICE"))))
                        {
                            // TEL;TYPE=WORK;TYPE=VOICE lands here. TYPE=WORK alone counts only
                            // when it is the sole parameter.
                            this.SetCI("BusinessTelephoneNumber", itemSplitted2[1], "Work", hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=FAX")) && attrsdict.Count == 1)
                        {
                            // A lone TYPE=FAX is stored as a main fax in the business fax slot.
                            this.SetCI("BusinessFaxNumber", itemSplitted2[1], "Main Fax", hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=FAXWORK")) || (attrsdict.ContainsKey("TYPE=FAX,WORK")) ||
                                   (attrsdict.ContainsKey("TYPE=WORK,FAX")) || (attrsdict.ContainsKey("WORK") && attrsdict.ContainsKey("FAX")) ||
                                   ((attrsdict.ContainsKey("TYPE=FAX")) && (attrsdict.Count == 1)) ||
                                   (attrsdict.ContainsKey("TYPE=WORK") && attrsdict.ContainsKey("TYPE=FAX")))
                        {
                            this.SetCI("BusinessFaxNumber", itemSplitted2[1], "Work Fax", hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=FAXHOME")) || (attrsdict.ContainsKey("TYPE=HOME,FAX")) ||
                                   (attrsdict.ContainsKey("TYPE=FAX,HOME")) || (attrsdict.ContainsKey("HOME") && attrsdict.ContainsKey("FAX")) ||
                                   (attrsdict.ContainsKey("TYPE=HOME,FAX") && attrsdict.ContainsKey("X-REF=1")) ||
                                   (attrsdict.ContainsKey("TYPE=HOME") && attrsdict.ContainsKey("TYPE=FAX")))
                        {
                            // Home and other fax numbers need FAX together with HOME or OTHER,
                            // either in one TYPE string or as separate parameters.
                            this.SetCI("HomeFaxNumber", itemSplitted2[1], "Home Fax", hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=FAXOTHER")) || (attrsdict.ContainsKey("TYPE=FAX,OTHER")) ||
                                   (attrsdict.ContainsKey("TYPE=OTHER,FAX")) || (attrsdict.ContainsKey("OTHER") && attrsdict.ContainsKey("FAX")) ||
                                   (attrsdict.ContainsKey("TYPE=OTHER,FAX") && attrsdict.ContainsKey("X-REF=1")) ||
                                   (attrsdict.ContainsKey("TYPE=OTHER") && attrsdict.ContainsKey("TYPE=FAX")))
                        {
                            this.SetCI("OtherFaxNumber", itemSplitted2[1], "Other Fax", hasenc);
                        }
                        else if ((label == "HOME") || (attrsdict.ContainsKey("TYPE=HOME,VOICE")) || (attrsdict.ContainsKey("TYPE=VOICE,HOME")) ||
                                  (attrsdict.ContainsKey("TYPE=CELL,HOME")) || (attrsdict.ContainsKey("TYPE=HOME,CELL"))
                                   || ((attrsdict.ContainsKey("TYPE=HOME,PREF")) && (attrsdict.Count == 1)) ||
                                   (attrsdict.ContainsKey("TYPE=HOME") && attrsdict.ContainsKey("TYPE=VOICE")) ||
                                   ((attrsdict.ContainsKey("TYPE=HOME")) && (attrsdict.Count == 1)) ||
                                   (attrsdict.ContainsKey("HOME") && attrsdict.ContainsKey("VOICE")) ||
                                   (attrsdict.ContainsKey("TYPE=HOME,PREF") && attrsdict.ContainsKey("X-REF=1")))
                        {
                            this.SetCI("HomeTelephoneNumber", itemSplitted2[1], "Home", hasenc);
                        }
                        else if ((label == "OTHER") || (attrsdict.ContainsKey("TYPE=OTHER,VOICE")) || (attrsdict.ContainsKey("TYPE=VOICE,OTHER")) ||
                                  (attrsdict.ContainsKey("TYPE=CELL,OTHER")) || (attrsdict.ContainsKey("TYPE=OTHER,CELL"))
                                   || ((attrsdict.ContainsKey("TYPE=OTHER,PREF")) && (attrsdict.Count == 1)) ||
                                   (attrsdict.ContainsKey("TYPE=OTHER") && attrsdict.ContainsKey("TYPE=VOICE")) ||
                                   ((attrsdict.ContainsKey("TYPE=OTHER")) && (attrsdict.Count == 1)) ||
                                   (attrsdict.ContainsKey("OTHER") && attrsdict.ContainsKey("VOICE")) ||
                                   (attrsdict.ContainsKey("TYPE=OTHER,PREF") && attrsdict.ContainsKey("X-REF=1")))
                        {
                            this.SetCI("OtherTelephoneNumber", itemSplitted2[1], "Other", hasenc);
                        }
                        else if ((label == "RADIO") || ((attrsdict.ContainsKey("TYPE=RADIO,PREF")) && (attrsdict.Count == 1)) ||
                                   (attrsdict.ContainsKey("TYPE=RADIO") && attrsdict.ContainsKey("TYPE=VOICE")) ||
                                   ((attrsdict.ContainsKey("TYPE=RADIO")) && (attrsdict.Count == 1)) ||
                                   (attrsdict.ContainsKey("RADIO") && attrsdict.ContainsKey("VOICE")) ||
                                   (attrsdict.ContainsKey("TYPE=RADIO,PREF") && attrsdict.ContainsKey("X-REF=1")))
                        {
                            this.SetCI("RadioTelephoneNumber", itemSplitted2[1], "", hasenc);
                        }
                        else if (((label == "PAGER") || (attrsdict.ContainsKey("TYPE=PAGER,WORK")) ||
                                  (attrsdict.ContainsKey("TYPE=WORK,PAGER")) ||
                                  (attrsdict.ContainsKey("TYPE=VOICE,MSG")) ||
                                  (attrsdict.ContainsKey("TYPE=PAGER,VOICE")) ||
                                  (attrsdict.ContainsKey("TYPE=PAGER")) ||
                                  (attrsdict.ContainsKey("TYPE=PAGER") && attrsdict.ContainsKey("X-REF=1")) ||
                                  (attrsdict.ContainsKey("TYPE=PAGER,HOME"))))
                        {
                            this.SetCI("PagerNumber", itemSplitted2[1], "", hasenc);
                        }
                        else if ((label == "MAIN") || (attrsdict.ContainsKey("TYPE=PREF")) ||
                                  (attrsdict.ContainsKey("TYPE=PREF,INTERNET")) ||
                                  (attrsdict.ContainsKey("TYPE=MAIN")) || (attrsdict.ContainsKey("TYPE=VOICE")))
                        {
                            // TYPE=VOICE by itself, with no place parameter matched above, is
                            // taken as the main number.
                            this.SetCI("PrimaryTelephoneNumber", itemSplitted2[1], "Main", hasenc);
                        }
                        else
                        {
                            if ((itemLabel != "") && ablabel.ContainsKey(itemLabel))
                            {
                                // Unmatched numbers become custom numbers. Only here does the
                                // group's X-ABLABEL replace the X- label.
                                label = this.SUPP_clean_label(ablabel[itemLabel]);
                            }
                            this.SetCI("CustomTelephoneNumber", itemSplitted2[1], label, hasenc);
                        }
                    }
                    else if (items2[0] == "URL")
                    {
                        if (itemLabel != "")
                        {
                            // A grouped URL takes its label from the group. Otherwise TYPE=WORK,
                            // HOME or OTHER sets the label, tried in that order.
                            string label = "";
                            if (ablabel.ContainsKey(itemLabel))
                            {
                                label = this.SUPP_clean_label(ablabel[itemLabel]);
                            }
                            this.SetCI("WebPage", itemSplitted2[1], label, hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=WORK")))
                        {
                            this.SetCI("WebPage", itemSplitted2[1], "Work", hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=HOME")))
                        {
                            this.SetCI("WebPage", itemSplitted2[1], "Home", hasenc);
                        }
                        else if ((attrsdict.ContainsKey("TYPE=OTHER")))
                        {
                            this.SetCI("WebPage", itemSplitted2[1], "Other", hasenc);
                        }
                        else
                        {
                            this.SetCI("WebPage", itemSplitted2[1], "", hasenc);
                        }
                    }
                    else if (items2[0] == "X-PHONETIC-ORG")
                    {
                        this.SetCI("CompanyPhoneticName", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "X-ADDRESSBOOKSERVER-KIND")
                    {
                        this.SetCI("X-ADDRESSBOOKSERVER-KIND", itemSplitted2[1], "", hasenc);
                    }
                    else if (items2[0] == "X-ADDRESSBOOKSERVER-MEMBER")
                    {
                        if (itemSplitted2.Length >= 2)
                        {
                            if (itemSplitted2[1].StartsWith("urn:uuid:"))
                            {
                                // The nine-character urn:uuid: prefix is removed, so only the
                                // member identifier is stored. Members are numbered from 0 and
                                // stored without SetCI.
                                ContactItem["AddressBookMember" + addressbookmemberIndex.ToString()] = itemSplitted2[1].Substring(9);
                            }
                            else
                            {
                                ContactItem["AddressBookMember" + addressbookmemberIndex.ToString()] = itemSplitted2[1];
                            }
                            addressbookmemberIndex = addressbookmemberIndex + 1;
                        }
                    }
                    else
                    {
                        string fpt = item.ToString();
                        // Wrapper and VERSION lines are skipped. The continue also skips adding
                        // them to the item list, so Version reads null after a parse.
                        if ((fpt == "X-CONTENT:START") ||
                             fpt.StartsWith("BEGIN:") ||
                             (items2[0] == "VERSION") ||
                             fpt.StartsWith("END:"))
                        {
                            continue;
                        }
                        // Lines longer than three characters are kept for X-REMAIN-ITEMS, with two
                        // exceptions: the six names mapped below to dedicated fields, and grouped
                        // lines whose group was already used by a TEL, EMAIL, ADR, IMPP or
                        // social-profile line.
                        if (fpt.Length > 3)
                        {
                            if (!(items2[0] == "X-OFFICELOCATION") && !(items2[0] == "X-ASSISTANT") &&
                                 !(items2[0] == "X-MANAGER") && !(items2[0] == "X-PHONETIC-FIRST-NAME") &&
                                 !(items2[0] == "X-PHONETIC-LAST-NAME") && !(items2[0] == "X-PHONETIC-COMPANY-NAME"))
                            {
                                if (!((itemLabel != "") && imlabel.ContainsKey(itemLabel)))
                                {
                                    moreinfotext.Append(fpt + "\r\n");
                                }
                            }
                        }
                        // Spouse, assistant, manager and child names from the various X-
                        // properties all go to the related-name slots, each with a fixed label.
                        // They are also kept in X-REMAIN-ITEMS unless excluded above.
                        if ((items2[0] == "X-SPOUSE") ||
                             (items2[0] == "X-EVOLUTION-SPOUSE") ||
                             (items2[0] == "X-KADDRESSBOOK-X-SPOUSENAME"))
                        {
                            this.SetCI("RelatedName1", itemSplitted2[1], "Spouse", hasenc);
                        }
                        else if ((items2[0] == "X-ASSISTANT") ||
                                  (items2[0] == "X-EVOLUTION-ASSISTANT") ||
                                  (items2[0] == "X-KADDRESSBOOK-X-ASSISTANTSNAME"))
                        {
                            this.SetCI("RelatedName1", itemSplitted2[1], "Assistant", hasenc);
                        }
                        else if ((items2[0] == "X-MANAGER") ||
                                  (items2[0] == "X-EVOLUTION-MANAGER") ||
                                  (items2[0] == "X-KADDRESSBOOK-X-MANAGERSNAME"))
                        {
                            this.SetCI("RelatedName1", itemSplitted2[1], "Manager", hasenc);
                        }
                        else if ((items2[0] == "X-MS-CHILD") || (items2[0] == "X-CHILD"))
                        {
                            this.SetCI("RelatedName1", itemSplitted2[1], "Child", hasenc);
                        }
                        else if ((items2[0] == "X-OFFICELOCATION") || (items2[0] == "X-KADDRESSBOOK-X-OFFICE"))
                        {
                            // Office location, phonetic names and the extra telephone kinds map to
                            // one key each; a repeat replaces the earlier value.
                            this.SetCI("OfficeLocation", itemSplitted2[1], "", hasenc);
                        }
                        else if (items2[0] == "X-PHONETIC-FIRST-NAME")
                        {
                            this.SetCI("YomiFirstName", itemSplitted2[1], "", hasenc);
                        }
                        else if (items2[0] == "X-PHONETIC-LAST-NAME")
                        {
                            this.SetCI("YomiLastName", itemSplitted2[1], "", hasenc);
                        }
                        else if ((items2[0] == "X-PHONETIC-COMPANY-NAME") || (items2[0] == "X-PHONETIC-ORG"))
                        {
                            this.SetCI("YomiCompanyName", itemSplitted2[1], "", hasenc);
                        }
                        else if (items2[0] == "X-EVOLUTION-RADIO")
                        {
                            this.SetCI("RadioTelephoneNumber", itemSplitted2[1], "", hasenc);
                        }
                        else if (items2[0] == "X-EVOLUTION-TELEX")
                        {
                            this.SetCI("TelexNumber", itemSplitted2[1], "", hasenc);
                        }
                        else if (items2[0] == "X-EVOLUTION-TTYTDD")
                        {
                            this.SetCI("TTYTDDTelephoneNumber", itemSplitted2[1], "", hasenc);
                        }
                    }
                }
                // Every line that gets here is also stored raw. For TEL;TYPE=CELL:123 the item has
                // name TEL, parameter text TYPE=CELL and value 123. The name keeps any group
                // prefix, and the value is stored undecoded.
                string[] item2 = itemSplitted[0].Split(new char[] { ';' }, 2);
                string label2 = item2[0];
                string value2 = "";
                if (item2.Length == 2)
                {
                    value2 = item2[1];
                }
                string values = "";
                if (itemSplitted.Length == 2)
                {
                    values = itemSplitted[1];
                }
                m_pItems.Add(label2, value2, values);
            }

            // The leftover lines go through SetCI with unescaping but no QP decoding, replacing
            // any earlier X-REMAIN-ITEMS.
            if (moreinfotext.Length > 0)
            {
                this.SetCI("X-REMAIN-ITEMS", moreinfotext.ToString().TrimEnd(), "", false);
            }
        }

        /// <summary>
        /// Maps one iCalendar text into ContactItem and vObjectType without touching the item list.
        /// A stack of components opened inside the calendar decides which mapping applies to each
        /// line. Most event fields come only from the first VEVENT or VTODO, which allbeg counts.
        /// Only the calendar's first VALARM fills the reminder fields. Reading stops at
        /// END:VCALENDAR, at a null entry or at the first empty line.
        /// </summary>
        public void ParseIcsStrings(List<string> fileStrings)
        {
            int attachmentIndex = 0;
            int attendeeIndex = 0;
            int alarmIndex = 0;
            int exdateIndex = 0;
            // allbeg counts VEVENT and VTODO starts, so allbeg <= 1 marks lines of the first one.
            // alarmIndex counts VALARM starts across the whole calendar and is never reset per
            // event.
            int allbeg = 0;
            int versionFound = 0;
            int strindex = 0;
            string alarmUid = "";
            string versionv = "2.0";
            string tzval = "";

            // Names from TZNAME lines, keyed by the upper-cased TZID of their zone. The first name
            // for each zone wins.
            Dictionary<string, string> daylightNames = new Dictionary<string, string>();
            Dictionary<string, string> standardNames = new Dictionary<string, string>();

            StringBuilder moreinfotext = new StringBuilder("");
            // Collects SEQUENCE, LAST-MODIFIED, CREATED and DTSTAMP lines from every event. They
            // are stored at the end as X-KEY-ITEMS.
            StringBuilder keyItemsText = new StringBuilder("");

            string fileLine = fileStrings[strindex];

            // Same skip as in ParseStrings. A BEGIN:VCALENDAR on the first line is read again and
            // pushed like any component. Otherwise the loop starts on the line after it.
            while ((fileLine != null) && (fileLine.ToUpper() != "BEGIN:VCALENDAR"))
            {
                fileLine = fileStrings[strindex++];
            }
            fileLine = fileStrings[strindex++];
            // stack of the currently open calendar components
            var stackevt = new Stack<string>();
            // Read strings from vCard
            while ((fileLine != null) && (fileLine != "") && (fileLine.ToUpper() != "END:VCALENDAR"))
            {
                // Only the first VERSION line counts. versionv only ever holds 1.0 or 2.0, so the
                // mapping branch below runs for every line.
                if (versionFound == 0)
                {
                    if (fileLine.ToUpper() == "VERSION:1.0")
                    {
                        versionv = "1.0";
                        versionFound = 1;
                    }
                    if (fileLine.ToUpper() == "VERSION:2.0")
                    {
                        versionv = "2.0";
                        versionFound = 1;
                    }
                }
                StringBuilder item = new StringBuilder();
                item.Append(fileLine);
                fileLine = fileStrings[strindex++];

                // Folded lines are joined as in ParseStrings, but without the colon-free line
                // rule.
                while ((fileLine != null) && (fileLine.StartsWith("\t") || fileLine.StartsWith(" ")))
                {
                    item.Append(fileLine.Substring(1));
                    fileLine = fileStrings[strindex++];
                }

                String[] itemSplitted = item.ToString().Split(new char[] { ':' }, 2);
                if ((versionv == "2.0") || (versionv == "1.0"))
                {
                    Dictionary<string, string> attrsdict = new Dictionary<string, string>();
                    Dictionary<string, string> valuedict = new Dictionary<string, string>();
                    // A plain split on ':' is the default. DTSTART and DTEND use the quote-aware
                    // split, so a quoted TZID containing a colon stays in the name part.
                    String[] itemSplitted2 = item.ToString().Split(':');
                    try
                    {
                        if ((item.ToString().StartsWith("DTSTART")) ||
                             (item.ToString().StartsWith("DTEND")))
                        {
                            itemSplitted2 = splitString(item.ToString(), ':');
                        }
                    }
                    catch (Exception)
                    {
                        itemSplitted2 = item.ToString().Split(':');
                    }
                    // More than two pieces means the value itself contains colons.
                    if (itemSplitted2.Length > 2)
                    {
                        if ((itemSplitted2[0].StartsWith("ORGANIZER")) ||
                             (itemSplitted2[0].StartsWith("ATTENDEE")) ||
                             (itemSplitted2[0].StartsWith("DTSTART")) ||
                             (itemSplitted2[0].StartsWith("DTEND")))
                        {
                            // For these properties the split goes at the last colon, moved back
                            // before mailto when the value is a mailto: address. So
                            // ORGANIZER;CN=X:mailto:a@b splits into ORGANIZER;CN=X and mailto:a@b.
                            // A quoted parameter containing a colon stays in the name part.
                            int pi = 0;
                            for (int i = (item.ToString().Length - 1); i >= 0; i--)
                            {
                                pi = i;
                                if (item.ToString()[i] == ':')
                                {
                                    if ((i >= 7) && (item.ToString()[i - 1] == 'o') && (item.ToString()[i - 2] == 't') &&
                                         (item.ToString()[i - 3] == 'l') && (item.ToString()[i - 4] == 'i') &&
                                         (item.ToString()[i - 5] == 'a') && (item.ToString()[i - 6] == 'm') &&
                                         (item.ToString()[i - 7] == ':'))
                                    {
                                        pi = i - 7;
                                        break;
                                    }
                                    break;
                                }
                            }
                            itemSplitted2[1] = item.ToString().Substring(pi + 1);
                            itemSplitted2[0] = item.ToString().Substring(0, pi);
                        }
                        else
                        {
                            // Every other property keeps everything after its first colon as the
                            // value, so a DESCRIPTION containing colons stays whole.
                            itemSplitted2[1] = item.ToString().Substring(itemSplitted2[0].Length + 1);
                        }
                    }

                    if ((itemSplitted2[0].Contains("DTSTART;")) || (itemSplitted2[0].Contains("DTEND;")))
                    {
                        if (item.ToString().Contains("TZID=\"GMT+03:00\""))
                        {
                            // That quoted TZID value contains a colon. It is replaced by a zone
                            // name without one, and the line is split on ':' again.
                            itemSplitted2 = item.ToString().Replace("\"GMT+03:00\"", "Europe/Moscow").Split(':');
                        }
                    }
                    String[] items;
                    try
                    {
                        // Parameters are split on ';' outside quotes, so a quoted value containing
                        // ';' stays in one piece.
                        items = splitString(itemSplitted2[0], ';');
                    }
                    catch (Exception)
                    {
                        items = itemSplitted2[0].Split(';');
                    }
                    String[] items2 = new String[8];
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (i == 8)
                        {
                            break;
                        }
                        items2[i] = items[i].ToUpper();
                        if (i > 0)
                        {
                            if (!(attrsdict.ContainsKey(items2[i])))
                            {
                                attrsdict.Add(items2[i], "");
                            }
                            // valuedict keeps each parameter name upper-cased and its value in
                            // original case, and the first occurrence of a name wins. For
                            // DTSTART;TZID=Z;VALUE=DATE it holds TZID=Z and VALUE=DATE.
                            string[] kv = items[i].Split('=');
                            if ((kv.Length == 2) && (!(valuedict.ContainsKey(kv[0].ToUpper()))))
                            {
                                valuedict.Add(kv[0].ToUpper(), kv[1]);
                            }
                        }
                    }
                    string[] subitem = items2[0].Split('.');
                    if (subitem.Length == 2)
                    {
                        if (subitem[0].Substring(0, 4) == "ITEM")
                        {
                            items2[0] = subitem[1];
                        }
                    }


                    // BEGIN and END are handled before the context checks below. A BEGIN:VALARM
                    // line is thus already inside the alarm, and an END line is already outside
                    // its component.
                    if ((items2[0] == "BEGIN") && itemSplitted2[1].Length > 0)
                    {
                        if ((itemSplitted2[1] == "VEVENT") || (itemSplitted2[1] == "VTODO"))
                        {
                            // Each event or task start raises allbeg and clears alarmUid.
                            alarmUid = "";
                            allbeg = allbeg + 1;
                        }
                        if (itemSplitted2[1] == "VALARM")
                        {
                            alarmIndex = alarmIndex + 1;
                        }
                        stackevt.Push(itemSplitted2[1]);
                    }
                    if ((items2[0] == "END") && itemSplitted2[1].Length > 0)
                    {
                        // END pops the top name without comparing it to the END value. Leaving a
                        // time zone clears tzval.
                        string endedComponent = stackevt.Pop();
                        if (endedComponent == "VTIMEZONE")
                        {
                            tzval = "";
                        }
                    }

                    if (stackevt.Contains("VTIMEZONE"))
                    {
                        // Inside a time zone, TZID sets the current zone, upper-cased with escaped
                        // commas restored. TZNAME lines under DAYLIGHT or STANDARD are then
                        // recorded. Substring(7) drops the seven characters of "TZNAME:".
                        if (items2[0] == "TZID")
                        {
                            tzval = itemSplitted2[1].ToUpper();
                            if (itemSplitted2[1].Contains("\\,"))
                            {
                                tzval = itemSplitted2[1].Replace("\\,", ",").ToUpper();
                            }
                        }
                        if ((tzval.Length > 0) && (stackevt.Contains("DAYLIGHT")))
                        {
                            if ((items2[0] == "TZNAME") && (!(daylightNames.ContainsKey(tzval))))
                            {
                                daylightNames.Add(tzval, item.ToString().Substring(7));
                            }
                        }
                        else if ((tzval.Length > 0) && (stackevt.Contains("STANDARD")) && (items2[0] == "TZNAME") && (!(standardNames.ContainsKey(tzval))))
                        {
                            standardNames.Add(tzval, item.ToString().Substring(7));
                        }
                    }
                    else if (stackevt.Contains("VEVENT") || stackevt.Contains("VTODO"))
                    {
                        // When an event and a task are both open, VEVENT wins.
                        if (stackevt.Contains("VEVENT"))
                        {
                            vObjectType = "VEVENT";
                        }
                        else if (stackevt.Contains("VTODO"))
                        {
                            vObjectType = "VTODO";
                        }

                        // While inside an alarm, none of the event mappings below run. An alarm's
                        // own DESCRIPTION, SUMMARY or DURATION therefore cannot overwrite the
                        // event's.
                        if (stackevt.Contains("VALARM"))
                        {
                            // collect the raw alarm lines of the first event per alarm
                            if ((item.ToString().Trim() != "BEGIN:VALARM") && (allbeg <= 1))
                            {
                                // The lines of alarm N in the first event are joined into
                                // ReminderExtraN. After each line come the four characters
                                // backslash r backslash n, not a real line break. END:VALARM is
                                // not included, because the stack was already popped.
                                if (this.ContactItem.ContainsKey("ReminderExtra" + alarmIndex.ToString()))
                                {
                                    this.ContactItem["ReminderExtra" + alarmIndex.ToString()] = this.ContactItem["ReminderExtra" + alarmIndex.ToString()] + item.ToString().Trim() + "\\r\\n";
                                }
                                else
                                {
                                    this.ContactItem["ReminderExtra" + alarmIndex.ToString()] = item.ToString().Trim() + "\\r\\n";
                                }
                            }
                            // only the first alarm is mapped to the reminder fields
                            if (alarmIndex == 1)
                            {
                                // Only alarm number 1 of the whole calendar gets here. If the
                                // first event has no alarm, this can be an alarm of a later event.
                                this.ContactItem["ReminderSet"] = "TRUE";
                                // This test looks at a parameter named ACTION on the current line.
                                // The ACTION property itself is handled in the branch below.
                                if (valuedict.ContainsKey("ACTION"))
                                {
                                    if (itemSplitted2[1] == "AUDIO")
                                    {
                                        this.ContactItem["ReminderPlaySound"] = "TRUE";
                                    }
                                    this.ContactItem["ReminderAction"] = itemSplitted2[1];
                                }
                                if ((items2[0] == "ATTENDEE"))
                                {
                                    this.ContactItem["ReminderAttendee"] = itemSplitted2[1];
                                }
                                else if (items2[0] == "UID")
                                {
                                    this.ContactItem["ReminderUID"] = itemSplitted2[1];
                                }
                                else if (items2[0] == "ACTION")
                                {
                                    this.ContactItem["ReminderAction"] = itemSplitted2[1];
                                }
                                else if (items2[0] == "TRIGGER")
                                {
                                    string xtrig = itemSplitted2[1];
                                    // An absolute trigger is stored as written. -PT15M drops -P
                                    // and T and parses 15M, giving 15 minutes before start; -P1D
                                    // gives 1440. PT0S gives 0, and any other trigger of four or
                                    // more characters, such as a positive offset, gives 5. A minus
                                    // not followed by P, or a trigger shorter than four
                                    // characters, sets nothing.
                                    if ((valuedict.ContainsKey("VALUE")) && valuedict["VALUE"] == "DATE-TIME")
                                    {
                                        this.ContactItem["ReminderTime"] = xtrig;
                                    }
                                    else if (xtrig.Length >= 4)
                                    {
                                        string xtrigsign = xtrig.Substring(0, 1);
                                        if (xtrigsign == "-")
                                        {
                                            if (xtrig.Substring(1, 1) == "P")
                                            {
                                                bool convok = true;
                                                int xposi = 2;
                                                int xnumberminutesbeforestart = 0;
                                                if (xtrig.Substring(2, 1) == "T")
                                                {
                                                    xposi = 3;
                                                }
                                                string xnewstring = xtrig.Substring(xposi);
                                                xnumberminutesbeforestart = this.ParsePtimeString(xnewstring, ref convok);
                                                if (convok)
                                                {
                                                    this.ContactItem["ReminderMinutesBeforeStart"] = xnumberminutesbeforestart.ToString();
                                                }
                                            }
                                        }
                                        else if (xtrig == "PT0S")
                                        {
                                            this.ContactItem["ReminderMinutesBeforeStart"] = "0";
                                        }
                                        else
                                        {
                                            this.ContactItem["ReminderMinutesBeforeStart"] = "5";
                                        }
                                    }
                                }
                            }
                        }
                        // this piece checks for DURATION;VALUE=DURATION:PT
                        else if (items2[0] == "DURATION")
                        {
                            // PT1H30M skips P and T and gives 90; P2D gives 2880. Duration is
                            // written only when the minutes convert.
                            string durval = itemSplitted2[1];
                            if ((durval.Substring(0, 1)) == "P")
                            {
                                bool convok = true;
                                int posi = 1;
                                int newlen = 0;
                                if (durval.Substring(1, 1) == "T")
                                {
                                    posi = 2;
                                }
                                string newstring = durval.Substring(posi);
                                newlen = this.ParsePtimeString(newstring, ref convok);
                                if (convok)
                                {
                                    this.ContactItem["Duration"] = newlen.ToString();
                                }
                            }
                        }
                        else if (items2[0] == "COMPLETED")
                        {
                            // Only yyyyMMddTHHmmssZ is used. It is written twice: as yyyy-MM-dd
                            // HH:mm:ss+00:00 in CompleteDate and as yyyy-MM-ddTHH:mm:ssZ in
                            // CompleteDate.GTASK. Other forms store nothing.
                            string tempdatestr = itemSplitted2[1].ToUpper();
                            if ((tempdatestr.Length == 16) && (tempdatestr.Substring(8, 1) == "T") && (tempdatestr.Substring(15, 1) == "Z"))
                            {
                                this.ContactItem["CompleteDate"] = tempdatestr.Substring(0, 4) + "-" +
                                        tempdatestr.Substring(4, 2) + "-" +
                                        tempdatestr.Substring(6, 2) + " " +
                                        tempdatestr.Substring(9, 2) + ":" +
                                        tempdatestr.Substring(11, 2) + ":" +
                                        tempdatestr.Substring(13, 2) + "+00:00";
                                this.ContactItem["CompleteDate.GTASK"] = tempdatestr.Substring(0, 4) + "-" +
                                        tempdatestr.Substring(4, 2) + "-" +
                                        tempdatestr.Substring(6, 2) + "T" +
                                        tempdatestr.Substring(9, 2) + ":" +
                                        tempdatestr.Substring(11, 2) + ":" +
                                        tempdatestr.Substring(13, 2) + "Z";
                            }
                        }
                        else if (items2[0] == "SUMMARY")
                        {
                            // Only the first event's summary is used, and only when the line sits
                            // directly in the VEVENT or VTODO rather than in a component nested
                            // inside it.
                            if ((allbeg <= 1))
                            {
                                if ((stackevt.Count > 0) && (stackevt.Peek() == "VEVENT" || stackevt.Peek() == "VTODO"))
                                {
                                    this.ContactItem["Subject"] = itemSplitted2[1];
                                }
                            }
                        }
                        else if (items2[0] == "DESCRIPTION")
                        {
                            // Descriptions follow the same rule as summaries: first event only,
                            // and only at the top level of that event.
                            if ((allbeg <= 1))
                            {
                                if ((stackevt.Count > 0) && (stackevt.Peek() == "VEVENT" || stackevt.Peek() == "VTODO"))
                                {
                                    this.ContactItem["Body"] = itemSplitted2[1];
                                }
                            }
                        }
                        else if (items2[0] == "ORGANIZER")
                        {
                            // A value starting with "/" is replaced by "mailto:" plus the EMAIL
                            // parameter, if the line has one.
                            this.ContactItem["Organizer"] = itemSplitted2[1];
                            if (this.ContactItem["Organizer"].StartsWith("/"))
                            {
                                if (valuedict.ContainsKey("EMAIL"))
                                    this.SUPP_addto_dictionary(ref this.ContactItem, "Organizer", "mailto:" + valuedict["EMAIL"]);
                            }
                        }
                        else if (items2[0] == "RECURRENCE-ID")
                        {
                            alarmUid = itemSplitted2[1];
                        }
                        else if (items2[0] == "CATEGORIES")
                        {
                            // Categories go through SetCI, so repeated CATEGORIES lines are joined
                            // with commas.
                            this.SetCI("Categories", itemSplitted2[1], "", false);
                        }
                        else if (items2[0] == "STATUS")
                        {
                            // STATUS overwrites the key directly, while X-EVO-STATUS goes through
                            // SetCI and is unescaped. Whichever comes last wins.
                            this.ContactItem["MeetingStatus"] = itemSplitted2[1];
                        }
                        else if (items2[0] == "X-EVO-STATUS")
                        {
                            this.SetCI("MeetingStatus", itemSplitted2[1], "", false);
                        }
                        else if (items2[0] == "CLASS")
                        {
                            this.ContactItem["Sensitivity"] = itemSplitted2[1];
                        }
                        else if (items2[0] == "LOCATION")
                        {
                            // Location, like summary, is taken only from the first event.
                            if (allbeg <= 1)
                            {
                                this.ContactItem["Location"] = itemSplitted2[1];
                            }
                        }
                        else if (items2[0] == "PRIORITY")
                        {
                            this.ContactItem["Importance"] = itemSplitted2[1];
                        }
                        else if (items2[0] == "UID")
                        {
                            // UID is not limited to the first event, so the last UID in the
                            // calendar wins.
                            this.ContactItem["UID"] = itemSplitted2[1];
                        }
                        else if (items2[0] == "TRANSP")
                        {
                            // TRANSP only fills BusyStatus when it is still empty. The two X-
                            // busy-status properties below always overwrite it, so they win
                            // whatever the line order.
                            if ((itemSplitted2[1] == "OPAQUE") && (!(this.ContactItem.ContainsKey("BusyStatus"))))
                            {
                                this.ContactItem["BusyStatus"] = itemSplitted2[1];
                            }
                            else if ((itemSplitted2[1] == "TRANSPARENT") && (!(this.ContactItem.ContainsKey("BusyStatus"))))
                            {
                                this.ContactItem["BusyStatus"] = itemSplitted2[1];
                            }
                        }
                        else if ((items2[0] == "X-MICROSOFT-CDO-BUSYSTATUS") || (items2[0] == "X-YAHOO-EVENT-STATUS"))
                        {
                            this.SUPP_addto_dictionary(ref this.ContactItem, "BusyStatus", itemSplitted2[1]);
                        }
                        else if (items2[0] == "PERCENT-COMPLETE")
                        {
                            this.ContactItem["PercentComplete"] = itemSplitted2[1];
                        }
                        else if (items2[0] == "X-MILEAGE")
                        {
                            this.SUPP_addto_dictionary(ref this.ContactItem, "Mileage", itemSplitted2[1]);
                        }
                        else if (items2[0] == "X-BILLING-INFORMATION")
                        {
                            this.SUPP_addto_dictionary(ref this.ContactItem, "BillingInformation", itemSplitted2[1]);
                        }
                        else if (items2[0] == "X-ACTUAL-WORK")
                        {
                            this.SUPP_addto_dictionary(ref this.ContactItem, "ActualWork", itemSplitted2[1]);
                        }
                        else if (items2[0] == "X-TOTAL-WORK")
                        {
                            this.SUPP_addto_dictionary(ref this.ContactItem, "TotalWork", itemSplitted2[1]);
                        }
                        else if (items2[0] == "X-COMPANY")
                        {
                            this.SUPP_addto_dictionary(ref this.ContactItem, "Company", itemSplitted2[1]);
                        }
                        else if (items2[0] == "ATTACH")
                        {
                            if (itemSplitted2.Length >= 2)
                            {
                                // Attachments are stored raw as name-with-parameters and value,
                                // numbered from 0.
                                this.ContactItem["AttachmentPara" + attachmentIndex.ToString()] = itemSplitted2[0];
                                this.ContactItem["AttachmentData" + attachmentIndex.ToString()] = itemSplitted2[1];
                                attachmentIndex = attachmentIndex + 1;
                            }
                        }
                        else if (items2[0] == "EXDATE")
                        {
                            if (itemSplitted2.Length >= 2)
                            {
                                // EXDATE stores name-with-parameters and value separately,
                                // numbered from 0. A line with no colon at all is stored whole as
                                // ExDateN.
                                this.ContactItem["ExDatePara" + exdateIndex.ToString()] = itemSplitted2[0];
                                this.ContactItem["ExDate" + exdateIndex.ToString()] = itemSplitted2[1];
                                exdateIndex = exdateIndex + 1;
                            }
                            else if (itemSplitted2.Length == 1)
                            {
                                this.ContactItem["ExDate" + exdateIndex.ToString()] = itemSplitted2[0];
                                exdateIndex = exdateIndex + 1;
                            }
                        }
                        else if (items2[0] == "ATTENDEE")
                        {
                            if (itemSplitted2.Length >= 2)
                            {
                                // Attendees are numbered from 0. A value starting with "/" is
                                // swapped for mailto: plus the EMAIL parameter, as for the
                                // organizer.
                                this.ContactItem["AttendeePara" + attendeeIndex.ToString()] = itemSplitted2[0];
                                this.ContactItem["AttendeeData" + attendeeIndex.ToString()] = itemSplitted2[1];
                                if (this.ContactItem["AttendeeData" + attendeeIndex.ToString()].StartsWith("/"))
                                {
                                    if (valuedict.ContainsKey("EMAIL"))
                                        this.SUPP_addto_dictionary(ref this.ContactItem, "AttendeeData" + attendeeIndex.ToString(), "mailto:" + valuedict["EMAIL"]);
                                }
                                attendeeIndex = attendeeIndex + 1;
                            }
                        }
                        else if (items2[0] == "RRULE")
                        {
                            // RecurrencePattern.Self =  INTERVAL=2;FREQ=WEEKLY;WKST=MO;BYDAY=WE,FR
                            string[] recprop = itemSplitted2[1].Split(';');
                            String[] recitems = new String[8];
                            for (int i = 0; i < recprop.Length; i++)
                            {
                                if (i == 8)
                                {
                                    break;
                                }
                                recitems[i] = recprop[i].ToUpper();
                                // Rule parts are added to valuedict only when the name is new and
                                // the value non-empty. Parts after the eighth are not read. For
                                // INTERVAL=2;FREQ=WEEKLY;WKST=MO;BYDAY=WE,FR this gives
                                // RecurrenceType WEEKLY, RecurrenceInterval 2, FirstDayOfWeek MO
                                // and DayOfWeekMask WE,FR.
                                string[] kv = recprop[i].Split('=');
                                if ((kv.Length == 2) && (!(valuedict.ContainsKey(kv[0].ToUpper()))) && (kv[1].Length > 0))
                                {
                                    valuedict.Add(kv[0].ToUpper(), kv[1]);
                                }
                            }
                            // The whole rule text is kept as well, so parts past the eighth are
                            // not lost.
                            this.ContactItem["RecurrencePattern.Self"] = itemSplitted2[1];
                            if (valuedict.ContainsKey("FREQ"))
                            {
                                string tokenProp = valuedict["FREQ"].ToUpper();
                                this.ContactItem["RecurrencePattern.RecurrenceType"] = tokenProp;
                            }
                            if (valuedict.ContainsKey("INTERVAL"))
                            {
                                string tokenProp = valuedict["INTERVAL"].ToUpper();
                                this.ContactItem["RecurrencePattern.RecurrenceInterval"] = tokenProp;
                            }
                            if (valuedict.ContainsKey("WKST"))
                            {
                                string tokenProp = valuedict["WKST"].ToUpper();
                                this.ContactItem["RecurrencePattern.FirstDayOfWeek"] = tokenProp;
                            }
                            if (valuedict.ContainsKey("COUNT"))
                            {
                                this.ContactItem["RecurrencePattern.RecurrenceCount"] = valuedict["COUNT"];
                            }
                            if (valuedict.ContainsKey("BYDAY"))
                            {
                                this.ContactItem["RecurrencePattern.DayOfWeekMask"] = valuedict["BYDAY"];
                            }
                            if (valuedict.ContainsKey("FROMCOMP"))
                            {
                                // FROMCOMP only needs to be present; its value is ignored.
                                this.ContactItem["RecurrencePattern.FromComplete"] = "1";
                            }
                            if (valuedict.ContainsKey("BYSETPOS"))
                            {
                                this.ContactItem["RecurrencePattern.Instance"] = valuedict["BYSETPOS"];
                            }
                            if (valuedict.ContainsKey("BYMONTHDAY"))
                            {
                                this.ContactItem["RecurrencePattern.DayOfMonth"] = valuedict["BYMONTHDAY"];
                            }
                            if (valuedict.ContainsKey("BYMONTH"))
                            {
                                this.ContactItem["RecurrencePattern.MonthOfYear"] = valuedict["BYMONTH"];
                            }
                            if (valuedict.ContainsKey("UNTIL"))
                            {
                                string tokenProp = valuedict["UNTIL"];
                                // An eight-character UNTIL date becomes yyyy-MM-ddT00:00:00Z, and
                                // yyyyMMddTHHmmssZ becomes yyyy-MM-ddTHH:mm:ssZ. The first result
                                // is 20 characters long, so the second rewrite never applies to
                                // it. Other forms are stored unchanged.
                                if (tokenProp.Length == 8)
                                {
                                    tokenProp = tokenProp.Substring(0, 4) + "-" + tokenProp.Substring(4, 2) + "-" + tokenProp.Substring(6, 2) + "T00:00:00Z";
                                }
                                if ((tokenProp.Length == 16) && (tokenProp.Substring(8, 1) == "T") && (tokenProp.Substring(15, 1) == "Z"))
                                {
                                    tokenProp = tokenProp.Substring(0, 4) + "-" + tokenProp.Substring(4, 2) + "-" + tokenProp.Substring(6, 2) + "T" + tokenProp.Substring(9, 2) + ":" + tokenProp.Substring(11, 2) + ":" + tokenProp.Substring(13, 2) + "Z";
                                }
                                this.ContactItem["RecurrencePattern.EndTime"] = tokenProp;
                            }
                            if (valuedict.ContainsKey("X-STARTDATE"))
                            {
                                string tokenProp = valuedict["X-STARTDATE"];
                                // A ten-character yyyy-MM-dd value becomes yyyyMMddT000000. Other
                                // lengths store nothing; the end date works the same way.
                                if (tokenProp.Length == 10)
                                {
                                    tokenProp = tokenProp.Substring(0, 4) + tokenProp.Substring(5, 2) + tokenProp.Substring(8, 2) + "T000000";
                                    this.ContactItem["RecurrencePattern.PatternStartDate"] = tokenProp;
                                }
                            }
                            if (valuedict.ContainsKey("X-ENDDATE"))
                            {
                                string tokenProp = valuedict["X-ENDDATE"];
                                if (tokenProp.Length == 10)
                                {
                                    tokenProp = tokenProp.Substring(0, 4) + tokenProp.Substring(5, 2) + tokenProp.Substring(8, 2) + "T000000";
                                    this.ContactItem["RecurrencePattern.PatternEndDate"] = tokenProp;
                                }
                            }
                            if (valuedict.ContainsKey("X-TZID"))
                            {
                                this.ContactItem["RecurrencePattern.PatternTimezone"] = valuedict["X-TZID"];
                            }
                        }
                        else
                        {
                            // dates are taken from the first event only
                            if (allbeg <= 1)
                            {
                                // DTSTART fills StartInStartTimeZone, DTEND fills
                                // EndInEndTimeZone, and DUE fills DueDate. Without a TZID, UTC
                                // start and end values go to StartUTC and EndUTC instead.
                                if ((items2[0] == "DTSTART") || (items2[0] == "DTEND") || (items2[0] == "DUE"))
                                {
                                    // itemSplitted2[1] has the time/date value
                                    string tempdatestr = itemSplitted2[1].ToUpper();
                                    string dateKey = "StartInStartTimeZone";
                                    // initialize the dateKey with the right value
                                    if (items2[0] == "DTEND")
                                    {
                                        dateKey = "EndInEndTimeZone";
                                    }
                                    else if (items2[0] == "DTSTART")
                                    {
                                        dateKey = "StartInStartTimeZone";
                                    }
                                    else if (items2[0] == "DUE")
                                    {
                                        dateKey = "DueDate";
                                    }
                                    // this piece checks if the time is there and if not add 00:00:00
                                    if ((valuedict.ContainsKey("VALUE")) && (valuedict["VALUE"].ToUpper() == "DATE"))
                                    {
                                        // VALUE=DATE marks the key as all-day once. An
                                        // eight-character date gets T000000 appended, so the
                                        // 15-character rules below turn it into midnight.
                                        string allDayKey = dateKey + ".AllDay";
                                        if (!(this.ContactItem.ContainsKey(allDayKey)))
                                        {
                                            this.ContactItem[allDayKey] = "TRUE";
                                        }
                                        if (tempdatestr.Length == 8)
                                        {
                                            itemSplitted2[1] = tempdatestr + "T000000";
                                        }
                                        tempdatestr = itemSplitted2[1];
                                    }
                                    // DueDate.GTASK is set once. A 15-character yyyyMMddTHHmmss
                                    // value is written as yyyy-MM-ddTHH:mm:ssZ; anything else is
                                    // stored as it stands.
                                    if ((dateKey == "DueDate") && (!(this.ContactItem.ContainsKey("DueDate.GTASK"))))
                                    {
                                        if ((tempdatestr.Length == 15) && (tempdatestr.Substring(8, 1) == "T"))
                                        {
                                            this.ContactItem["DueDate.GTASK"] = tempdatestr.Substring(0, 4) + "-" +
                                              tempdatestr.Substring(4, 2) + "-" +
                                              tempdatestr.Substring(6, 2) + "T" +
                                              tempdatestr.Substring(9, 2) + ":" +
                                              tempdatestr.Substring(11, 2) + ":" +
                                              tempdatestr.Substring(13, 2) + "Z";
                                        }
                                        else
                                        {
                                            this.ContactItem["DueDate.GTASK"] = tempdatestr;
                                        }
                                    }
                                    // this piece check if a timezone is mentioned in the dates
                                    if (valuedict.ContainsKey("TZID"))
                                    {
                                        // EVENT.TZID is overwritten by each dated line that has a
                                        // TZID. It is upper-cased, with underscores turned into
                                        // spaces and quotes removed.
                                        string mytempval = valuedict["TZID"].ToUpper();
                                        this.ContactItem["EVENT.TZID"] = mytempval.Replace("_", " ").Replace("\"", "");
                                        // With a TZID, a UTC value gets +00:00 and a 15-character
                                        // local value is written without an offset. If the zone is
                                        // UTC, the local form is also written with +00:00 under
                                        // the dateKey plus ".O365" key.
                                        if ((tempdatestr.Length == 16) && (tempdatestr.Substring(8, 1) == "T")
                                            && (tempdatestr.Substring(15, 1) == "Z"))
                                        {
                                            this.ContactItem[dateKey] = tempdatestr.Substring(0, 4) + "-" +
                                                                        tempdatestr.Substring(4, 2) + "-" +
                                                                        tempdatestr.Substring(6, 2) + " " +
                                                                        tempdatestr.Substring(9, 2) + ":" +
                                                                        tempdatestr.Substring(11, 2) + ":" +
                                                                        tempdatestr.Substring(13, 2) + "+00:00";
                                        }
                                        else if ((tempdatestr.Length == 15) && (tempdatestr.Substring(8, 1) == "T"))
                                        {
                                            this.ContactItem[dateKey] = tempdatestr.Substring(0, 4) + "-" +
                                                                        tempdatestr.Substring(4, 2) + "-" +
                                                                        tempdatestr.Substring(6, 2) + " " +
                                                                        tempdatestr.Substring(9, 2) + ":" +
                                                                        tempdatestr.Substring(11, 2) + ":" +
                                                                        tempdatestr.Substring(13, 2);
                                            if (this.ContactItem["EVENT.TZID"] == "UTC")
                                            {
                                                this.ContactItem[dateKey + ".O365"] = tempdatestr.Substring(0, 4) + "-" +
                                                                            tempdatestr.Substring(4, 2) + "-" +
                                                                            tempdatestr.Substring(6, 2) + " " +
                                                                            tempdatestr.Substring(9, 2) + ":" +
                                                                            tempdatestr.Substring(11, 2) + ":" +
                                                                            tempdatestr.Substring(13, 2) + "+00:00";
                                            }
                                        }
                                        // The zone stored for start and end prefers the X-OLTZ
                                        // parameter over TZID, with quotes removed. The first
                                        // value stored for each wins.
                                        if (valuedict.ContainsKey("X-OLTZ"))
                                        {
                                            if (items2[0] == "DTSTART")
                                            {
                                                if (!(this.ContactItem.ContainsKey("EVENT.OL.TZID.START")))
                                                {
                                                    this.ContactItem["EVENT.OL.TZID.START"] = valuedict["X-OLTZ"].Replace("\"", "");
                                                }
                                            }
                                            else if (items2[0] == "DTEND")
                                            {
                                                if (!(this.ContactItem.ContainsKey("EVENT.OL.TZID.END")))
                                                {
                                                    this.ContactItem["EVENT.OL.TZID.END"] = valuedict["X-OLTZ"].Replace("\"", "");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (valuedict.ContainsKey("TZID"))
                                            {
                                                if (items2[0] == "DTSTART")
                                                {
                                                    if (!(this.ContactItem.ContainsKey("EVENT.OL.TZID.START")))
                                                    {
                                                        this.ContactItem["EVENT.OL.TZID.START"] = valuedict["TZID"].Replace("\"", "");
                                                    }
                                                }
                                                else if (items2[0] == "DTEND")
                                                {
                                                    if (!(this.ContactItem.ContainsKey("EVENT.OL.TZID.END")))
                                                    {
                                                        this.ContactItem["EVENT.OL.TZID.END"] = valuedict["TZID"].Replace("\"", "");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // last step is to add the dates here if no timezone info (then Z) sent with the dates
                                    else
                                    {
                                        // Without a TZID only the two time forms are stored. An
                                        // eight-character date without VALUE=DATE stores nothing.
                                        if ((tempdatestr.Length == 16) && (tempdatestr.Substring(8, 1) == "T")
                                            && (tempdatestr.Substring(15, 1) == "Z"))
                                        {
                                            if (items2[0] == "DTSTART")
                                            {
                                                dateKey = "StartUTC";
                                            }
                                            else if (items2[0] == "DTEND")
                                            {
                                                dateKey = "EndUTC";
                                            }
                                            this.ContactItem[dateKey] = tempdatestr.Substring(0, 4) + "-" +
                                                                                      tempdatestr.Substring(4, 2) + "-" +
                                                                                      tempdatestr.Substring(6, 2) + " " +
                                                                                      tempdatestr.Substring(9, 2) + ":" +
                                                                                      tempdatestr.Substring(11, 2) + ":" +
                                                                                      tempdatestr.Substring(13, 2) + "+00:00";
                                        }
                                        else if ((tempdatestr.Length == 15) && (tempdatestr.Substring(8, 1) == "T"))
                                        {
                                            this.ContactItem[dateKey] = tempdatestr.Substring(0, 4) + "-" +
                                                                                                        tempdatestr.Substring(4, 2) + "-" +
                                                                                                        tempdatestr.Substring(6, 2) + " " +
                                                                                                        tempdatestr.Substring(9, 2) + ":" +
                                                                                                        tempdatestr.Substring(11, 2) + ":" +
                                                                                                        tempdatestr.Substring(13, 2);
                                        }
                                    }
                                }
                            }
                            // parse other material here...
                            if ((items2[0] == "SEQUENCE") || (items2[0] == "LAST-MODIFIED") ||
                                 (items2[0] == "CREATED") || (items2[0] == "DTSTAMP"))
                            {
                                // LAST-MODIFIED keeps the newest value. A later line replaces the
                                // stored one only when both convert and the new time is later.
                                // DTSTAMP and CREATED keep their first value.
                                if (items2[0] == "LAST-MODIFIED")
                                {
                                    if (!(this.ContactItem.ContainsKey("LAST-MODIFIED")))
                                    {
                                        this.ContactItem["LAST-MODIFIED"] = itemSplitted2[1];
                                    }
                                    else
                                    {
                                        string intval = this.ContactItem["LAST-MODIFIED"];
                                        string curval = itemSplitted2[1];
                                        bool intbool = false;
                                        bool curbool = false;
                                        DateTime intime = new DateTime();
                                        DateTime curtime = new DateTime();
                                        intbool = this.UTL_convert_rev_to_datetime(intval, ref intime);
                                        curbool = this.UTL_convert_rev_to_datetime(curval, ref curtime);
                                        if (intbool)
                                        {
                                            if (curbool)
                                            {
                                                if (curtime > intime)
                                                {
                                                    this.ContactItem.Remove("LAST-MODIFIED");
                                                    this.ContactItem["LAST-MODIFIED"] = itemSplitted2[1];
                                                }
                                            }
                                        }
                                    }
                                }
                                if ((items2[0] == "DTSTAMP") && (!(this.ContactItem.ContainsKey("DTSTAMP"))))
                                {
                                    this.ContactItem["DTSTAMP"] = itemSplitted2[1];
                                }
                                if ((items2[0] == "CREATED") && (!(this.ContactItem.ContainsKey("CREATED"))))
                                {
                                    this.ContactItem["CREATED"] = itemSplitted2[1];
                                }
                                // All four properties, from every event, are also collected as
                                // NAME:value lines.
                                keyItemsText.AppendFormat("{0}:{1}\r\n", items2[0], itemSplitted2[1]);
                            }
                            else if (items2[0] == "X-TOODLEDOAPIV3-DUE")
                            {
                                // The four vendor X- properties for due, start, completion and
                                // length are copied as read; the length one goes to TotalWork.
                                this.ContactItem["DueDate.Toodledo"] = itemSplitted2[1];
                            }
                            else if (items2[0] == "X-TOODLEDOAPIV3-DTSTART")
                            {
                                this.ContactItem["StartInStartTimeZone.Toodledo"] = itemSplitted2[1];
                            }
                            else if (items2[0] == "X-TOODLEDOAPIV3-COMPLETEDATE")
                            {
                                this.ContactItem["CompleteDate.Toodledo"] = itemSplitted2[1];
                            }
                            else if (items2[0] == "X-TOODLEDOAPIV3-LENGTH")
                            {
                                this.ContactItem["TotalWork"] = itemSplitted2[1];
                            }
                        }
                    }
                    else if (items2[0] == "PRODID")
                    {
                        this.ContactItem["PRODID"] = itemSplitted2[1];
                    }
                    else
                    {
                        // Calendar-level lines outside events and time zones that are not in the
                        // skip list, and are longer than three characters, go to X-REMAIN-ITEMS.
                        string fpt = item.ToString();
                        if ((fpt.StartsWith("X-YAHOO-EVENT-STATUS")) || (fpt.StartsWith("X-YAHOO-USER-STATUS")) || (fpt == "X-CONTENT:START") || fpt.StartsWith("BEGIN:") || (items2[0] == "VERSION") || fpt.StartsWith("END:") ||
                            fpt.StartsWith("CALSCALE:"))
                        {

                        }
                        else
                        {
                            if (fpt.Length > 3)
                            {
                                moreinfotext.Append(fpt + "\r\n");
                            }
                        }
                    }
                }
            }
            // REV falls back to DTSTAMP, and only when there is no DTSTAMP to LAST-MODIFIED.
            if (!(this.ContactItem.ContainsKey("REV")) && this.ContactItem.ContainsKey("DTSTAMP"))
            {
                this.ContactItem["REV"] = this.ContactItem["DTSTAMP"];
            }
            if (!(this.ContactItem.ContainsKey("REV")) && this.ContactItem.ContainsKey("LAST-MODIFIED"))
            {
                this.ContactItem["REV"] = this.ContactItem["LAST-MODIFIED"];
            }
            // Both collected texts are stored only when longer than 17 characters; shorter
            // leftovers are dropped.
            if (moreinfotext.Length > 17)
            {
                this.ContactItem["X-REMAIN-ITEMS"] = moreinfotext.ToString().TrimEnd();
            }
            if (keyItemsText.Length > 17)
            {
                this.ContactItem["X-KEY-ITEMS"] = keyItemsText.ToString().TrimEnd();
            }
        }
        #endregion

        #region public properties
        /// <summary>
        /// Returns the live list rather than a copy. Changes made through it show up in the typed
        /// properties and the serializers.
        /// </summary>
        public ItemCollection Items
        {
            get { return this.m_pItems; }
        }

        /// <summary>
        /// Reads and writes the first VERSION item. The getter returns null when there is none,
        /// which is the case after ParseStrings, since that method does not keep the VERSION line.
        /// </summary>
        public string Version
        {
            get
            {
                Item itemVersion = m_pItems.GetFirst("VERSION");
                if (itemVersion != null)
                {
                    return itemVersion.DecodedValue;
                }
                return null;
            }
            set { this.m_pItems.SetDecodedValue("VERSION", value); }
        }

        /// <summary>
        /// The getter parses the first N item with Name.Parse. Setting null passes null to
        /// SetDecodedValue for N.
        /// </summary>
        public Name Name
        {
            get
            {
                Item itemName = this.m_pItems.GetFirst("N");
                if (itemName != null)
                {
                    return Name.Parse(itemName);
                }
                return null;
            }
            set
            {
                if (value != null)
                {
                    this.m_pItems.SetDecodedValue("N", value.ToValueString());
                }
                else
                {
                    m_pItems.SetDecodedValue("N", null);
                }
            }
        }

        /// <summary>
        /// Reads and writes the first FN item of the raw list; ContactItem's FullName is separate
        /// and is not updated.
        /// </summary>
        public string FormattedName
        {
            get
            {
                Item frmName = this.m_pItems.GetFirst("FN");
                if (frmName != null)
                {
                    return frmName.DecodedValue;
                }
                return null;
            }
            set { this.m_pItems.SetDecodedValue("FN", value); }
        }

        /// <summary>
        /// Removes the _$!&lt; and &gt;!$_ markers that wrap some group labels, then trims, so
        /// _$!&lt;Mobile&gt;!$_ becomes Mobile. An empty label is returned as it is.
        /// </summary>
        public string SUPP_clean_label(string label)
        {
            if (label != "")
            {
                label = label.Replace("_$!<", "");
                label = label.Replace(">!$_", "");
                label = label.Trim();
            }
            return label;
        }

        public string NickName
        {
            get
            {
                Item itemNickName = this.m_pItems.GetFirst("NICKNAME");
                if (itemNickName != null)
                {
                    return itemNickName.DecodedValue;
                }
                return null;
            }
            set { this.m_pItems.SetDecodedValue("NICKNAME", value); }
        }

        /// <summary>
        /// Hyphens are removed first, so both yyyy-MM-dd and yyyyMMdd parse with the formats below;
        /// other forms make ParseExact throw. A missing BDAY item gives DateTime.MinValue. Setting
        /// MinValue passes null to SetValue, the reverse of that getter result.
        /// </summary>
        public DateTime BirthDate
        {
            get
            {
                Item itemBirthDate = this.m_pItems.GetFirst("BDAY");
                if (itemBirthDate != null)
                {
                    string date = itemBirthDate.DecodedValue.Replace("-", "");
                    string[] formats = { "yyyyMMdd", "yyyyMMddz" };
                    return DateTime.ParseExact(date, formats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
                }
                return DateTime.MinValue;
            }
            set
            {
                if (value != DateTime.MinValue)
                {
                    this.m_pItems.SetValue("BDAY", value.ToString("yyyyMMdd"));
                }
                else
                {
                    this.m_pItems.SetValue("BDAY", null);
                }
            }
        }

        /// <summary>
        /// Created on first use around this card and reused after that.
        /// </summary>
        public DeliveryAddressCollection Addresses
        {
            get
            {
                if (this.m_pAddresses == null)
                {
                    this.m_pAddresses = new DeliveryAddressCollection(this);
                }
                return this.m_pAddresses;
            }
        }

        /// <summary>
        /// Created on first use. ParseStrings clears it so the next access builds it again.
        /// </summary>
        public PhoneNumberCollection PhoneNumbers
        {
            get
            {
                if (this.m_pPhoneNumbers == null)
                {
                    this.m_pPhoneNumbers = new PhoneNumberCollection(this);
                }

                return this.m_pPhoneNumbers;
            }
        }

        /// <summary>
        /// Created on first use and cleared by ParseStrings, like the phone view.
        /// </summary>
        public EmailAddressCollection EmailAddresses
        {
            get
            {
                if (this.m_pEmailAddresses == null)
                {
                    this.m_pEmailAddresses = new EmailAddressCollection(this);
                }
                return this.m_pEmailAddresses;
            }
        }

        public string Title
        {
            get
            {
                Item itemTitle = this.m_pItems.GetFirst("TITLE");
                if (itemTitle != null)
                {
                    return itemTitle.DecodedValue;
                }
                return null;
            }
            set { this.m_pItems.SetDecodedValue("TITLE", value); }
        }

        public string Role
        {
            get
            {
                Item itemRole = this.m_pItems.GetFirst("ROLE");
                if (itemRole != null)
                {
                    return itemRole.DecodedValue;
                }
                return null;
            }
            set { this.m_pItems.SetDecodedValue("ROLE", value); }
        }

        public string Organization
        {
            get
            {
                Item itemOrganization = this.m_pItems.GetFirst("ORG");
                if (itemOrganization != null)
                {
                    return itemOrganization.DecodedValue;
                }
                return null;
            }
            set { this.m_pItems.SetDecodedValue("ORG", value); }
        }

        public string NoteText
        {
            get
            {
                Item itemNote = this.m_pItems.GetFirst("NOTE");
                if (itemNote != null)
                {
                    return itemNote.DecodedValue;
                }
                return null;
            }
            set { this.m_pItems.SetDecodedValue("NOTE", value); }
        }

        /// <summary>
        /// Reads the raw UID item. ParseStrings fills ContactItem's UID key separately, and the two
        /// are not kept in step.
        /// </summary>
        public string UID
        {
            get
            {
                Item itemUID = this.m_pItems.GetFirst("UID");
                if (itemUID != null)
                {
                    return itemUID.DecodedValue;
                }
                return null;
            }
            set { this.m_pItems.SetDecodedValue("UID", value); }
        }

        /// <summary>
        /// The getter returns the first URL whose parameters are empty or contain HOME in any case.
        /// The setter looks only for HOME, so it never changes a URL without parameters; it adds a
        /// new URL item with parameter HOME when none matched. Setting null removes the first HOME
        /// URL.
        /// </summary>
        public string HomeURL
        {
            get
            {
                Item[] items = m_pItems.Get("URL");
                foreach (Item item in items)
                {
                    if (item.ParametersString == "" || item.ParametersString.ToUpper().IndexOf("HOME") > -1)
                    {
                        return item.DecodedValue;
                    }
                }

                return null;
            }
            set
            {
                Item[] items = m_pItems.Get("URL");
                foreach (Item item in items)
                {
                    if (item.ParametersString.ToUpper().IndexOf("HOME") > -1)
                    {
                        if (value != null)
                        {
                            item.Value = value;
                        }
                        else
                        {
                            m_pItems.Remove(item);
                        }
                        return;
                    }
                }

                if (value != null)
                {
                    m_pItems.Add("URL", "HOME", value);
                }

                return;
            }
        }

        /// <summary>
        /// Works like HomeURL for WORK, except that a URL without parameters never counts as the
        /// work URL.
        /// </summary>
        public string WorkURL
        {
            get
            {
                Item[] items = m_pItems.Get("URL");
                foreach (Item item in items)
                {
                    if (item.ParametersString.ToUpper().IndexOf("WORK") > -1)
                    {
                        return item.DecodedValue;
                    }
                }

                return null;
            }
            set
            {
                Item[] items = m_pItems.Get("URL");
                foreach (Item item in items)
                {
                    if (item.ParametersString.ToUpper().IndexOf("WORK") > -1)
                    {
                        if (value != null)
                        {
                            item.Value = value;
                        }
                        else
                        {
                            m_pItems.Remove(item);
                        }
                        return;
                    }
                }

                if (value != null)
                {
                    m_pItems.Add("URL", "WORK", value);
                }

                return;
            }
        }
        #endregion
    }
}
