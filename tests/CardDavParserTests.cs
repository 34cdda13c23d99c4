/*
 * Checks that CardDavParser finds elements by local name whatever their prefix or letter case.
 * Reply mixes an upper-case and a lower-case prefix, an upper-case element name and a default
 * namespace, so each lookup must ignore all three to find both responses.
 */
using System.Linq;
using System.Xml;
using ex_cloud_synchronizer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CardDavParser on a multistatus reply whose elements carry different prefixes and case.
    /// </summary>
    public class CardDavParserTests
    {
        const string Reply =
            "<?xml version=\"1.0\"?><D:multistatus xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:carddav\">" +
            "<D:response><D:href>/book/a.vcf</D:href><D:propstat><D:prop><D:getetag>\"e1\"</D:getetag>" +
            "<C:address-data>BEGIN:VCARD</C:address-data></D:prop></D:propstat></D:response>" +
            "<d:RESPONSE xmlns:d=\"DAV:\"><d:Href>/book/b.vcf</d:Href><d:propstat><d:prop>" +
            "<getetag xmlns=\"DAV:\">\"e2\"</getetag></d:prop></d:propstat></d:RESPONSE></D:multistatus>";

        [Fact]
        public void ResponsesAndTheirHrefAndEtagAreFound()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Reply);
            var responses = CardDavParser.GetNodesByTagName(doc, "response");
            Assert.Equal(2, responses.Count);
            Assert.Equal(new[] { "/book/a.vcf", "/book/b.vcf" }, responses.Select(r => CardDavParser.GetNodeContents(r, "href").Single()));
            Assert.Equal(new[] { "\"e1\"", "\"e2\"" }, responses.Select(r => CardDavParser.GetNodeContents(r, "getetag").Single()));
            // The lookup starts from the whole document and is given an upper-case name, yet still
            // finds the prefixed lower-case element.
            Assert.Equal("BEGIN:VCARD", CardDavParser.GetNodeContents(doc, "ADDRESS-DATA").Single());
            // A name with two colons yields an empty key part.
            Assert.Equal("", CardDavParser.GetKeyPart("a:b:c"));
        }
    }
}
