using System;

namespace CardDav
{
    /// <summary>
    /// One resource of a CardDAV or CalDAV collection listing, as DAV fills it.
    /// </summary>
    public class CardElement
    {
        // the resource's name in its collection
        public string DavName;
        public string eTag;
        // the card or calendar text; null when the listing carried none
        public string vcalcontent;
        public string Fullname = "";
        public string Email = "";
        public DateTime Modified;
    }
}
