/*
 * A SharePoint feature receiver that, on activation, switches the root web to a custom master page
 * and rebuilds a publishing page named Wellcome.aspx as the web's default page, with a blog-post
 * web part and views of two document libraries. On deactivation it resets both master URLs to
 * v4.master, then deletes PersonalSite.master and three Style Library folders. Every handler casts
 * the feature's parent to SPSite, so the cast requires a site-scoped parent.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using System.Xml;

namespace MyMasters.Features.MyMasters
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("fc823c39-52c2-4229-8c4d-6d962643dcec")]
    public class MyMastersEventReceiver : SPFeatureReceiver
    {

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The theme is applied before the page is built; the two steps share no state apart
            // from the site.
            this.ApplyTheme(properties);
            this.CreateWellcomePage(properties);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Both master URLs are reset first, so the root web no longer points at
            // PersonalSite.master when that file is deleted below.
            this.RevertTheme(properties);

            SPSite site = (SPSite)properties.Feature.Parent;
            if (site != null)
            {
                SPFile file = site.RootWeb.GetFile("_catalogs/masterpage/PersonalSite.master");
                file.Delete();

                foreach (string folder in new[] { "CustomCssFiles", "CustomJSFiles", "CustomImages" })
                {
                    try
                    {
                        // Delete fails if the folder is missing; each folder has its own catch,
                        // so a missing folder does not keep the others from being deleted.
                        site.RootWeb.Folders["Style Library"].SubFolders.Delete(folder);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void ApplyTheme(SPFeatureReceiverProperties properties)
        {
            SPSite site = (SPSite)properties.Feature.Parent;
            if (site != null)
            {
                Uri masterUri = new Uri(site.RootWeb.Url + "/_catalogs/masterpage/v4.master");
                // MasterUrl is used by system pages and CustomMasterUrl by publishing pages, so
                // only publishing pages get PersonalSite.master.
                site.RootWeb.MasterUrl = masterUri.AbsolutePath;

                Uri customMasterUri = new Uri(site.RootWeb.Url + "/_catalogs/masterpage/PersonalSite.master");
                site.RootWeb.CustomMasterUrl = customMasterUri.AbsolutePath;

                // The property changes stay in memory until Update writes them to the web.
                site.RootWeb.Update();
            }
        }

        private void RevertTheme(SPFeatureReceiverProperties properties)
        {
            SPSite site = (SPSite)properties.Feature.Parent;
            if (site != null)
            {
                Uri masterUri = new Uri(site.RootWeb.Url + "/_catalogs/masterpage/v4.master");
                site.RootWeb.MasterUrl = masterUri.AbsolutePath;

                // Both URLs point at v4.master here, unlike ApplyTheme, which gives
                // CustomMasterUrl the personal master.
                Uri customMasterUri = new Uri(site.RootWeb.Url + "/_catalogs/masterpage/v4.master");
                site.RootWeb.CustomMasterUrl = customMasterUri.AbsolutePath;

                site.RootWeb.Update();
            }
        }

        private void CreateWellcomePage(SPFeatureReceiverProperties properties)
        {
            SPSite site = (SPSite)properties.Feature.Parent;
            // This web is disposed at the end of the method.
            SPWeb web = site.OpenWeb();

            PublishingSite pubSite = new PublishingSite(site);
            SPContentType contentType = pubSite.ContentTypes["Welcome Page"];
            PageLayoutCollection pageLayouts = pubSite.GetPageLayouts(contentType, true);
            // The first layout for the "Welcome Page" content type is used for both the temporary
            // page and the new page.
            PageLayout layout = pageLayouts[0];

            PublishingWeb pubWeb = PublishingWeb.GetPublishingWeb(web);
            PublishingPageCollection pages = pubWeb.GetPublishingPages();

            string tmpPageName = "TempFileForChangeWellcomePage.aspx";
            PublishingPage tmpPage = null;

            try
            {
                // The page is looked up by its full URL under the Pages library; any failure in
                // this block jumps to the catch, and page creation still runs.
                PublishingPage defaultPage = pages[pubWeb.Url + "/Pages/Wellcome.aspx"];
                if (defaultPage != null)
                {
                    // If wellcome page is default page - create temp page
                    if (pubWeb.DefaultPage.UniqueId == defaultPage.ListItem.File.UniqueId)
                    {
                        // Create temp page for setting new default page 
                        tmpPage = pages.Add(tmpPageName, layout);
                        // The temporary page is checked in and published before it is made the
                        // default page.
                        tmpPage.ListItem.File.CheckIn("Chk");
                        tmpPage.ListItem.File.Publish("Pub");
                        pubWeb.DefaultPage = tmpPage.ListItem.File;
                        pubWeb.Update();
                    }

                    // Delete wellcome page
                    if (defaultPage.ListItem.File.CheckedOutByUser != null)
                    {
                        // Any existing checkout is undone so the CheckOut below can succeed under
                        // the current account.
                        defaultPage.ListItem.File.UndoCheckOut();
                    }
                    defaultPage.CheckOut();
                    defaultPage.ListItem.Delete();
                    pubWeb.Update();
                }
            }
            catch (Exception)
            {
                // Can't find wellcome page
            }

            // Create wellcome page
            PublishingPage newPage = pages.Add("Wellcome.aspx", layout);
            SPListItem newPageItem = newPage.ListItem;
            // Only the Title field is set; the page is checked in and published after its web
            // parts are added.
            newPageItem["Title"] = "Wellcome to my personal site";
            newPageItem.Update();

            // Configure wellcome page
            SPLimitedWebPartManager webPartManager = web.GetLimitedWebPartManager(newPage.Url, PersonalizationScope.Shared);
            try
            {
                // Add Blog Post Web part
                SPList webPartCatalog = web.GetCatalog(SPListTemplateType.WebPartCatalog);

                foreach (SPListItem item in webPartCatalog.Items)
                {
                    // Each catalog item with this display name is imported and inserted at index 0
                    // of the Header zone, so several matches would each be added.
                    if (item.DisplayName == "LatestBlogPostsPublic")
                    {
                        string fileName = string.Format("{0}/{1}", item.Web.Url, item.File.Url);
                        // The .webpart file is read as text; a null XmlResolver stops external
                        // DTDs and entities from being resolved during import.
                        XmlTextReader xmlReader = new XmlTextReader(new StringReader(item.Web.GetFileAsString(fileName)));
                        xmlReader.XmlResolver = null;
                        string errorMessage;
                        System.Web.UI.WebControls.WebParts.WebPart webPart = webPartManager.ImportWebPart(xmlReader, out errorMessage);
                        webPartManager.AddWebPart(webPart, "Header", 0);
                    }
                }

                // Move default Shared Document views to wellcome page
                SPList list = web.Lists["Shared Documents"];
                // Views[0] is the first view in each library's view collection, not necessarily
                // its default view.
                SPView listView = list.Views[0];

                SPList personalDocs = web.Lists["Personal Documents"];
                SPView personalDocsView = personalDocs.Views[0];

                XsltListViewWebPart listPart = new XsltListViewWebPart();
                listPart.ListId = list.ID;
                listPart.Title = "Shared Documents";
                listPart.ChromeType = System.Web.UI.WebControls.WebParts.PartChromeType.TitleOnly;
                listPart.ViewGuid = listView.ID.ToString();
                listPart.XmlDefinition = listView.GetViewXml();
                // Zone indexes 0, 1 and 2 order the Header zone as blog posts, Shared Documents,
                // then Personal Documents.
                webPartManager.AddWebPart(listPart, "Header", 1);

                XsltListViewWebPart personalDocsPart = new XsltListViewWebPart();
                personalDocsPart.ListId = personalDocs.ID;
                personalDocsPart.Title = "Personal Documents";
                personalDocsPart.ChromeType = System.Web.UI.WebControls.WebParts.PartChromeType.TitleOnly;
                personalDocsPart.ViewGuid = personalDocsView.ID.ToString();
                personalDocsPart.XmlDefinition = personalDocsView.GetViewXml();
                webPartManager.AddWebPart(personalDocsPart, "Header", 2);
            }
            finally
            {
                if (webPartManager != null)
                    webPartManager.Dispose();
            }

            // Set wellcome page as default for Pablishing web
            newPageItem.File.CheckIn("Administravily Check in");
            newPageItem.File.Publish("Administravily Published");
            pubWeb.DefaultPage = newPageItem.File;
            pubWeb.Update();

            // Delete bufer file
            if (tmpPage != null)
            {
                // The temporary page is deleted only after the new page has replaced it as the
                // default; tmpPage is still null if no swap was needed.
                tmpPage.ListItem.Delete();
            }

            pubWeb.Update();
            // The web was opened by OpenWeb above, so it is disposed here.
            web.Dispose();

        }   
    }
}
