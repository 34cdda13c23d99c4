using System.Collections.Generic;

namespace CardDav
{
    /// <summary>
    /// The resources of a collection listing.
    /// </summary>
    public class CardDavResponse
    {
        public List<CardElement> Cards = new List<CardElement>();
    }
}
