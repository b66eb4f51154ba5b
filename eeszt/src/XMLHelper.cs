/*
 * Helpers for reading, writing and reshaping XML held in XmlDocument objects, plus a converter
 * from repeated XML records into a DataTable. Several methods take a comma-separated tag path such
 * as "a, b, c" and walk it from the outside in: each step searches the descendants of the element
 * found so far and usually keeps the first match. setInner can create a missing last element or
 * remove it, and esc prepares plain text for the methods that assign InnerXml. The namespace
 * helpers rewrite either the node tree or the serialized markup. ToTable streams its input and
 * lets innernode flatten each record's leaf elements into columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace eeszt
{
    public class XMLHelper
    {
        /// <summary>
        /// Walks a comma-separated path from the document element and sets the markup of the last
        /// element, creating that element under its parent when it is missing. Each segment except
        /// the last may end in "!n" to pick the n-th matching descendant, counted from 1; the last
        /// segment always takes the first match. An empty inner removes the element, and a single
        /// space empties it. Any other value is parsed as markup, so plain text should go through
        /// esc first. Example: "order, item!2, price" with "5" sets the first price inside the
        /// second item to 5.
        /// </summary>
        public static void setInner(XmlDocument xe, string tagname, string inner)
        {
            bool deleteME = false;
            if (inner == "") deleteME = true;
            if (inner == " ") inner = "";

            string tagnames = tagname;
            XmlNodeList nodeList;
            XmlElement data;

            List<string> tagList = new List<string>();
            
            /* a tag név feloldása */
            while (tagnames.Contains(","))
            {
                // Cuts at each comma and trims the remainder after every cut, so "a, b ,c" yields
                // a, b and c.
                tagList.Add(tagnames.Substring(0, tagnames.IndexOf(",")).Trim());
                tagnames = tagnames.Substring(tagnames.IndexOf(",") + 1, tagnames.Length - tagnames.IndexOf(",") - 1).Trim();
            }
            tagList.Add(tagnames);

            data = xe.DocumentElement;
            // Stops before the last segment, which is handled separately below so that it can be
            // created or removed.
            for (int i = 0; i < tagList.Count - 1; i++)
            {
                string firstTag = tagList[i];

                int tagNumber = 1;

                if (firstTag.IndexOf("!") != -1)
                {
                    // Example: "item!3" gives tagNumber 3 and firstTag "item"; a non-numeric
                    // suffix makes int.Parse throw.
                    tagNumber = int.Parse(firstTag.Substring(firstTag.IndexOf("!") + 1, firstTag.Length - 1 - firstTag.IndexOf("!")));
                    firstTag = firstTag.Substring(0, firstTag.IndexOf("!"));
                }


                // GetElementsByTagName searches all descendants, not only direct children, and
                // matches the qualified name including any prefix. If the n-th match does not
                // exist, Item returns null and the next lookup on data throws.
                nodeList = data.GetElementsByTagName(firstTag);
                data = (XmlElement)nodeList.Item(tagNumber - 1);

            }



            nodeList = data.GetElementsByTagName(tagList[tagList.Count - 1]);


            if (nodeList.Count != 0) data = (XmlElement)nodeList.Item(0);
            else
            {
                if (deleteME) return;
                /* a letilató esetén ha nincs benne akkor remove nem kell */
                string tagN = tagList[tagList.Count - 1];
                string pref = "";

                // A name such as "ns:amount" is split into prefix "ns" and local name "amount";
                // without a colon the prefix stays empty.
                if (tagN.Contains(":"))
                {
                    pref = tagN.Substring(0, tagN.IndexOf(":")).Trim();
                    tagN = tagN.Substring(tagN.IndexOf(":") + 1, tagN.Length - tagN.IndexOf(":") - 1).Trim();
                }

                // The new element takes its parent's namespace URI whatever prefix was given.
                XmlElement newElement = xe.CreateElement(pref, tagN, data.NamespaceURI);
                newElement.Prefix = pref;



                data.AppendChild(newElement);
                // No match existed before the append, so this re-query finds the element just
                // added and leaves nodeList non-empty for the check below.
                nodeList = data.GetElementsByTagName(pref == "" ? tagN : pref + ":" + tagN);
                data = (XmlElement)nodeList.Item(0);
            }
            if (deleteME) data.ParentNode.RemoveChild(data);
            else
            {
                if (nodeList.Count == 0) return;
                XmlElement element = (XmlElement)nodeList.Item(0);
                // Assigning InnerXml replaces all existing children and parses the value as
                // markup, so a bare & or < in it raises an XmlException.
                element.InnerXml = inner;


            }
        }



        /// <summary>
        /// Sets the markup of elements found anywhere in the document by local name and namespace
        /// URI. A number of 0 updates every match; any other value picks one match counted from 1,
        /// so 2 updates the second match in document order. A number past the match count makes
        /// Item return null, and the assignment then throws.
        /// </summary>
        public static void setInnerNs(XmlDocument xe, string tagname, string inner, string _namespace, int number = 1)
        {
            XmlNodeList nodeList = xe.GetElementsByTagName(tagname, _namespace);

            if (number == 0)
            {
                for (int i = 0; i < nodeList.Count; i++)
                {
                    XmlElement element = (XmlElement)nodeList.Item(i);
                    element.InnerXml = inner;
                }
            }
            else
            {
                XmlElement element = (XmlElement)nodeList.Item(number - 1);
                element.InnerXml = inner;
            }

        }
        /// <summary>
        /// Follows a comma-separated path and returns the InnerXml of the element reached, taking
        /// the first match at each step. The first segment is looked up by qualified name among the
        /// descendants of xe. Later segments are looked up as local names in namespaceURI when it
        /// is non-empty. Any failure, including a missing element, yields an empty string, which a
        /// caller cannot tell apart from an empty element.
        /// </summary>
        public static string getElementValue(XmlElement xe, string tagname, int number, string namespaceURI = "")
        {
            try
            {
                string tagnames = tagname;
                XmlNodeList nodeList;
                XmlElement data;

                List<string> tagList = new List<string>();
                /* a tag név feloldása */
                while (tagnames.Contains(","))
                {
                    tagList.Add(tagnames.Substring(0, tagnames.IndexOf(",")).Trim());
                    tagnames = tagnames.Substring(tagnames.IndexOf(",") + 1, tagnames.Length - tagnames.IndexOf(",") - 1).Trim();
                }
                tagList.Add(tagnames);

                nodeList = xe.GetElementsByTagName(tagList[0]);
                data = (XmlElement)nodeList.Item(0);

                for (int i = 1; i < tagList.Count; i++)
                {
                    if (namespaceURI != "") nodeList = data.GetElementsByTagName(tagList[i], namespaceURI);
                    else nodeList = data.GetElementsByTagName(tagList[i]);

                    data = (XmlElement)nodeList.Item(0);
                }
                return data.InnerXml;
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// Escapes the five XML special characters so that text can be passed to the InnerXml
        /// setters. The &amp; is replaced first so that the entities added by the later
        /// replacements are not escaped again: "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c".
        /// </summary>
        public static string esc(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }


        /// <summary>
        /// Rebuilds fragment inside doc as a new element tree, swapping the original namespace URI
        /// for the target one on elements and attributes. Only child elements are copied,
        /// recursively; text, comments and other node kinds do not carry over. Elements are created
        /// from local name and URI alone, so source prefixes are not copied.
        /// </summary>
        private static XmlElement changeNameSpaceRecursionHelper(
           XmlDocument doc,
           XmlElement fragment,
           string originalNamespace,
           string targetNamespace)
        {
            // Ha az eredeti namespace-t használja a csomópont, akkor a cél namespace-t kapja
            var namesp = fragment.NamespaceURI == originalNamespace ? targetNamespace : fragment.NamespaceURI;

            var localFragment = doc.CreateElement(fragment.LocalName, namesp);

            foreach (var node in fragment.ChildNodes)
            {
                if (node is XmlElement)
                {
                    // Elem esetén rekurzívan az adott csomópontra meghívjuk a függvényt
                    localFragment.AppendChild(
                        changeNameSpaceRecursionHelper(doc, (XmlElement)node,
                            originalNamespace, targetNamespace));
                }
            }

            // Itt is ugyanígy járunk el
            foreach (XmlAttribute att in fragment.Attributes)
            {
                var ns = att.NamespaceURI == originalNamespace ? targetNamespace : att.NamespaceURI;

                XmlAttribute newAtt = doc.CreateAttribute(att.LocalName, ns);
                // A declaration of the original namespace declares the target one instead.
                newAtt.Value = att.NamespaceURI == "http://www.w3.org/2000/xmlns/" && att.Value == originalNamespace ? targetNamespace : att.Value;

                localFragment.Attributes.Append(newAtt);
            }

            return localFragment;
        }
        // Első hívásnál paraméter a fragment (csomópont)
        public static XmlElement ChangeNameSpace(
            XmlElement fragment,
            string originalNamespace, string targetNamespace)
        {
            // The copy belongs to this fresh document, so placing it into another XmlDocument
            // needs ImportNode before appending.
            var doc = new XmlDocument();
            return changeNameSpaceRecursionHelper(doc, fragment, originalNamespace, targetNamespace);
        }




        /// <summary>
        /// Strips element prefixes from serialized XML: "&lt;ns2:body&gt;&lt;/ns2:body&gt;" becomes
        /// "&lt;body&gt;&lt;/body&gt;". Only names right after &lt; or &lt;/ are touched, so
        /// xmlns:ns2 declarations and prefixed attributes stay.
        /// </summary>
        public static void deleteNamespacePrefixes(ref string s)
        {
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<=\</|\<)\w*:", "");
        }


    }

    public static class XMLExtensions
    {
        /// <summary>
        /// Removes single-letter element prefixes and xmlns declarations with a one-letter prefix
        /// from the serialized document, then reparses it by assigning InnerXml. Example: &lt;a:b
        /// xmlns:a="u"/&gt; becomes &lt;b /&gt;. Longer prefixes such as ns2 are left as they are.
        /// </summary>
        public static void RemoveNamespace(this XmlDocument document, String @namespace)
                        => document.InnerXml = System.Text.RegularExpressions.Regex.Replace(document.InnerXml, @"((?<=\</|\<)\w:|xmlns:\w=""[^""]+"")", "");
    }

    public static class xmlToTable
    {
        /// <summary>
        /// Streams the XML and turns every element named rowname into one DataRow, wherever it sits
        /// in the tree. When fromFile is true, xml is a path or URI; otherwise it is the markup
        /// itself. Whitespace-only text is skipped. Columns are added as new leaf names appear, so
        /// earlier rows hold DBNull in columns first seen later.
        /// </summary>
        public static DataTable ToTable(ref string xml, string nodeName, string rowname, bool fromFile = false)
        {
            DataTable dt = new DataTable();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = true;

            using (XmlReader reader = fromFile ? XmlReader.Create(xml, settings) : XmlReader.Create(new StringReader(xml), settings))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == rowname)
                    {
                        // ReadSubtree limits reading to this record, and disposing it moves the
                        // outer reader to the record's end element, so the outer loop resumes
                        // after the record.
                        using (XmlReader inner = reader.ReadSubtree())
                        {

                            inner.MoveToContent();
                            XmlDocument rowDocument = new XmlDocument();
                            XmlNode node = rowDocument.ReadNode(inner);

                            DataRow dr = dt.NewRow();

                            // Field names are counted per row. Repeated leaf names within one
                            // record get numbered columns, while the same name in another record
                            // reuses the same column.
                            List<string> fieldNames = new List<string>();

                            innernode(ref dt, ref dr, node, ref fieldNames);
                            dt.Rows.Add(dr);
                        }
                    }
                }
            }

            return dt;
        }
        /// <summary>
        /// Flattens one node into the row. A node whose first child is not a text node is walked
        /// child by child. Anything else becomes one string column holding its InnerText: an empty
        /// element, an element whose first child is text, or a text node itself. A leaf name
        /// already seen n times in this row becomes "n_name", so two &lt;tel&gt; leaves fill the
        /// columns tel and 1_tel.
        /// </summary>
        public static void innernode(ref DataTable dt, ref DataRow row, XmlNode xmlnode, ref List<string> fieldnames)
        {
            try
            {
                bool success = false;
                if (xmlnode.HasChildNodes)  // then recurse on the child nodes
                    if (xmlnode.FirstChild.Name != "#text")
                    {

                        foreach (XmlNode node in xmlnode.ChildNodes)
                        {
                            innernode(ref dt, ref row, node, ref fieldnames);
                            success = true;
                        }
                    }
                if (!success)
                {
                    fieldnames.Add(xmlnode.Name);

                    int fnameCount = 0;
                    foreach (string s in fieldnames)
                        if (s == xmlnode.Name) fnameCount++;

                    string fieldname = "";

                    if (fnameCount == 1) fieldname = xmlnode.Name;
                    else fieldname = (fnameCount - 1).ToString() + "_" + xmlnode.Name;

                    if (dt.Columns.IndexOf(fieldname) == -1) dt.Columns.Add(fieldname, typeof(string));
                    row[fieldname] = xmlnode.InnerText;

                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Passes out, through value, the InnerXml of the number-th match (counted from 1) of the
        /// last path segment. The first segment is searched across the whole document, the middle
        /// ones keep their first match, and the last collects all matches under the element
        /// reached. So "list, offer" with number 3 reads the third offer inside the first list. It
        /// returns false when the first or last segment has no match, or when a lookup throws, for
        /// instance on a number beyond the match count; value is then left unchanged.
        /// </summary>
        public static bool getElementValue(XmlDocument xe, string tagname, int number, ref string value)
        {
            try
            {
                string tagnames = tagname;
                XmlNodeList nodeList;
                XmlElement data;

                List<string> tagList = new List<string>();
                /* a tag név feloldása */
                while (tagnames.Contains(","))
                {
                    tagList.Add(tagnames.Substring(0, tagnames.IndexOf(",")).Trim());
                    tagnames = tagnames.Substring(tagnames.IndexOf(",") + 1, tagnames.Length - tagnames.IndexOf(",") - 1).Trim();
                }
                tagList.Add(tagnames);  // utolsó tagnév hozzáadása 


                nodeList = xe.GetElementsByTagName(tagList[0]); // első taghoz noddlist

                if (nodeList.Count == 0) return false;


                data = (XmlElement)nodeList.Item(0); // első elem hozzáadása XmlElementhez


                for (int i = 1; i < tagList.Count - 1; i++) // a taglist végén levő elem (ami nekünk kell csak az utolsóelőtti mert abbol keressük a megajánltat) után ne menj tovább 
                {
                    nodeList = data.GetElementsByTagName(tagList[i]);

                    data = (XmlElement)nodeList.Item(0);
                }

                // With a single segment, the document-wide list from the first lookup is kept, so
                // number then counts over the whole document.
                if (tagList.Count > 1) nodeList = data.GetElementsByTagName(tagList[tagList.Count - 1]);  // kell tudni hány darab megajánlat van !

                if (nodeList.Count != 0) data = (XmlElement)nodeList.Item(0); else
                {
                    return false;
                }

                if (nodeList.Count == 0) return false;
                XmlElement element = (XmlElement)nodeList.Item(number - 1);
                value = element.InnerXml;


                return true;
            }
            catch { return false; }



        }




    }

}
