// Stand-in for the WSUS administration API (Microsoft.UpdateServices.Administration, which is
// not served as a package). Only the members the agent calls are here. The server's catalogue is
// read from the XML file named by the environment variable WSUS_CATALOG:
// <wsus version="3.2.7600.251" port="8530"> nested <category id="GUID" title="..." type="Company|ProductFamily|Product"/>,
// <classification id="GUID" title="..."/> and <language>en</language> elements </wsus>.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Xml;

namespace Microsoft.UpdateServices.Administration
{
    public enum UpdateCategoryType
    {
        Company,
        ProductFamily,
        Product
    }

    public interface IUpdateCategory
    {
        Guid Id { get; }
        string Title { get; }
        UpdateCategoryType Type { get; }
        bool ProhibitsSubcategories { get; }
        UpdateCategoryCollection GetSubcategories();
        IUpdateCategory GetParentUpdateCategory();
    }

    public interface IUpdateClassification
    {
        Guid Id { get; }
        string Title { get; }
    }

    public interface IUpdateServerConfiguration
    {
        StringCollection SupportedUpdateLanguages { get; }
    }

    public interface IUpdateServer
    {
        Version Version { get; }
        UpdateCategoryCollection GetRootUpdateCategories();
        UpdateClassificationCollection GetUpdateClassifications();
        IUpdateServerConfiguration GetConfiguration();
    }

    public class UpdateCategoryCollection : List<IUpdateCategory>
    {
    }

    public class UpdateClassificationCollection : List<IUpdateClassification>
    {
    }

    public static class AdminProxy
    {
        /// <summary>
        /// serverName and useSecureConnection are ignored here, and only the port is checked
        /// against the catalogue. The WSUS API connects to the named server over HTTP or HTTPS as
        /// chosen.
        /// </summary>
        public static IUpdateServer GetUpdateServer(string serverName, bool useSecureConnection, int portNumber)
        {
            string file = Environment.GetEnvironmentVariable("WSUS_CATALOG");
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                if (document.DocumentElement.GetAttribute("port") == portNumber.ToString())
                {
                    return new CatalogServer(document.DocumentElement);
                }
            }
            throw new WebException(string.Format("Unable to connect to the remote server {0}:{1}", serverName, portNumber));
        }

        private static IEnumerable<XmlElement> Children(XmlElement parent, string name)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement && node.Name == name)
                {
                    yield return (XmlElement)node;
                }
            }
        }

        private class CatalogServer : IUpdateServer, IUpdateServerConfiguration
        {
            private readonly XmlElement catalog;

            internal CatalogServer(XmlElement catalog)
            {
                this.catalog = catalog;
            }

            public Version Version
            {
                get { return new Version(catalog.GetAttribute("version")); }
            }

            public StringCollection SupportedUpdateLanguages
            {
                get
                {
                    StringCollection languages = new StringCollection();
                    foreach (XmlElement language in Children(catalog, "language"))
                    {
                        languages.Add(language.InnerText);
                    }
                    return languages;
                }
            }

            public UpdateCategoryCollection GetRootUpdateCategories()
            {
                return Category.Under(catalog, null);
            }

            public UpdateClassificationCollection GetUpdateClassifications()
            {
                UpdateClassificationCollection classifications = new UpdateClassificationCollection();
                foreach (XmlElement element in Children(catalog, "classification"))
                {
                    classifications.Add(new Category(element, null));
                }
                return classifications;
            }

            /// <summary>
            /// Returns the server object itself here, whereas the WSUS API hands back a separate
            /// configuration object.
            /// </summary>
            public IUpdateServerConfiguration GetConfiguration()
            {
                return this;
            }
        }

        private class Category : IUpdateCategory, IUpdateClassification
        {
            private readonly XmlElement element;
            private readonly Category parent;

            internal Category(XmlElement element, Category parent)
            {
                this.element = element;
                this.parent = parent;
            }

            internal static UpdateCategoryCollection Under(XmlElement element, Category parent)
            {
                UpdateCategoryCollection categories = new UpdateCategoryCollection();
                foreach (XmlElement child in Children(element, "category"))
                {
                    categories.Add(new Category(child, parent));
                }
                return categories;
            }

            public Guid Id
            {
                get { return new Guid(element.GetAttribute("id")); }
            }

            public string Title
            {
                get { return element.GetAttribute("title"); }
            }

            public UpdateCategoryType Type
            {
                get { return (UpdateCategoryType)Enum.Parse(typeof(UpdateCategoryType), element.GetAttribute("type")); }
            }

            public bool ProhibitsSubcategories
            {
                get { return Type == UpdateCategoryType.Product; }
            }

            public UpdateCategoryCollection GetSubcategories()
            {
                return Under(element, this);
            }

            public IUpdateCategory GetParentUpdateCategory()
            {
                if (parent == null)
                {
                    throw new InvalidOperationException("A root category has no parent category: " + Title);
                }
                return parent;
            }
        }
    }
}
