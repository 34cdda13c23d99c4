namespace CardDav.Card
{
    /// <summary>
    /// A phone number of a vCard, read from one TEL item.
    /// </summary>
    public class PhoneNumber
    {
        private Item m_pItem;

        internal PhoneNumber(Item item)
        {
            m_pItem = item;
        }

        public Item Item
        {
            get { return m_pItem; }
        }

        /// <summary>
        /// The item's TYPE values, such as HOME or PREF.
        /// </summary>
        public string[] Types
        {
            get { return m_pItem.GetTypes(); }
        }

        public string Number
        {
            get { return m_pItem.DecodedValue; }
        }
    }
}
