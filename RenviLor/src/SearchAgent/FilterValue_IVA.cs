/*
 * Holds the state of one IVA filter value: a trigger flag, the display text, the per-camera search
 * entries and a shared StatusContainer, with a text form for saving and restoring it. Setting
 * Value to true counts the cameras queued for search and raises the change event. A disabled value
 * replaces that path with a fixed message. Serialize writes a rootless element fragment that
 * Deserialize reads back, rebuilding each camera entry from its MSItem element and filling it from
 * the elements that follow. Events let subscribers react to display updates, stop requests and
 * search cancellations.
 */
using SolleFen.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml;
using VideoOS.Platform;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterValues;

namespace RenviLor.SearchAgent
{
    public class FilterValue_IVA : FilterValueBase
    {
        #region Private Fields

        private bool _trigger = false;

        #endregion

        bool _isDisabled = false;
        /// <summary>
        /// Only true does real work: the setter counts cameras whose IvaSearch.InSearchQueue is
        /// set, writes the count text and raises the change event. Setting false just stores the
        /// flag. A disabled value keeps its flag and shows only the one-agent text.
        /// </summary>
        public bool Value
        {
            get { return _trigger; }
            internal set
            {
                if (!IsDisabled)
                {
                    int iNofActiveAgents = 0;
                    _trigger = value;
                    if (_trigger)
                    {
                        if(AvailableCameras.Count > 0)
                        {
                            foreach (SearchToupleContainer toup in AvailableCameras.Values)
                            {
                                if (toup.IvaSearch.InSearchQueue)
                                {
                                    iNofActiveAgents++;
                                }
                            }
                        }
                    // The plural is used only above one. 0 gives "0 camera selected", 1 gives "1
                    // camera selected" and 3 gives "3 cameras selected".
                    DisplayValue = $"{iNofActiveAgents} camera{(iNofActiveAgents > 1 ? "s" : "")} selected";
                    FireChangedEvent();
                    }
                }
                else
                {
                    DisplayValue = "Only 1 Agent supported.";
                }
            }
        }

        public string DisplayValue { get; private set; }

        public bool IsDisabled
        {
            get { return _isDisabled; }
            // Either assignment, true or false, overwrites DisplayValue with the one-agent text.
            // Clearing the flag does not bring back the camera count.
            set
            {
                DisplayValue = "Only 1 Agent supported.";
                _isDisabled = value;
            }
        }
        public string Status
        {
            get; set;
        }

        internal event Action Updated;

        /// <summary>
        /// Keyed by camera item. Value counts these entries, Serialize writes each one, and
        /// Deserialize clears and rebuilds the whole map.
        /// </summary>
        public Dictionary<Item, SearchToupleContainer> AvailableCameras { get; internal set; }

        /// <summary>
        /// Marks the scope as changed, replaces the display text and raises Updated synchronously
        /// on the calling thread.
        /// </summary>
        public void UpdateFilter(string displayValue)
        {
            ScopeChanged = true;
            DisplayValue = displayValue;
            Updated?.Invoke();
        }

        public StatusContainer StatusContainer { get; set; }

        /// <summary>
        /// Serialize writes this as bool text, and a null value writes an empty element.
        /// </summary>
        public bool? UseSingleConfig { get; internal set; }

        /// <summary>
        /// Written as Base64 only when non-null. Deserialize replaces it only when the element is
        /// present, so an absent element leaves the current bytes.
        /// </summary>
        public byte[] SingleConfig { get; internal set; }

        /// <summary>
        /// UpdateFilter sets this to true, and nothing in this class sets it back to false.
        /// </summary>
        public bool ScopeChanged { get; internal set; }

        public bool ServicesRunning { get; internal set; }

        /// <summary>
        /// A new value starts with no cameras, a fresh StatusContainer, both flags false and the
        /// trigger off.
        /// </summary>
        public FilterValue_IVA()
		{
			DisplayValue = "0 Cameras selected";
			Status = "Initialized";
            AvailableCameras = new Dictionary<Item, SearchToupleContainer>();
            StatusContainer = new StatusContainer();
            UseSingleConfig = false;
            ServicesRunning = false;
        }

