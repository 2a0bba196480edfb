using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using VideoOS.Platform;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.Tests
{
    /// <summary>A data folder of the tests' own, named by VMS_DATA for the whole test run.</summary>
    static class TestData
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ixdalin-tests-" + Guid.NewGuid().ToString("N"));
        public const string Server = "http://localhost/";
        public static readonly Guid CameraId = Guid.NewGuid(), PlainCameraId = Guid.NewGuid(), MetadataId = Guid.NewGuid();

        static TestData()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "items.xml"), $@"<Vms Server=""{Server}"">
  <Item Id=""{CameraId}"" Kind=""{Kind.Camera}"" Name=""Entrance""><Property Key=""ProductID"" Value=""ixdalin dinion"" /><Related Id=""{MetadataId}"" /></Item>
  <Item Id=""{PlainCameraId}"" Kind=""{Kind.Camera}"" Name=""Parking""><Property Key=""ProductID"" Value=""Generic"" /></Item>
  <Item Id=""{MetadataId}"" Kind=""{Kind.Metadata}"" Name=""Entrance metadata"" />
</Vms>");
            Environment.SetEnvironmentVariable("VMS_DATA", Folder);
        }

        /// <summary>Waits up to ten seconds for a condition that another thread or process makes true.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
            return condition();
        }

        /// <summary>An item as the data folder holds it, with its relations.</summary>
        public static Item FromData(Guid id) => Item.Deserialize(XElement.Load(Path.Combine(Folder, "items.xml")).Elements().Single(e => (Guid)e.Attribute("Id") == id).ToString());

        public static Item Camera => FromData(CameraId);

        public static Item PlainCamera => FromData(PlainCameraId);
    }
}
