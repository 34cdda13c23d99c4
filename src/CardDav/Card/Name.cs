namespace CardDav.Card
{
    /// <summary>
    /// The parts of an N item, in the order of the value: last;first;additional;prefix;suffix.
    /// </summary>
    public class Name
    {
        public Name(string lastName, string firstName, string additionalNames, string honorificPrefix, string honorificSuffix)
        {
            LastName = lastName;
            FirstName = firstName;
            AdditionalNames = additionalNames;
            HonorificPrefix = honorificPrefix;
            HonorificSuffix = honorificSuffix;
        }

        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string AdditionalNames { get; set; }
        public string HonorificPrefix { get; set; }
        public string HonorificSuffix { get; set; }

        /// <summary>
        /// Reads the parts from the item's decoded value; missing parts are "".
        /// </summary>
        public static Name Parse(Item item)
        {
            string[] parts = new string[5] { "", "", "", "", "" };
            string[] values = item.DecodedValue.Split(';');
            for (int i = 0; i < values.Length && i < 5; i++)
            {
                parts[i] = values[i];
            }
            return new Name(parts[0], parts[1], parts[2], parts[3], parts[4]);
        }

        public string ToValueString()
        {
            return LastName + ";" + FirstName + ";" + AdditionalNames + ";" + HonorificPrefix + ";" + HonorificSuffix;
        }
    }
}
