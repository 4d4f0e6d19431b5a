using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32.SafeHandles;

namespace Wiper
{
    /// <summary>
    /// Keeps bsmarkerslist in step with patterns.xml in the current working directory. Each marker
    /// element holds one pattern as base64.
    /// </summary>
    internal static class bsmarkers
    {
        public static List<byte[]> bsmarkerslist = new List<byte[]>();
        static XmlDocument markers = new XmlDocument();

        public static void loadMarkers()
        {
            markers = new XmlDocument();
            // On first run an empty "markers" root is created and saved, so later adds have a
            // DocumentElement.
            if (System.IO.File.Exists("patterns.xml"))
            {
                markers.Load("patterns.xml");
            }
            else
            {
                markers.AppendChild(markers.CreateElement("markers"));
                markers.Save("patterns.xml");
            }

            // "//marker" matches at any depth, while update and remove search only the root's
            // direct children.
            XmlNodeList nodes = markers.SelectNodes("//marker");

            bsmarkerslist.Clear();

            foreach (XmlNode node in nodes)
            {
                // Text that is not valid base64 throws FormatException, leaving the list holding
                // only the markers read so far.
                byte[] marker = Convert.FromBase64String(node.InnerText);
                bsmarkerslist.Add(marker);
            }

        }

        /// <summary>
        /// The old value is found by base64 text, so with duplicates only the first equal element
        /// changes. If none matches, the file is not written. The list is rebuilt from the document
        /// at the end.
        /// </summary>
        public static void updateMarker(int index, byte[] marker)
        {
            byte[] tmarker = bsmarkerslist[index];
            bsmarkerslist.Remove(marker);
            string tmarkerbase64 = Convert.ToBase64String(tmarker);
            string markerbase64 = Convert.ToBase64String(marker);
            foreach (XmlNode node in markers.DocumentElement.ChildNodes)
            {
                if (node.InnerText == tmarkerbase64)
                {
                    node.InnerText = markerbase64;
                    markers.Save("patterns.xml");
                    break;
                }
            }
            loadMarkers();
        }

        /// <summary>
        /// The index is a position in bsmarkerslist. An out-of-range index throws before anything
        /// is changed.
        /// </summary>
        public static void removeMarker(int index)
        {
            byte[] marker = bsmarkerslist[index];
            bsmarkerslist.Remove(marker);
            string markerbase64 = Convert.ToBase64String(marker);
            foreach (XmlNode node in markers.DocumentElement.ChildNodes)
            {
                if (node.InnerText == markerbase64)
                {
                    node.ParentNode.RemoveChild(node);
                    markers.Save("patterns.xml");
                    break;
                }
            }
        }

        /// <summary>
        /// Requires loadMarkers to have run first; until then the document has no root element to
        /// append to.
        /// </summary>
        public static void addMarker(byte[] marker)
        {
            bsmarkerslist.Add(marker);
            string markerbase64 = Convert.ToBase64String(marker);
            XmlElement markerel = markers.DocumentElement;
            XmlElement nel = markers.CreateElement("marker");
            nel.InnerText = markerbase64;
            markerel.AppendChild(nel);
            markers.Save("patterns.xml");
        }
    }
}
