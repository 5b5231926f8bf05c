/*
 * Each test checks MyMastersEventReceiver against a fresh site from Program.BuildSite, since xUnit
 * creates a new class instance for every test and so runs the field initializer again. A test may
 * change that site first, then activates or deactivates the feature and checks the master URLs,
 * the default page, its web parts and the files and folders left behind. The helpers look up the
 * default page and its web parts again on every call, so they see what the last activation left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;
using MyMasters.Example;
using MyMasters.Features.MyMasters;
using Xunit;

namespace MyMasters.Tests
{
    public class ReceiverTests
    {
        private readonly SPSite site = Program.BuildSite("http://localhost/my/personal/user");
        private SPWeb Web => this.site.RootWeb;
        /// <summary>
        /// Every access builds new properties, but all of them point at the same site.
        /// </summary>
        private SPFeatureReceiverProperties Properties => new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = this.site } };

        private void Activate() => new MyMastersEventReceiver().FeatureActivated(this.Properties);

        /// <summary>
        /// Single throws if the publishing default page is in the Pages list zero times or more
        /// than once.
        /// </summary>
        private SPListItem DefaultPage() => this.Web.Lists["Pages"].Items.Single(item => item.File == PublishingWeb.GetPublishingWeb(this.Web).DefaultPage);

        /// <summary>
        /// The returned list is the page's own web part list, not a copy, so it shows every part
        /// added so far.
        /// </summary>
        private List<WebPart> WebParts() => this.Web.GetLimitedWebPartManager(this.DefaultPage().File.Url, PersonalizationScope.Shared).WebParts;

        [Fact]
        public void ActivationSetsThemeAndPublishesWellcomePage()
        {
            this.Activate();

            // The expected URLs are server-relative: the path of the site URL given to BuildSite,
            // without scheme and host.
            Assert.Equal("/my/personal/user/_catalogs/masterpage/v4.master", this.Web.MasterUrl);
            Assert.Equal("/my/personal/user/_catalogs/masterpage/PersonalSite.master", this.Web.CustomMasterUrl);
            SPListItem page = this.DefaultPage();
            Assert.Equal("Pages/Wellcome.aspx", page.File.Url);
            Assert.Equal("Wellcome to my personal site", page.Stored["Title"]);
            Assert.True(page.File.Published);
            Assert.Equal(new[] { "Latest blog posts", "Shared Documents", "Personal Documents" }, this.WebParts().Select(part => part.Title));
            // Index 1 is "Shared Documents", following the order asserted just above.
            XsltListViewWebPart documents = (XsltListViewWebPart)this.WebParts()[1];
            SPList list = this.Web.Lists["Shared Documents"];
            Assert.Equal(list.ID, documents.ListId);
            // The definition must equal the XML of the list's first view, the "All Documents" view
            // added by BuildSite.
            Assert.Equal(list.Views[0].GetViewXml(), documents.XmlDefinition);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ActivationReplacesExistingDefaultWellcomePage(bool checkedOut)
        {
            this.Activate();
            // With checkedOut true the second activation meets an already checked-out Wellcome
            // page; the stub's CheckOut and Publish both throw on such a file, yet the page must
            // still end up published.
            if (checkedOut)
            {
                this.DefaultPage().File.CheckOut();
            }

            this.Activate();

            SPFile page = this.DefaultPage().File;
            Assert.Equal("Pages/Wellcome.aspx", page.Url);
            Assert.True(page.Published);
            // Exactly two items, in this order: default.aspx stays, and the second activation
            // leaves one Wellcome page, not two.
            Assert.Equal(new[] { "default", "Wellcome" }, this.Web.Lists["Pages"].Items.Select(item => item.DisplayName));
        }

        [Fact]
        public void ActivationFailsWithoutWelcomePageLayout()
        {
            // With no layouts, GetPageLayouts returns an empty collection for every content type.
            this.site.PageLayouts.Clear();

            Assert.Throws<ArgumentOutOfRangeException>(() => this.Activate());
        }

        [Fact]
        public void ActivationWithoutBlogWebPartAddsOnlyListWebParts()
        {
            // Only the catalog's item list is emptied; the .webpart file stays in the web's file
            // table.
            this.Web.GetCatalog(SPListTemplateType.WebPartCatalog).Items.Clear();

            this.Activate();

            Assert.Equal(new[] { "Shared Documents", "Personal Documents" }, this.WebParts().Select(part => part.Title));
        }

        [Fact]
        public void DeactivationRevertsThemeAndDeletesFiles()
        {
            this.Activate();

            new MyMastersEventReceiver().FeatureDeactivating(this.Properties);

            Assert.Equal("/my/personal/user/_catalogs/masterpage/v4.master", this.Web.MasterUrl);
            Assert.Equal("/my/personal/user/_catalogs/masterpage/v4.master", this.Web.CustomMasterUrl);
            Assert.False(this.Web.GetFile("_catalogs/masterpage/PersonalSite.master").Exists);
            Assert.Empty(this.Web.Folders["Style Library"].SubFolders);
        }

        [Fact]
        public void DeactivationDeletesStyleFoldersWhenOneIsMissing()
        {
            // SPFolderCollection.Delete throws ArgumentException for an absent name, so
            // deactivation has to cope with a missing folder and still remove the other two.
            this.Web.Folders["Style Library"].SubFolders.Delete("CustomCssFiles");

            new MyMastersEventReceiver().FeatureDeactivating(this.Properties);

            Assert.Empty(this.Web.Folders["Style Library"].SubFolders);
        }
    }
}
