using System;
using System.Collections;
using System.Collections.Generic;

namespace CardDav.Card
{
    /// <summary>
    /// The items of a vCard in the order of the card. Names are compared without case.
    /// </summary>
    public class ItemCollection : IEnumerable<Item>
    {
        private List<Item> m_pItems = new List<Item>();

        public Item Add(string name, string parameters, string value)
        {
            Item item = new Item(name, parameters, value);
            m_pItems.Add(item);
            return item;
        }

        /// <summary>
        /// The first item with that name, or null.
        /// </summary>
        public Item GetFirst(string name)
        {
            foreach (Item item in m_pItems)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        public Item[] Get(string name)
        {
            return m_pItems.FindAll(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// Sets the first item's raw value, adding the item when missing. Null removes every item
        /// of that name.
        /// </summary>
        public void SetValue(string name, string value)
        {
            if (value == null)
            {
                m_pItems.RemoveAll(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                return;
            }
            Item first = GetFirst(name);
            if (first != null)
            {
                first.Value = value;
            }
            else
            {
                Add(name, "", value);
            }
        }

        /// <summary>
        /// Like SetValue, but the value is plain text stored in the item's own encoding.
        /// </summary>
        public void SetDecodedValue(string name, string value)
        {
            Item first = GetFirst(name);
            if (value == null || first == null)
            {
                SetValue(name, value);
            }
            else
            {
                first.SetDecodedValue(value);
            }
        }

        public void Remove(Item item)
        {
            m_pItems.Remove(item);
        }

        public void Clear()
        {
            m_pItems.Clear();
        }

        public IEnumerator<Item> GetEnumerator()
        {
            return m_pItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
