namespace CardDav.Card
{
    /// <summary>
    /// An e-mail address of a vCard, read from one EMAIL item.
    /// </summary>
    public class EmailAddress
    {
        private Item m_pItem;

        internal EmailAddress(Item item)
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

        public string Email
        {
            get { return m_pItem.DecodedValue; }
        }
    }
}
