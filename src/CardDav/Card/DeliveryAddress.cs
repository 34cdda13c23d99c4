namespace CardDav.Card
{
    /// <summary>
    /// A delivery address of a vCard, read from one ADR item.
    /// </summary>
    public class DeliveryAddress
    {
        private Item m_pItem;

        internal DeliveryAddress(Item item)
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

        public string Address
        {
            get { return m_pItem.DecodedValue; }
        }
    }
}
