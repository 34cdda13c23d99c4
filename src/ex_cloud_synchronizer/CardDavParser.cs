/*
 * Provides static helpers that walk an XmlNode tree and collect elements whose local name matches
 * a tag, ignoring any namespace prefix and letter case. GetKeyPart strips the prefix, and both
 * recursive collectors pass one shared result list down through every nested call.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ex_cloud_synchronizer
{
    public class CardDavParser
    {


        /// <summary>
        /// Lowercases the name and keeps the part after a single colon, so "D:href" gives "href"
        /// and "href" stays "href"; a name with two or more colons yields an empty string.
        /// </summary>
        public static string GetKeyPart(string name)
        {
            string rt = "";
            string[] parts = name.ToLower().Split(':');
            if (parts.Length == 2)
            {
                rt = parts[1];
            }
            else if (parts.Length == 1)
            {
                rt = name.ToLower();
            }
            return rt;
        }

        public static List<string> GetNodeContents(XmlNode parentNode, string tag, List<string> results = null)
        {
            if (results == null)
            {
                results = new List<string>();
            }
            foreach (XmlNode node in parentNode.ChildNodes)
            {
                string tn = GetKeyPart(node.Name.ToLower());
                if (tn.Equals(tag.ToLower()))
                {
                    results.Add(node.InnerText);
                }
                if (node.HasChildNodes)
                {
                    // Recursion also descends into nodes that matched, so nested matches are
                    // appended after their parent, in document order.
                    GetNodeContents(node, tag, results);
                }
            }
            return results;
        }

        /// <summary>
        /// Same depth-first walk as GetNodeContents, but collects the matching nodes themselves
        /// instead of their inner text.
        /// </summary>
        public static List<XmlNode> GetNodesByTagName(XmlNode parentNode, string tag, List<XmlNode> results = null)
        {
            if (results == null)
            {
                results = new List<XmlNode>();
            }
            foreach (XmlNode node in parentNode.ChildNodes)
            {
                string tn = GetKeyPart(node.Name.ToLower());
                if (tn.Equals(tag.ToLower()))
                {
                    results.Add(node);
                }
                if (node.HasChildNodes)
                {
                    GetNodesByTagName(node, tag, results);
                }
            }
            return results;
        }

    }

}
