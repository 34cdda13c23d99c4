using System;
using System.Collections.Generic;
using System.Text;

namespace CardDav.Card
{
    /// <summary>
    /// One line of a vCard: NAME;PARAMETERS:VALUE. Value is kept as written in the card.
    /// </summary>
    public class Item
    {
        private string m_Name = "";
        private string m_Parameters = "";
        private string m_Value = "";

        internal Item(string name, string parameters, string value)
        {
            m_Name = name;
            m_Parameters = parameters;
            m_Value = value;
        }

        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// The parameters between the name and the colon, without the leading ';', or "".
        /// </summary>
        public string ParametersString
        {
            get { return m_Parameters; }
        }

        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        /// <summary>
        /// The value with its ENCODING=QUOTED-PRINTABLE undone in its CHARSET (UTF-8 when none).
        /// A value without that encoding is returned as it is.
        /// </summary>
        public string DecodedValue
        {
            get
            {
                if (!IsQuotedPrintable())
                {
                    return m_Value;
                }
                List<byte> bytes = new List<byte>();
                for (int i = 0; i < m_Value.Length; i++)
                {
                    if (m_Value[i] == '=' && i + 2 < m_Value.Length && Uri.IsHexDigit(m_Value[i + 1]) && Uri.IsHexDigit(m_Value[i + 2]))
                    {
                        bytes.Add(Convert.ToByte(m_Value.Substring(i + 1, 2), 16));
                        i += 2;
                    }
                    else if (m_Value[i] != '=')
                    {
                        bytes.Add((byte)m_Value[i]);
                    }
                }
                return GetCharset().GetString(bytes.ToArray());
            }
        }

        /// <summary>
        /// Stores a plain value in the item's own encoding, the reverse of DecodedValue.
        /// </summary>
        internal void SetDecodedValue(string value)
        {
            if (!IsQuotedPrintable())
            {
                m_Value = value;
                return;
            }
            StringBuilder encoded = new StringBuilder();
            foreach (byte b in GetCharset().GetBytes(value))
            {
                if (b > 32 && b < 127 && b != '=')
                {
                    encoded.Append((char)b);
                }
                else
                {
                    encoded.Append("=" + b.ToString("X2"));
                }
            }
            m_Value = encoded.ToString();
        }

        /// <summary>
        /// The TYPE values of the parameters: "TYPE=HOME,PREF" and "type=HOME;type=pref" give
        /// HOME and PREF, as do the bare "HOME;PREF" of version 2.1.
        /// </summary>
        internal string[] GetTypes()
        {
            List<string> types = new List<string>();
            foreach (string parameter in m_Parameters.Split(';'))
            {
                string[] pair = parameter.Split(new char[] { '=' }, 2);
                if (pair.Length == 1 && pair[0] != "")
                {
                    types.Add(pair[0]);
                }
                else if (pair.Length == 2 && pair[0].ToUpper() == "TYPE")
                {
                    types.AddRange(pair[1].Split(','));
                }
            }
            return types.ToArray();
        }

        /// <summary>
        /// The item as a vCard line, without the line break.
        /// </summary>
        public string ToItemString()
        {
            if (m_Parameters != "")
            {
                return m_Name + ";" + m_Parameters + ":" + m_Value;
            }
            return m_Name + ":" + m_Value;
        }

        private string GetParameter(string name)
        {
            foreach (string parameter in m_Parameters.Split(';'))
            {
                string[] pair = parameter.Split(new char[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].ToUpper() == name)
                {
                    return pair[1];
                }
            }
            return null;
        }

        private bool IsQuotedPrintable()
        {
            string encoding = GetParameter("ENCODING");
            return encoding != null && encoding.ToUpper() == "QUOTED-PRINTABLE";
        }

        private Encoding GetCharset()
        {
            string charset = GetParameter("CHARSET");
            return charset != null ? Encoding.GetEncoding(charset) : Encoding.UTF8;
        }
    }
}
