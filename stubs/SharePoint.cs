// Stand-in for SharePoint 2010, the host that loads the MyMasters feature: a plain in-memory
// replacement of the part of its object model that the receiver, the example and the tests call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties { public SPFeature Feature; }

    public class SPFeature { public object Parent; }

    public enum SPListTemplateType { WebPartCatalog }

    public class SPContentType { }

    public class SPSite
    {
        public SPWeb RootWeb;
        public List<PageLayout> PageLayouts = new();
        public SPSite(string url) { this.RootWeb = new SPWeb { Url = url.TrimEnd('/') }; }
        /// <summary>
        /// Returns the same RootWeb object on every call, whereas SharePoint's OpenWeb returns a
        /// new SPWeb for the constructor's URL that the caller must dispose.
        /// </summary>
        public SPWeb OpenWeb() => this.RootWeb;
    }

    public class SPWeb
    {
        public string Url, MasterUrl, CustomMasterUrl;
        public SPFolderCollection Folders = new();
        public Dictionary<string, SPList> Lists = new();
        public Dictionary<SPListTemplateType, SPList> Catalogs = new();
        public Dictionary<string, SPContentType> ContentTypes = new();
        internal Dictionary<string, SPFile> Files = new();
        internal SPFile DefaultPage;
        /// <summary>
        /// Empty here, so field changes take effect at once; SharePoint's SPWeb.Update is what
        /// saves property changes to the content database.
        /// </summary>
        public void Update() { }
        public void Dispose() { }
        public SPFile AddFile(string url, string text) => this.Files[url] = new SPFile(this, url, text);
        public SPFile GetFile(string url)
        {
            url = url.StartsWith(this.Url + "/") ? url.Substring(this.Url.Length + 1) : url;
            return this.Files.TryGetValue(url, out SPFile file) ? file : new SPFile(this, url, null);
        }
        public string GetFileAsString(string url) => this.GetFile(url).Text;
        public SPList GetCatalog(SPListTemplateType type) => this.Catalogs[type];
        public SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, PersonalizationScope scope) => new(this.GetFile(pageUrl));
    }

    public class SPFile
    {
        public string Url, Text, CheckedOutByUser;
        public Guid UniqueId = Guid.NewGuid();
        public bool Published;
        internal List<WebPart> WebParts = new();
        private readonly SPWeb web;
        internal SPFile(SPWeb web, string url, string text) { this.web = web; this.Url = url; this.Text = text; }
        public bool Exists => this.web.Files.ContainsValue(this);
        public void CheckOut()
        {
            if (this.CheckedOutByUser != null) throw new InvalidOperationException(this.Url);
            this.CheckedOutByUser = Environment.UserName;
        }
        public void UndoCheckOut() => this.CheckedOutByUser = null;
        /// <summary>
        /// The comment is ignored and no version is created; SharePoint records a new version with
        /// this check-in comment.
        /// </summary>
        public void CheckIn(string comment) => this.CheckedOutByUser = null;
        public void Publish(string comment)
        {
            if (this.CheckedOutByUser != null) throw new InvalidOperationException(this.Url);
            this.Published = true;
        }
        public void Delete() { if (!this.web.Files.Remove(this.Url)) throw new FileNotFoundException(this.Url); }
    }

    public class SPFolder { public SPFolderCollection SubFolders = new(); }

    public class SPFolderCollection : Dictionary<string, SPFolder>
    {
        public void Delete(string name) { if (!this.Remove(name)) throw new ArgumentException(name); }
    }

    public class SPList
    {
        public Guid ID = Guid.NewGuid();
        public List<SPListItem> Items = new();
        public List<SPView> Views = new();
        public SPWeb ParentWeb;
        public SPList(SPWeb web) { this.ParentWeb = web; }
        public SPListItem AddItem(string url, string text)
        {
            SPListItem item = new() { ParentList = this, File = this.ParentWeb.AddFile(url, text) };
            this.Items.Add(item);
            return item;
        }
    }

    public class SPListItem : Dictionary<string, object>
    {
        public SPList ParentList;
        public SPFile File;
        public Dictionary<string, object> Stored = new();
        public SPWeb Web => this.ParentList.ParentWeb;
        public string DisplayName => Path.GetFileNameWithoutExtension(this.File.Url);
        public void Delete()
        {
            if (this.Web.DefaultPage == this.File) throw new InvalidOperationException(this.File.Url);
            this.ParentList.Items.Remove(this);
            this.File.Delete();
        }
        public void Update() => this.Stored = new(this);
    }

    public class SPView
    {
        public Guid ID = Guid.NewGuid();
        public string Title;
        /// <summary>
        /// Gives only a View element with Name and DisplayName, unlike SharePoint, which returns
        /// the view's full schema with fields and query.
        /// </summary>
        public string GetViewXml() => new XElement("View", new XAttribute("Name", this.ID.ToString("B")), new XAttribute("DisplayName", this.Title)).ToString();
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class XsltListViewWebPart : WebPart
    {
        public Guid ListId { get; set; }
        public string ViewGuid { get; set; }
        public string XmlDefinition { get; set; }
    }

    public class SPLimitedWebPartManager : IDisposable
    {
        public readonly List<WebPart> WebParts;
        internal SPLimitedWebPartManager(SPFile page) { this.WebParts = page.WebParts; }
        public WebPart ImportWebPart(XmlReader reader, out string errorMessage)
        {
            XNamespace v3 = "http://schemas.microsoft.com/WebPart/v3";
            errorMessage = null;
            try
            {
                XElement webPart = XDocument.Load(reader).Descendants(v3 + "webPart").First();
                WebPart part = (WebPart)Activator.CreateInstance(Type.GetType((string)webPart.Descendants(v3 + "type").First().Attribute("name"), true));
                foreach (XElement property in webPart.Descendants(v3 + "property"))
                {
                    PropertyInfo info = part.GetType().GetProperty((string)property.Attribute("name"));
                    info?.SetValue(part, TypeDescriptor.GetConverter(info.PropertyType).ConvertFromInvariantString(property.Value));
                }
                return part;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return null;
            }
        }
        /// <summary>
        /// zoneId is ignored and all parts share one list, so zoneIndex only places the part in
        /// that list (clamped to its end), unlike SharePoint, which adds the part to the named
        /// zone.
        /// </summary>
        public void AddWebPart(WebPart webPart, string zoneId, int zoneIndex) => this.WebParts.Insert(Math.Min(zoneIndex, this.WebParts.Count), webPart);
        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.Publishing
{
    public class PageLayout { public SPContentType AssociatedContentType; }

    public class PageLayoutCollection : List<PageLayout>
    {
        public PageLayoutCollection(IEnumerable<PageLayout> layouts) : base(layouts) { }
    }

    public class PublishingSite
    {
        private readonly SPSite site;
        public PublishingSite(SPSite site) { this.site = site; }
        public Dictionary<string, SPContentType> ContentTypes => this.site.RootWeb.ContentTypes;
        /// <summary>
        /// includeHidden is ignored, unlike SharePoint, which leaves hidden layouts out when it is
        /// false.
        /// </summary>
        public PageLayoutCollection GetPageLayouts(SPContentType contentType, bool includeHidden) => new(this.site.PageLayouts.Where(layout => layout.AssociatedContentType == contentType));
    }

    public class PublishingWeb
    {
        private readonly SPWeb web;
        private PublishingWeb(SPWeb web) { this.web = web; }
        public static PublishingWeb GetPublishingWeb(SPWeb web) => new(web);
        public string Url => this.web.Url;
        public SPFile DefaultPage { get => this.web.DefaultPage; set => this.web.DefaultPage = value; }
        public void Update() { }
        public PublishingPageCollection GetPublishingPages() => new(this.web.Lists["Pages"]);
    }

    public class PublishingPageCollection
    {
        private readonly SPList pages;
        internal PublishingPageCollection(SPList pages) { this.pages = pages; }
        public PublishingPage this[string url] => new(this.pages.Items.First(item => this.pages.ParentWeb.Url + "/" + item.File.Url == url));
        public PublishingPage Add(string name, PageLayout layout)
        {
            if (this.pages.ParentWeb.GetFile("Pages/" + name).Exists) throw new ArgumentException(name);
            PublishingPage page = new(this.pages.AddItem("Pages/" + name, ""));
            page.CheckOut();
            return page;
        }
    }

    public class PublishingPage
    {
        public SPListItem ListItem;
        internal PublishingPage(SPListItem item) { this.ListItem = item; }
        public string Url => this.ListItem.File.Url;
        public void CheckOut() => this.ListItem.File.CheckOut();
    }
}
