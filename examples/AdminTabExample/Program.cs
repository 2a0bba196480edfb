// Does the Management Client's part for the camera tab plug-in: loads SelriRex in the
// Administration environment and shows its tabs for one camera of the data folder (VMS_DATA).
// Usage: AdminTabExample.exe [camera name]
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using VideoOS.Platform;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // This is set before the definition is created and initialised, so both already run under
        // the Administration environment type.
        EnvironmentManager.Instance.EnvironmentType = EnvironmentType.Administration;
        var definition = new SelriRex.AdminTabPluginDefinition();
        definition.Init();

        // The data folder comes from VMS_DATA. Without it, the program falls back to a relative
        // vms-data folder in the working directory.
        var items = XElement.Load(Path.Combine(Environment.GetEnvironmentVariable("VMS_DATA") ?? "vms-data", "items.xml"));
        // With no argument, the first camera item is used. Otherwise the first camera whose Name
        // matches the argument exactly is used.
        var element = items.Elements("Item").FirstOrDefault(e => (Guid)e.Attribute("Kind") == Kind.Camera && (args.Length == 0 || (string)e.Attribute("Name") == args[0]));
        if (element == null)
        {
            Console.WriteLine("No such camera in the data folder.");
            return 1;
        }
        var camera = Item.Deserialize(element.ToString());

        var form = new Form { Text = definition.Name + " - " + camera.Name, Width = 560, Height = 420 };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        form.Controls.Add(tabs);
        // Only tab plug-ins registered for the camera's kind are offered. Each one is initialised
        // before it is asked whether it shows for this camera.
        foreach (var tabPlugin in definition.TabPlugins.Where(t => t.AssociatedKind == camera.FQID.Kind))
        {
            tabPlugin.Init();
            if (!tabPlugin.IsVisible(camera))
            {
                Console.WriteLine("Camera " + camera.Name + " gets no " + tabPlugin.Name + " tab: its ProductID lacks IXDALIN.");
                continue;
            }
            var control = tabPlugin.GenerateUserControl(camera);
            // This records whether the user edited anything on this tab, so closing the form saves
            // only tabs that changed.
            var changed = false;
            control.ConfigurationChangedByUser += (s, e) => changed = true;
            control.Dock = DockStyle.Fill;
            var page = new TabPage(tabPlugin.Name);
            page.Controls.Add(control);
            tabs.TabPages.Add(page);
            control.Init();
            // Each visible tab adds its own closing handler. When the form closes, every changed
            // tab is validated and saved, and every tab is then closed, in the order the tabs were
            // added.
            form.FormClosing += (s, e) =>
            {
                if (changed)
                    Console.WriteLine(control.ValidateAndSave() ? "Saved." : "Not saved.");
                control.Close();
            };
        }
        // When no tab is visible, the form is never shown and the program still ends with 0.
        if (tabs.TabPages.Count == 0)
            return 0;
        // This blocks until the form closes. The closing handlers have run by then, so the
        // definition is closed after every control.
        Application.Run(form);
        definition.Close();
        return 0;
    }
}
