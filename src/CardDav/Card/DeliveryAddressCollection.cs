using System.Collections;
using System.Collections.Generic;

namespace CardDav.Card
{
    /// <summary>
    /// The delivery addresses of a vCard, read from its ADR items at each use, so they follow the card.
    /// </summary>
    public class DeliveryAddressCollection : IEnumerable<DeliveryAddress>
    {
        private vCard m_pOwner;

        internal DeliveryAddressCollection(vCard owner)
        {
            m_pOwner = owner;
        }

        public int Count
        {
            get { return m_pOwner.Items.Get("ADR").Length; }
        }

        public IEnumerator<DeliveryAddress> GetEnumerator()
        {
            foreach (Item item in m_pOwner.Items.Get("ADR"))
            {
                yield return new DeliveryAddress(item);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
