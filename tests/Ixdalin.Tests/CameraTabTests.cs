/*
 * Tests the admin tab that AdminTabPluginDefinition offers for cameras. They check that the tab
 * appears only for the cameras it accepts and only in the Administration environment. They also
 * check that its enable check box survives a save and reload through the associated properties
 * that Configuration keeps. EnvironmentManager.Instance and Configuration.Instance are single
 * shared instances, and the stored properties outlive each test, so the tests depend on the order
 * in which they set and save things.
 */
using System.Linq;
using System.Windows.Forms;
using SelriRex;
using SelriRex.Admin;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using Xunit;

namespace Ixdalin.Tests
{
    public class CameraTabTests
    {
        /// <summary>
        /// Sets the shared environment before Init, because what TabPlugins holds depends on it, as
        /// the SmartClient case below expects. SingleOrDefault gives null when there is no tab and
        /// throws when there is more than one.
        /// </summary>
        static TabPlugin LoadTab(EnvironmentType environment)
        {
            EnvironmentManager.Instance.EnvironmentType = environment;
            var definition = new AdminTabPluginDefinition();
            definition.Init();
            return definition.TabPlugins.SingleOrDefault();
        }

        /// <summary>
        /// Single throws unless the control holds exactly one GroupBox containing exactly one
        /// CheckBox, so a layout change fails here first.
        /// </summary>
        static CheckBox EnableBox(Control control) => control.Controls.OfType<GroupBox>().Single().Controls.OfType<CheckBox>().Single();

        [Fact]
        public void EnableFlagIsStoredAndShownByTheNextTab()
        {
            var camera = TestData.Camera;
            var tab = LoadTab(EnvironmentType.Administration);
            Assert.Equal(SolreNia.IxdalinCommons.AdminTabPluginTabPlugin, tab.Id);
            Assert.True(tab.IsVisible(camera));
            Assert.Equal(16, tab.Icon.Width);

            var control = tab.GenerateUserControl(camera);
            // Init must load the stored flag without raising ConfigurationChangedByUser, while
            // setting Checked afterwards must raise it exactly once.
            var changed = 0;
            control.ConfigurationChangedByUser += (s, e) => changed++;
            control.Init();
            Assert.False(EnableBox(control).Checked);
            Assert.Equal(0, changed);
            EnableBox(control).Checked = true;
            Assert.Equal(1, changed);
            Assert.True(control.ValidateAndSave());

            var next = tab.GenerateUserControl(camera);
            next.Init();
            Assert.True(EnableBox(next).Checked);
            Assert.Equal("True", tab.GetConfigurationReportProperties(camera)["EnableFS"]);
            // Saving False leaves the stored flag unchecked again, which the Assert.False after
            // the first Init expects on the next run.
            EnableBox(next).Checked = false;
            next.ValidateAndSave();
            Assert.Equal("False", Configuration.Instance.GetAssociatedProperties(camera, tab.Id).Properties["EnableFS"]);
        }

        [Fact]
        public void TabIsOfferedOnlyForIxdalinCamerasInTheAdministration()
        {
            Assert.False(LoadTab(EnvironmentType.Administration).IsVisible(TestData.PlainCamera));
            Assert.False(LoadTab(EnvironmentType.Administration).IsVisible(new Item()));
            Assert.Null(LoadTab(EnvironmentType.SmartClient));
        }
    }
}