		~FilterValue_IVA()
		{

        }

        public event Action StopEvent;

        public void FireStopRequest()
        {
            // Needs a running WPF Application. StopEvent is queued to its UI thread and this
            // returns at once; without a subscriber nothing is queued.
            if (StopEvent != null)
            {
                Application.Current.Dispatcher.BeginInvoke(StopEvent, null);
            }
        }

        /// <summary>
        /// Returns the current DisplayValue, so this text follows the camera count or the one-agent
        /// message.
        /// </summary>
        public override string FallbackDisplayValue()
		{
			return DisplayValue;
		}

		/// <summary>
		/// Writes a rootless fragment of sibling elements, which Deserialize reads with
		/// ConformanceLevel.Fragment. Item and MetaItem text is UTF-16 encoded then Base64, so it
		/// cannot break the markup. Status is written with its markup characters escaped. Each
		/// camera's SearchConfig must be non-null for Convert.ToBase64String.
		/// </summary>
		public override string Serialize()
		{
			string s = "<Name>IXDALIN-IVA-FILTER1</Name>";
			s = s + "<Status>" + System.Security.SecurityElement.Escape(Status) + "</Status>";
            // A bool? prints True or False, which Convert.ToBoolean parses back. Null prints
            // nothing.
            s = s + "<UseSingleConfig>" + UseSingleConfig + "</UseSingleConfig>";
            if(SingleConfig != null) {
                s = s + "<SingleConfig>" + Convert.ToBase64String(SingleConfig) + "</SingleConfig>";
            }
            // Add Available cameras
            s += "<AvailableCameras>";
            // For each camera the MSItem element comes first. Deserialize attaches MSItemMeta,
            // IsActive, IsEnabled, Config and InSearchQueue to the most recent MSItem, so this
            // order must stay.
            foreach(KeyValuePair<Item, SearchToupleContainer> cam in AvailableCameras)
            {
                var itemBytes = System.Text.Encoding.Unicode.GetBytes(cam.Key.Serialize());
                s += "<MSItem>" + Convert.ToBase64String(itemBytes) + "</MSItem>";
                var itemMeta = System.Text.Encoding.Unicode.GetBytes(cam.Value.MetaItem);
                s += "<MSItemMeta>" + Convert.ToBase64String(itemMeta) + "</MSItemMeta>";
                s += "<IsActive>" + cam.Value.IsActive.ToString() + "</IsActive>";
                s += "<IsEnabled>" + cam.Value.IsEnabled.ToString() + "</IsEnabled>"; 
                
                s += "<Search>";

                // Config sits inside a Search element. Deserialize reads the camera subtree flat
                // and matches element names at any depth, so this wrapper only groups the text.
                s += "<Config>" + Convert.ToBase64String(cam.Value.IvaSearch.SearchConfig) + "</Config>";
                s += "<InSearchQueue>" + cam.Value.IvaSearch.InSearchQueue.ToString() + "</InSearchQueue>";

                s += "</Search>";
            }
            s += "</AvailableCameras>";
            return s;
		}

