using Lantedor.Configuration.Settings.Sections;
using Lantedor.Diagnostics.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Lantedor.Configuration.Core
{
    /// <summary>
    /// Represents a collection configuration property type.
    /// </summary>
    /// <remarks>
    /// A collection can either be embedded or not.
    /// <example>
    /// A not embedded collection (<i>isEmbedded</i> = false): <br />
    /// <code>
    /// &lt;someSection&gt; <br />
    ///     &lt;someCollection&gt; <br />
    ///         &lt;someItem /&gt; <br />
    ///         &lt;someOtherItem /&gt; <br />
    ///     &lt;/someCollection&gt; <br />
    /// &lt;/someSection&gt; <br />
    /// </code>
    /// An embedded collection (<i>isEmbedded</i> = true): <br />
    /// <code>
    /// &lt;someSection&gt; <br />
    ///     &lt;someItem /&gt; <br />
    ///     &lt;someOtherItem /&gt; <br />
    /// &lt;/someSection&gt; <br />
    /// </code>
    /// </example>
    /// </remarks>
    public class ConfigurationCollection : ConfigurationElement
    {
        private List<ConfigurationCollectionItemAttribute> m_allowedItems;

        /// <summary>
        /// Gets a value that indicates whether the items are embedded within the original ancestor.
        /// </summary>
        public bool IsEmbedded { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationCollection"/> class.
        /// </summary>
        /// <param name="name">The configuration name.</param>
        /// <param name="isRequired">The value that indicates if the property is required.</param>
        /// <param name="member">The configuration member.</param>
        /// <param name="isEmbedded">The value that indicates whether the collection items are directly located under the parent element.</param>
        /// <param name="allowedItems">A list that represents the allowed child element that can inhabit this collection.</param>
        public ConfigurationCollection(string name, bool isRequired, MemberInfo member, bool isEmbedded, IEnumerable<ConfigurationCollectionItemAttribute> allowedItems)
            : base(name, isRequired, member)
        {
            IsEmbedded = isEmbedded;
            m_allowedItems = new List<ConfigurationCollectionItemAttribute>(allowedItems);
        }

        /// <inheritdoc />
        public override void ParseElement(XElement element, object elementData)
        {
            // Create a new collection instance to serve as a source for the collection.
            object collectionData = Activator.CreateInstance(MemberType);

            // Get the Add method of the collection type.
            MethodInfo addMethod = MemberType.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (addMethod == null)
            {
                throw new InvalidOperationException(string.Format("Collection property of type '{0}' must have an Add method.", MemberType.Name));
            }

            if (!IsEmbedded)
            {
                // Get the configuration collection element.
                element = element.Element(Name, ignoreCase: true);
            }

            if (element != null)
            {
                foreach (var childElement in element.Elements())
                {
                    var itemInfo = GetItemInfo(childElement.Name.LocalName);
                    if (itemInfo != null)
                    {
                        // Parse the element data.
                        var itemData = ParseElement(childElement, itemInfo.Type);

                        // Add the element to the collection.
                        addMethod.Invoke(collectionData, new[] { itemData });
                    }
                }
            }
            else if (IsRequired)
            {
                throw new ArgumentException(string.Format("Required configuration property not found: {0}.", Name), "element");
            }

            // If the collection is empty, it will be set to an empty instance of itself.
            SetMemberValue(elementData, collectionData);
        }

        /// <inheritdoc />
        public override void UpdateElement(XElement element, object elementData)
        {
            IEnumerable collectionData = (IEnumerable)GetMemberValue(elementData);

            if (IsEmbedded)
            {
                // Clear the elements from the underlying element.
                foreach (var itemInfo in m_allowedItems)
                {
                    // Remove all of this kind that already exist.
                    element.Elements().Where(e => e.Name.LocalName.Equals(itemInfo.Name, StringComparison.OrdinalIgnoreCase)).Remove();
                }
            }
            else
            {
                var originalElement = element;
                element = element.Element(Name, ignoreCase: true);

                if (element != null)
                {
                    // Clear the elements from the underlying element.
                    foreach (var itemInfo in m_allowedItems)
                    {
                        // Remove all of this kind that already exist.
                        element.Elements().Where(e => e.Name.LocalName.Equals(itemInfo.Name, StringComparison.OrdinalIgnoreCase)).Remove();
                    }
                }
                else
                {
                    if (IsRequired || (collectionData != null && collectionData.Count() > 0))
                    {
                        element = new XElement(Name);
                        originalElement.Add(element);
                    }
                }
            }

            // Add the items into the underlying config file.
            if (collectionData != null && element != null)
            {
                foreach (var item in collectionData)
                {
                    if (item != null)
                    {
                        var itemInfo = GetItemInfo(item.GetType());
                        var itemElement = new XElement(itemInfo.Name);
                        element.Add(itemElement);

                        UpdateElement(itemElement, itemInfo.Type, item);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a collection item information for a given item name.
        /// </summary>
        private ConfigurationCollectionItemAttribute GetItemInfo(string name)
        {
            foreach (var item in m_allowedItems)
            {
                if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        private ConfigurationCollectionItemAttribute GetItemInfo(Type t)
        {
            foreach (var item in m_allowedItems)
            {
                if (item.Type == t)
                {
                    return item;
                }
            }

            return m_allowedItems.FirstOrDefault(item => item.Type.IsAssignableFrom(t));
        }
    }
}
