/*
 * Declares an editable XML cursor. It adds members for moving and editing to the read-only
 * IXPathPosition view and to the namespace resolver and navigable contracts. The signatures match
 * those of System.Xml.XPath.XPathNavigator, so an implementation can forward each call to one.
 * Several members also take or return XPathNavigator itself.
 */
using System.Xml;
using System.Xml.XPath;

namespace Lantedor.Xml.XPath
{
    /// <summary>
    /// Defines a navigator able to move over and edit an XML document
    /// </summary>
    public interface IXPathNavigator : IXPathPosition, IXmlNamespaceResolver, IXPathNavigable
    {
        /// <summary>
        /// As with XPathNavigator, an editing member that returns an XmlWriter inserts what is
        /// written only when that writer is closed; the string, XmlReader and XPathNavigator
        /// overloads insert at once.
        /// </summary>
        XmlWriter AppendChild();
        void AppendChild(string newChild);
        void AppendChild(XmlReader newChild);
        void AppendChild(XPathNavigator newChild);
        void AppendChildElement(string prefix, string localName, string namespaceURI, string value);
        XPathNavigator Clone();
        void CreateAttribute(string prefix, string localName, string namespaceURI, string value);
        XmlWriter CreateAttributes();
        /// <summary>
        /// On XPathNavigator this deletes the current node through lastSiblingToDelete, inclusive,
        /// and throws if the argument is not a sibling of the current node.
        /// </summary>
        void DeleteRange(XPathNavigator lastSiblingToDelete);
        /// <summary>
        /// On XPathNavigator the cursor is left on the parent of the deleted node.
        /// </summary>
        void DeleteSelf();
        XmlWriter InsertAfter();
        void InsertAfter(string newSibling);
        void InsertAfter(XmlReader newSibling);
        void InsertAfter(XPathNavigator newSibling);
        XmlWriter InsertBefore();
        void InsertBefore(string newSibling);
        void InsertBefore(XmlReader newSibling);
        void InsertBefore(XPathNavigator newSibling);
        void InsertElementAfter(string prefix, string localName, string namespaceURI, string value);
        void InsertElementBefore(string prefix, string localName, string namespaceURI, string value);
        bool IsDescendant(XPathNavigator nav);
        bool IsSamePosition(XPathNavigator other);
        /// <summary>
        /// On XPathNavigator, each move member returns false and leaves the position unchanged when
        /// its target does not exist.
        /// </summary>
        bool MoveTo(XPathNavigator other);
        bool MoveToAttribute(string localName, string namespaceURI);
        bool MoveToChild(XPathNodeType type);
        bool MoveToChild(string localName, string namespaceURI);
        bool MoveToFirst();
        bool MoveToFirstAttribute();
        bool MoveToFirstChild();
        bool MoveToFirstNamespace();
        bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope);
        bool MoveToFollowing(XPathNodeType type);
        bool MoveToFollowing(string localName, string namespaceURI);
        bool MoveToFollowing(XPathNodeType type, XPathNavigator end);
        bool MoveToFollowing(string localName, string namespaceURI, XPathNavigator end);
        bool MoveToId(string id);
        bool MoveToNamespace(string name);
        bool MoveToNext();
        bool MoveToNext(XPathNodeType type);
        bool MoveToNext(string localName, string namespaceURI);
        bool MoveToNextAttribute();
        bool MoveToNextNamespace();
        bool MoveToNextNamespace(XPathNamespaceScope namespaceScope);
        bool MoveToParent();
        bool MoveToPrevious();
        /// <summary>
        /// Returns nothing, because every document has a root to move to.
        /// </summary>
        void MoveToRoot();
        XmlWriter PrependChild();
        void PrependChild(string newChild);
        void PrependChild(XmlReader newChild);
        void PrependChild(XPathNavigator newChild);
        void PrependChildElement(string prefix, string localName, string namespaceURI, string value);
        XmlWriter ReplaceRange(XPathNavigator lastSiblingToReplace);
        void ReplaceSelf(string newNode);
        void ReplaceSelf(XmlReader newNode);
        void ReplaceSelf(XPathNavigator newNode);
        void SetTypedValue(object typedValue);
        void SetValue(string value);
        void WriteSubtree(XmlWriter writer);

        /// <summary>
        /// On XPathNavigator the editing members throw NotSupportedException when this is false, so
        /// check it before editing.
        /// </summary>
        bool CanEdit
        {
            get;
        }
    }
}
