using System.Collections;
using System.Collections.Generic;

namespace CardDav.Card
{
    /// <summary>
    /// The e-mail addresses of a vCard, read from its EMAIL items at each use, so they follow the card.
    /// </summary>
    public class EmailAddressCollection : IEnumerable<EmailAddress>
    {
        private vCard m_pOwner;

        internal EmailAddressCollection(vCard owner)
        {
            m_pOwner = owner;
        }

        public int Count
        {
            get { return m_pOwner.Items.Get("EMAIL").Length; }
        }

        public IEnumerator<EmailAddress> GetEnumerator()
        {
            foreach (Item item in m_pOwner.Items.Get("EMAIL"))
            {
                yield return new EmailAddress(item);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