		/// <summary>
		/// Returns false on a Name other than IXDALIN-IVA-FILTER1 or on any parse error, and fields
		/// read before the failure keep their new values. Elements may come in any order, and a
		/// missing Name element is accepted.
		/// </summary>
		public override bool Deserialize(string data)
		{
            System.Xml.XmlReaderSettings readerSettings = new System.Xml.XmlReaderSettings();
            readerSettings.ConformanceLevel = System.Xml.ConformanceLevel.Fragment;
            readerSettings.IgnoreWhitespace = true;
            readerSettings.IgnoreComments = true;
            var reader = System.Xml.XmlReader.Create(new StringReader(data), readerSettings);

            try
            {
                Item key = null;
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "Name":
                                // Read moves from the start tag onto its text node. For an empty
                                // element it lands on the end tag instead, whose Value is empty.
                                reader.Read();
                                if (reader.Value != "IXDALIN-IVA-FILTER1")
                                    return false;
                                break;
                            case "Status":
                                reader.Read();
                                Status = reader.Value;
                                break;
                            case "UseSingleConfig":
                                reader.Read();
                                // Empty or non-boolean text throws FormatException, which the
                                // catch turns into a false result.
                                UseSingleConfig = Convert.ToBoolean(reader.Value);
                                break;
                            case "SingleConfig":
                                reader.Read();
                                SingleConfig = Convert.FromBase64String(reader.Value);
                                break;
                            case "AvailableCameras":
                                // The map is emptied before the camera elements are read, so
                                // cameras that are not in the data are dropped.
                                AvailableCameras.Clear();  
                                // ReadSubtree limits the inner loop to the AvailableCameras
                                // element. Disposing it leaves the outer reader on that element's
                                // end tag, so the outer loop resumes after it.
                                using (XmlReader cameraReader = reader.ReadSubtree())
                                {
                                    while (cameraReader.Read())
                                    {
                                        if (cameraReader.IsStartElement())
                                        {
                                            switch (cameraReader.Name)
                                            {
                                                case "MSItem":
                                                    cameraReader.Read();
                                                    var itemBytes = Convert.FromBase64String(cameraReader.Value);
                                                    var valueItemDecoded = Encoding.Unicode.GetString(itemBytes);
                                                    var item = Item.Deserialize(valueItemDecoded);
                                                    // Each MSItem starts a fresh entry with new config
                                                    // objects, no cancellation and an empty meta string,
                                                    // and the elements that follow fill it in. A key
                                                    // equal to an earlier one replaces that entry.
                                                    AvailableCameras[item] = new SearchToupleContainer(new SearchHandlerConfig(System.Threading.CancellationToken.None), new SearchHandlerIVA(System.Threading.CancellationToken.None), true, "");
                                                    key = item;
                                                    break;
                                                case "MSItemMeta":
                                                    cameraReader.Read();
                                                    var itemMetaBytes = Convert.FromBase64String(cameraReader.Value);
                                                    var valueItemMetaDecoded = Encoding.Unicode.GetString(itemMetaBytes);
                                                    // Elements that come before the first MSItem have no
                                                    // entry to update and are ignored.
                                                    if (key != null)
                                                    {
                                                        AvailableCameras[key].MetaItem = valueItemMetaDecoded;
                                                    }
                                                    break;
                                                case "IsActive":
                                                    cameraReader.Read();
                                                    if (key != null)
                                                    {
                                                        AvailableCameras[key].IsActive = Convert.ToBoolean(cameraReader.Value);
                                                    }
                                                    break;
                                                case "IsEnabled":
                                                    cameraReader.Read();
                                                    if (key != null)
                                                    {
                                                        AvailableCameras[key].IsEnabled = Convert.ToBoolean(cameraReader.Value);
                                                    }
                                                    break;
                                                case "Config":
                                                    cameraReader.Read();
                                                    if(key != null)
                                                    {
                                                        AvailableCameras[key].IvaSearch.SearchConfig = Convert.FromBase64String(cameraReader.Value);
                                                    }
                                                    break;
                                                case "InSearchQueue":
                                                    cameraReader.Read();
                                                    if (key != null)
                                                    {
                                                        AvailableCameras[key].IvaSearch.InSearchQueue = Convert.ToBoolean(cameraReader.Value);
                                                    }
                                                    break;
                                                    default:
                                                    break;
                                            }
                                        }
                                    }                                    
                                }
                                break;
                            default:
                                // An unknown element is skipped by one extra read, which moves
                                // onto its content.
                                reader.Read();
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        public event Action<ulong> CancelSearchRequest;
        /// <summary>
        /// Raises CancelSearchRequest synchronously and discards any exception a handler throws, so
        /// the caller never sees a handler failure. Handlers after one that throws are not run.
        /// </summary>
        internal void CancelSearchRequested(ulong transactionId)
        {
            try
            {
                CancelSearchRequest?.Invoke(transactionId);
            }
            catch (Exception)
            {

            }
        }
    }
}
