using System.Collections;
using System.Collections.Generic;

namespace CardDav.Card
{
    /// <summary>
    /// The phone numbers of a vCard, read from its TEL items at each use, so they follow the card.
    /// </summary>
    public class PhoneNumberCollection : IEnumerable<PhoneNumber>
    {
        private vCard m_pOwner;

        internal PhoneNumberCollection(vCard owner)
        {
            m_pOwner = owner;
        }

        public int Count
        {
            get { return m_pOwner.Items.Get("TEL").Length; }
        }

        public IEnumerator<PhoneNumber> GetEnumerator()
        {
            foreach (Item item in m_pOwner.Items.Get("TEL"))
            {
                yield return new PhoneNumber(item);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
