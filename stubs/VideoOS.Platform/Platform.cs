// Stand-in for the VMS SDK (VideoOS.Platform) and the host behind it: written from this project's
// calls, not the SDK. State lives in the data folder named by VMS_DATA (see README).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace VideoOS.Platform
{
    public enum EnvironmentType { Administration, SmartClient }

    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        /// <summary>Set by the host that loads the plug-ins.</summary>
        public EnvironmentType EnvironmentType { get; set; }

        /// <summary>
        /// This stub writes only through System.Diagnostics.Trace, putting ERROR in front of
        /// errors, where the SDK writes to its own log.
        /// </summary>
        public void Log(bool isError, string source, string message)
        {
            Trace.WriteLine((isError ? "ERROR " : "") + source + ": " + message);
        }
    }

    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract string Manufacturer { get; }
        public abstract string VersionString { get; }
        public abstract Image Icon { get; }
        public abstract void Init();
        public virtual void Close() { }
        public virtual ICollection<Admin.TabPlugin> TabPlugins => new List<Admin.TabPlugin>();
        public virtual IEnumerable<Search.SearchAgentPlugin> SearchAgentPlugins => new List<Search.SearchAgentPlugin>();
        public virtual IEnumerable<Search.SearchUserControlsPlugin> SearchUserControlsPlugins => new List<Search.SearchUserControlsPlugin>();
        public virtual System.Collections.ObjectModel.Collection<Client.SettingsPanelPlugin> SettingsPanelPlugins => new System.Collections.ObjectModel.Collection<Client.SettingsPanelPlugin>();
    }

    public static class Kind
    {
        public static readonly Guid Camera = new Guid("6c3e2b2a-1d1f-4f0e-9a49-0c6a4d7c1a01");
        public static readonly Guid Metadata = new Guid("6c3e2b2a-1d1f-4f0e-9a49-0c6a4d7c1a02");
    }

    public enum HasRelated { None, Partial }

    /// <summary>The signed-in user of the VMS an item comes from.</summary>
    public class UserContext
    {
        public IEnumerable<Login.LoginSettings> LoginSettings { get; set; } = new List<Login.LoginSettings>();
    }

    public class ServerId
    {
        public UserContext UserContext { get; set; } = new UserContext();
    }

    public class FQID
    {
        public Guid Kind { get; set; }
        public Guid ObjectId { get; set; }
        public ServerId ServerId { get; set; } = new ServerId();
        public override string ToString() => Kind + "/" + ObjectId;
    }

    public class Item
    {
        public string Name { get; set; }
        public FQID FQID { get; set; } = new FQID();
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        internal List<Guid> RelatedIds = new List<Guid>();

        /// <summary>Partial when the item names related items (see GetRelated).</summary>
        public HasRelated HasRelated => RelatedIds.Count > 0 ? HasRelated.Partial : HasRelated.None;

        /// <summary>The items of the data folder that this item names as related.</summary>
        public List<Item> GetRelated()
        {
            return DataFolder.Items.Elements("Item").Select(FromElement).Where(i => RelatedIds.Contains(i.FQID.ObjectId)).ToList();
        }

        /// <summary>The item as one XML element; the data folder's items.xml holds items in this form.</summary>
        public string Serialize()
        {
            return new XElement("Item", new XAttribute("Id", FQID.ObjectId), new XAttribute("Kind", FQID.Kind), new XAttribute("Name", Name ?? ""),
                Properties.Select(p => new XElement("Property", new XAttribute("Key", p.Key), new XAttribute("Value", p.Value))),
                RelatedIds.Select(id => new XElement("Related", new XAttribute("Id", id)))).ToString();
        }

        public static Item Deserialize(string xml)
        {
            return FromElement(XElement.Parse(xml));
        }

        internal static Item FromElement(XElement e)
        {
            var vms = e.Parent ?? (File.Exists(System.IO.Path.Combine(DataFolder.Path, "items.xml")) ? DataFolder.Items : null);
            var item = new Item
            {
                Name = (string)e.Attribute("Name"),
                FQID = new FQID { ObjectId = (Guid)e.Attribute("Id"), Kind = (Guid)e.Attribute("Kind"), ServerId = new ServerId { UserContext = new UserContext { LoginSettings = DataFolder.SignedIn(vms) } } },
                RelatedIds = e.Elements("Related").Select(r => (Guid)r.Attribute("Id")).ToList()
            };
            foreach (var p in e.Elements("Property"))
                item.Properties[(string)p.Attribute("Key")] = (string)p.Attribute("Value");
            return item;
        }
    }

    public enum ThemeType { Light, Dark }

    public class Theme
    {
        public Color BackgroundColor { get; set; } = Color.White;
        public ThemeType ThemeType { get; set; } = ThemeType.Light;
    }

    /// <summary>The Smart Client's UI: its theme and its UI thread.</summary>
    public class ClientControl
    {
        public static ClientControl Instance { get; } = new ClientControl();

        public Theme Theme { get; } = new Theme();

        public void CallOnUiThread(Action action)
        {
            var application = System.Windows.Application.Current;
            if (application == null)
                action();
            else
                application.Dispatcher.Invoke(action);
        }
    }

    /// <summary>The data folder named by VMS_DATA.</summary>
    internal static class DataFolder
    {
        public static string Path => Environment.GetEnvironmentVariable("VMS_DATA") ?? "vms-data";

        public static XElement Items => XElement.Load(System.IO.Path.Combine(Path, "items.xml"));

        /// <summary>The current user, with no password, signed in to the VMS of items.xml's root (its Server); none without one.</summary>
        public static List<Login.LoginSettings> SignedIn(XElement vms)
        {
            var server = (string)vms?.Attribute("Server");
            var user = Environment.UserName;
            return server == null ? new List<Login.LoginSettings>() : new List<Login.LoginSettings>
            {
                new Login.LoginSettings { Uri = new Uri(server), NetworkCredential = new System.Net.NetworkCredential(user, ""), UserName = user, FullyQualifiedUserName = Environment.UserDomainName + "\\" + user }
            };
        }

        public static Dictionary<string, string> ReadProperties(string name)
        {
            var file = System.IO.Path.Combine(Path, name + ".xml");
            var result = new Dictionary<string, string>();
            if (File.Exists(file))
                foreach (var p in XElement.Load(file).Elements("Property"))
                    result[(string)p.Attribute("Key")] = (string)p.Attribute("Value");
            return result;
        }

        public static void WriteProperties(string name, Dictionary<string, string> properties)
        {
            Directory.CreateDirectory(Path);
            new XElement("Properties", properties.Select(p => new XElement("Property", new XAttribute("Key", p.Key), new XAttribute("Value", p.Value ?? ""))))
                .Save(System.IO.Path.Combine(Path, name + ".xml"));
        }
    }

    /// <summary>Properties a plug-in keeps for an item, stored in the data folder.</summary>
    public class AssociatedProperties
    {
        internal readonly string FileName;

        public AssociatedProperties(Item item, Guid pluginId)
        {
            FileName = "associated-" + item.FQID.ObjectId + "-" + pluginId;
            Properties = DataFolder.ReadProperties(FileName);
        }

        public Dictionary<string, string> Properties { get; }
    }

    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();

        public AssociatedProperties GetAssociatedProperties(Item item, Guid pluginId) => new AssociatedProperties(item, pluginId);

        public void SaveAssociatedProperties(AssociatedProperties properties) => DataFolder.WriteProperties(properties.FileName, properties.Properties);
    }
}
