// The start: does SharePoint's part, building a personal site on the stand-in in stubs/ and
// running the feature receiver on it.
using System;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using MyMasters.Features.MyMasters;

namespace MyMasters.Example
{
    public static class Program
    {
        /// <summary>
        /// Builds the site state the receiver and the tests start from: three document lists, each
        /// with an "All Documents" view, and a default page default.aspx in Pages. It also adds a
        /// "Welcome Page" content type with one page layout, a web part catalog holding one
        /// .webpart, three Style Library subfolders and PersonalSite.master.
        /// </summary>
        public static SPSite BuildSite(string url)
        {
            SPSite site = new SPSite(url);
            SPWeb web = site.RootWeb;
            foreach (string title in new[] { "Shared Documents", "Personal Documents", "Pages" })
            {
                // The list must be stored under its title before the next line, because Views is
                // reached through the same dictionary lookup and an absent key throws
                // KeyNotFoundException.
                web.Lists[title] = new SPList(web);
                web.Lists[title].Views.Add(new SPView { Title = "All Documents" });
            }
            // default.aspx is the default page before activation, and it is still listed next to
            // Wellcome in the tests after activation.
            PublishingWeb.GetPublishingWeb(web).DefaultPage = web.Lists["Pages"].AddItem("Pages/default.aspx", "").File;
            web.ContentTypes["Welcome Page"] = new SPContentType();
            site.PageLayouts.Add(new PageLayout { AssociatedContentType = web.ContentTypes["Welcome Page"] });
            web.Catalogs[SPListTemplateType.WebPartCatalog] = new SPList(web);
            // The stub's ImportWebPart reads only the v3 type name and the Title property from
            // this XML, so the imported part carries the title "Latest blog posts".
            web.Catalogs[SPListTemplateType.WebPartCatalog].AddItem("_catalogs/wp/LatestBlogPostsPublic.webpart",
                "<webParts><webPart xmlns=\"http://schemas.microsoft.com/WebPart/v3\"><metaData>" +
                "<type name=\"Microsoft.SharePoint.WebPartPages.XsltListViewWebPart, Microsoft.SharePoint\" /></metaData>" +
                "<data><properties><property name=\"Title\">Latest blog posts</property></properties></data></webPart></webParts>");
            web.Folders["Style Library"] = new SPFolder();
            foreach (string name in new[] { "CustomCssFiles", "CustomJSFiles", "CustomImages" })
            {
                web.Folders["Style Library"].SubFolders[name] = new SPFolder();
            }
            // The master page text is read from the program's base directory, so File.ReadAllText
            // throws FileNotFoundException unless PersonalSite.master is copied beside the binary.
            web.AddFile("_catalogs/masterpage/PersonalSite.master", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PersonalSite.master")));
            return site;
        }

        public static void Main(string[] args)
        {
            // The site URL is the first argument or a fixed personal-site URL; SPSite drops a
            // trailing slash, so "…/user/" and "…/user" give the same web Url.
            SPSite site = BuildSite(args.Length > 0 ? args[0] : "http://localhost/my/personal/user");
            SPWeb web = site.RootWeb;
            // The site reaches the receiver only as the feature's Parent, the same shape the tests
            // build.
            SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site } };
            MyMastersEventReceiver receiver = new MyMastersEventReceiver();

            receiver.FeatureActivated(properties);
            SPFile page = PublishingWeb.GetPublishingWeb(web).DefaultPage;
            Console.WriteLine("Activated: MasterUrl {0}, CustomMasterUrl {1}", web.MasterUrl, web.CustomMasterUrl);
            // Title comes from Stored, which holds values only after SPListItem.Update has copied
            // them, and Single throws unless exactly one Pages item holds the default page file.
            Console.WriteLine("Default page {0}: \"{1}\", published {2}", page.Url, web.Lists["Pages"].Items.Single(item => item.File == page).Stored["Title"], page.Published);
            // The manager wraps the page's own web part list, so this prints the parts in the
            // order they were inserted.
            Console.WriteLine("Web parts: " + string.Join(", ", web.GetLimitedWebPartManager(page.Url, PersonalizationScope.Shared).WebParts.Select(part => part.Title)));

            receiver.FeatureDeactivating(properties);
            Console.WriteLine("Deactivated: MasterUrl {0}, CustomMasterUrl {1}", web.MasterUrl, web.CustomMasterUrl);
            // Exists is true only while the web's file table still holds this file object, so a
            // deleted master page prints False.
            Console.WriteLine("PersonalSite.master exists: " + web.GetFile("_catalogs/masterpage/PersonalSite.master").Exists);
            Console.WriteLine("Style Library folders left: " + string.Join(", ", web.Folders["Style Library"].SubFolders.Keys));
        }
    }
}
