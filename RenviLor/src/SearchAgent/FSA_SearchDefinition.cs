/*
 * Adds a metadata-based search to the VideoOS search framework. The first live instance checks the
 * signatures of two helper executables in the plugin folder, launches them, and connects an
 * FSSClientWrapper to them. Later instances start nothing, so they cannot search. Changes to scope
 * and filters keep the IVA filter value's camera table in step with the selected items. Search
 * picks the queued cameras that have a usable metadata range and starts one asynchronous search
 * per camera. It then blocks in ExecuteSearch until every camera has finished, an error cancels
 * the search, or ten seconds pass with no notification. Notifications are matched back to cameras
 * by transaction ID through _selectedCameras.
 */
namespace RenviLor.SearchAgent
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;

    using TorviRix;

    using SolleFen.Core;

    using FSS;

    using RenviLor.Client;

    using VideoOS.Platform;
    using VideoOS.Platform.Admin;
    using VideoOS.Platform.Login;
    using VideoOS.Platform.Search;
    using VideoOS.Platform.Search.Errors;
    using VideoOS.Platform.Search.FilterValues;

    /// <summary>
    /// A search definition that owns the helper processes when it is the first instance. It routes
    /// notifications from the FSS client back to the platform as results, errors and per-camera
    /// progress.
    /// </summary>
    public class FSA_SearchDefinition : SearchDefinition
    {
        private FSSClientWrapper _fssClientWrapper;

        private Guid _myCurrentGuid;

        private const string _authenticationTokenMessageId = "Ixdalin.FSA.AuthenticationToken";

        /// <summary>
        /// Set true only by Search once the per-camera searches are being launched. It is cleared
        /// by a cancel with tID 0, by the last finished notification, or by any criteria change.
        /// ExecuteSearch polls it to know when to stop waiting.
        /// </summary>
        private bool _searchIsOngoing;

        /// <summary>
        /// Counts finished notifications in the current search. When it equals
        /// _selectedCameras.Count, the search is marked complete.
        /// </summary>
        public int NofFinishedCams { get; private set; }

        /// <summary>
        /// Counts live instances. Only the instance that raises it to 1 kills stale helpers, checks
        /// signatures, starts the backend and creates the client wrapper. Close lowers it so that a
        /// later instance can take that role.
        /// </summary>
        internal static int InstanceCount { get; private set; }

        /// <summary>
        /// Stamped by every result and status notification and by Search after launching.
        /// ExecuteSearch measures its timeout from this value.
        /// </summary>
        public DateTime UpdateTime { get; private set; }

        /// <summary>
        /// Kills a process tree depth-first. Child processes are found through the WMI
        /// Win32_Process ParentProcessID query and killed recursively before the parent, so none is
        /// left orphaned. An ArgumentException from GetProcessById means the process is already
        /// gone and is ignored.
        /// </summary>
        public void KillProcessAndChildren(int pid) 
        {
            // Process ID 0 ends the recursion here and is never queried or killed.
            if (pid == 0)
            {
                return;
            }
            System.Management.ManagementObjectSearcher searchProcess =
                new System.Management.ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
            System.Management.ManagementObjectCollection processCollection = searchProcess.Get();
            foreach (System.Management.ManagementObject managementObject in processCollection)
            {
                this.KillProcessAndChildren(Convert.ToInt32(managementObject["ProcessID"]));
            }
            try
            {
                System.Diagnostics.Process proc = System.Diagnostics.Process.GetProcessById(pid);
                proc.Kill();
            }
            catch (ArgumentException)
            {

            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SIPClientData;
            public int UIChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr FileInfo;
            public int StateAction;
            public IntPtr StateData;
            public IntPtr URLReference;
            public int ProvFlags;
            public int UIContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        /// <summary>
        /// Verifies the file's Authenticode signature and certificate chain (generic verify
        /// action, no UI), so a file whose content no longer matches its signature is refused.
        /// </summary>
        private static bool HasValidSignature(string path)
        {
            // The struct size is measured from the managed layout, which marshals to the size the
            // native API expects.
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { StructSize = Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };
            // The file info must live in unmanaged memory because WinTrustData only holds a
            // pointer to it.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(fileInfo.StructSize);
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                WinTrustData data = new WinTrustData { StructSize = Marshal.SizeOf(typeof(WinTrustData)), UIChoice = 2, UnionChoice = 1, FileInfo = fileInfoPtr };
                // Only a return value of 0 counts as valid. Any error or trust failure code gives
                // false.
                return WinVerifyTrust(new IntPtr(-1), new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the FilePath string before the
                // block itself is freed.
                Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        /// <summary>
        /// Start settings and handles for the two helper executables. The settings are built only
        /// by the first instance's constructor. The handles are set by StartSearchProcesses and
        /// released in Close or after a failed start.
        /// </summary>
        private System.Diagnostics.ProcessStartInfo _vcdssProcessInfo;

        private System.Diagnostics.Process _vcdssProcess;

        private System.Diagnostics.ProcessStartInfo _fssProcessInfo;

        private System.Diagnostics.Process _fssProcess;

        /// <summary>
        /// Seconds without a notification, measured against UpdateTime, after which ExecuteSearch
        /// cancels the search.
        /// </summary>
        private readonly int TIMEOUTVALUE = 10;

        /// <summary>
        /// Maps each camera in the current search to its handler. It is rebuilt at the start of
        /// every Search and read by the notification callbacks to resolve a transaction ID to a
        /// camera, always under a lock on the dictionary itself.
        /// </summary>
        private Dictionary<Item, SearchHandlerIVA> _selectedCameras = new Dictionary<Item, SearchHandlerIVA>();

        /// <summary>
        /// Shared by all instances and used as the key for looking up this search's filter values
        /// in SearchCriteria.
        /// </summary>
        internal static readonly FSA_SearchFilter_IVA IVASearchFilter = new FSA_SearchFilter_IVA();

        internal static readonly FSA_SearchFilter_Rule ResultsRuleFilter = new FSA_SearchFilter_Rule();

        private string _serverString = "localhost";

        private int _serverPort = 5678;

        private string _proxyString = "127.0.0.1";

        private int _proxyPort = 3554;
        /// <summary>
        /// The session whose results and errors are being reported. It stays Guid.Empty until the
        /// first Search.
        /// </summary>
        private Guid _activeSessionId = Guid.Empty;

        public FSA_SearchDefinition(Client.DorreViaPanelPlugin settingsPanelPlugin, SearchScope searchScope)
            : base(searchScope)
        {
            // The count rises before anything else, so the checks below and in Init can see
            // whether this instance is the first.
            FSA_SearchDefinition.InstanceCount++;
            this.SearchCriteria.Changed += new EventHandler<SearchCriteriaChangedEventArgs>(this.OnSearchCriteriaChanged);
            settingsPanelPlugin.Init();
            // The connection settings are read for every instance, even those that return early
            // below.
            this._serverString = settingsPanelPlugin.FSSServerAddress;
            this._serverPort = settingsPanelPlugin.FSSPort;
            this._proxyString = settingsPanelPlugin.RTSPProxy;
            this._proxyPort = settingsPanelPlugin.RTSPProxyPort;
            // Later instances stop here and leave the process start settings null. They must not
            // reach StartSearchProcesses.
            if (FSA_SearchDefinition.InstanceCount > 1) return;

            /* Killing possibly hanging processes */
            System.Diagnostics.Process[] runningProcesses = System.Diagnostics.Process.GetProcessesByName("fss");
            
            // Helpers left over from an earlier run are killed with their child processes before
            // new ones are started.
            foreach (System.Diagnostics.Process proc in runningProcesses)
            {
                this.KillProcessAndChildren(proc.Id);
            }
            System.Diagnostics.Process[] Processes = System.Diagnostics.Process.GetProcessesByName("vcdssms");
            foreach (System.Diagnostics.Process proc in Processes)
            {
                this.KillProcessAndChildren(proc.Id);
            }
            
            

            this._vcdssProcessInfo = new System.Diagnostics.ProcessStartInfo();
            this._fssProcessInfo = new System.Diagnostics.ProcessStartInfo();
            this._vcdssProcessInfo.FileName = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\_Ixdalin_FSS_Bin\\vcdssms.exe";
            this._fssProcessInfo.FileName = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\_Ixdalin_FSS_Bin\\fss.exe";
            bool goGO = false;
            // Shell execution has to be off for stdin to be redirected. The redirected
            // StandardInput carries the guid-prefixed control lines written by Search,
            // ExecuteSearch and Close.
            this._vcdssProcessInfo.UseShellExecute = false;
            this._vcdssProcessInfo.RedirectStandardInput = true;
            if (this._vcdssProcess != null)
            {
                this._vcdssProcess.Exited += new EventHandler(this.OnProcessExited);
            }

            this._fssProcessInfo.UseShellExecute = false;
            this._fssProcessInfo.RedirectStandardInput = true;
            if (this._fssProcess != null)
            {
                this._fssProcess.Exited += new EventHandler(this.OnProcessExited);
            }

            this._vcdssProcessInfo.CreateNoWindow = true;
            this._fssProcessInfo.CreateNoWindow = true;
            // Check Signatures!
            string pluginDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The paths checked here match the FileName values set above, so the files that are
            // checked are the files that get started.
            string vcdssCrtPath = pluginDir + "\\_Ixdalin_FSS_Bin\\vcdssms.exe";
            string fssCrtPath = pluginDir + "\\_Ixdalin_FSS_Bin\\fss.exe";
            string dllCrtPath = pluginDir + "\\RenviLor.dll";
            try
            {
                // CreateFromSignedFile throws on an unsigned file. The catch below turns that into
                // a failed check.
                X509Certificate pluginCert = X509Certificate.CreateFromSignedFile(dllCrtPath);
                X509Certificate vcdssCrt = X509Certificate.CreateFromSignedFile(vcdssCrtPath);
                X509Certificate fssCrt = X509Certificate.CreateFromSignedFile(fssCrtPath);
                // All three files must pass WinVerifyTrust, and both helpers must carry the same
                // certificate Subject and Issuer as the plugin DLL.
                if (HasValidSignature(dllCrtPath) && HasValidSignature(vcdssCrtPath) && HasValidSignature(fssCrtPath) &&
                    pluginCert.Subject == fssCrt.Subject && pluginCert.Issuer == fssCrt.Issuer && pluginCert.Subject == vcdssCrt.Subject && pluginCert.Issuer == vcdssCrt.Issuer)
                {
                    goGO = true;
                }
            }
            catch (Exception)
            {
                goGO = false;
            }
            if (!goGO)
            {
                System.Windows.Forms.MessageBox.Show("Untrusted service detected. Your installation seems to be tampered.", "Signature error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                // The value "void" marks the helpers as blocked. StartSearchProcesses tests for it
                // and then launches nothing.
                this._vcdssProcessInfo.FileName = "void";
                this._fssProcessInfo.FileName = "void";
            }

        }

        /// <summary>
        /// Only logs which helper exited. Deliberate stops go through EndProcess, which first
        /// removes this handler.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            System.Diagnostics.Process proc = sender as System.Diagnostics.Process;
            string objName = "Unknown";
            if (proc != null)
            {
                objName = proc.ProcessName;
            }
            Loging.SendLog(true, "Process " + objName + " quit unexpectedly.", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
        }

        /// <summary>
        /// Ends a backend process on purpose: its exit is not logged as unexpected.
        /// </summary>
        private void EndProcess(System.Diagnostics.Process proc)
        {
            // Removing the handler first keeps a deliberate kill from being logged as unexpected.
            // Kill is skipped when the process has already exited.
            proc.Exited -= new EventHandler(this.OnProcessExited);
            if (!proc.HasExited)
            {
                proc.Kill();
            }
        }

        public override void Init()
        {
            // The instance that owns the backend gets a fresh guid, starts the helpers, and
            // connects the wrapper to the local FSS port and the RTSP proxy.
            if (FSA_SearchDefinition.InstanceCount == 1)
            {
                this._myCurrentGuid = Guid.NewGuid();
                this.StartSearchProcesses();
                this._fssClientWrapper = new FSSClientWrapper("localhost:" + this._serverPort, _proxyString + ":" + _proxyPort, false);
                this._fssClientWrapper.RaiseError += new Action<string, string>(this.OnFSSError);
            }
            else
            {
                // A later instance only goes on to base.Init when an IVA filter value already
                // exists. Without one it returns before base.Init.
                FilterValue_IVA filter = (FilterValue_IVA)this.SearchCriteria.GetFilterValues(FSA_SearchDefinition.IVASearchFilter).FirstOrDefault();
                if (filter == null)
                {
                    /* prevent second Search tile from starting new searches */
                    return;
                }
            }
            base.Init();
        }

        private void StartSearchProcesses()
        {
            try
            {
                // If the signature check failed, no process is started, and Search later reports
                // that the backend did not start.
                if (this._vcdssProcessInfo.FileName == "void" || this._fssProcessInfo.FileName == "void")
                {
                    return;
                }
                // Credentials come from the first scope item's server login. With no scope items,
                // neither helper is started.
                if (this.SearchScope.Items.Any())
                {
                    LoginSettings userlogin = this.SearchScope.Items.First().FQID.ServerId.UserContext.LoginSettings.FirstOrDefault();
                    // FSS is started before vcdssms. If building the vcdssms arguments fails, the
                    // catch below kills the FSS process it has already started.
                    this._fssProcessInfo.Arguments = "-f ";
                    this._fssProcess = System.Diagnostics.Process.Start(this._fssProcessInfo);
                    this._fssProcess.EnableRaisingEvents = true;
                    this._fssProcess.Exited += new EventHandler(this.OnProcessExited);
                    this._vcdssProcessInfo.Arguments = "-f ";
                    // User and password options are added only for a non-empty password. Otherwise
                    // vcdssms gets only -f, -l and -x.
                    if (userlogin.NetworkCredential.Password != "")
                    {
                        if (userlogin.IsBasicUser)
                        {
                            this._vcdssProcessInfo.Arguments += " -b ";
                            // Names are passed base64 of UTF-8 so that spaces or quotes survive
                            // the command line. For example, the name "ab" becomes "-u YWI=".
                            this._vcdssProcessInfo.Arguments += " -u " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userlogin.UserName));
                        }
                        else
                        {
                            // A non-basic user is identified by the fully qualified name when it
                            // is present, and by the network credential's user name otherwise.
                            if (userlogin.FullyQualifiedUserName.Length > 0)
                            {
                                this._vcdssProcessInfo.Arguments += " -u " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userlogin.FullyQualifiedUserName));
                            }
                            else
                            {
                                this._vcdssProcessInfo.Arguments += " -u " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userlogin.NetworkCredential.UserName));
                            }
                        }
                        if (userlogin.NetworkCredential.Password.Length > 0)
                        {
                            // The password is encrypted with a symmetric configuration built from
                            // this instance's _myCurrentGuid and
                            // FSA_PluginDefinition.DorreViaKind. The same guid goes to vcdssms
                            // through -x.
                            VideoOS.Platform.License.CryptoHelper ch = new VideoOS.Platform.License.CryptoHelper(
                    VideoOS.Platform.License.CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(
                         VideoOS.Platform.License.EncryptionAlgorithm.Triplesec,
                         this._myCurrentGuid.ToByteArray(),
                         FSA_PluginDefinition.DorreViaKind.ToByteArray(),
                         VideoOS.Platform.License.CompressionType.Default));
                            this._vcdssProcessInfo.Arguments += " -p " + System.Convert.ToBase64String(ch.EncryptStringData(userlogin.NetworkCredential.Password));
                        }
                    }
                    this._vcdssProcessInfo.Arguments += " -l " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userlogin.Uri.OriginalString));
                    // The -x guid is also the prefix of every line later written to this process's
                    // stdin.
                    this._vcdssProcessInfo.Arguments += " -x " + this._myCurrentGuid.ToString();

                    this._vcdssProcess = System.Diagnostics.Process.Start(this._vcdssProcessInfo);
                    // EnableRaisingEvents is required for Exited to fire, so that OnProcessExited
                    // can log an unexpected exit.
                    this._vcdssProcess.EnableRaisingEvents = true;
                    this._vcdssProcess.Exited += new EventHandler(this.OnProcessExited);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null login from FirstOrDefault, ends up here. Both
                // handles are nulled so that Search can see the backend is missing.
                Loging.SendLog(true, "Search backend not started: " + ex.Message, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                if (this._vcdssProcess != null)
                {
                    this._vcdssProcess.Dispose();
                    this._vcdssProcess = null;
                }
                if (this._fssProcess != null)
                {
                    this.EndProcess(this._fssProcess);
                    this._fssProcess.Dispose();
                    this._fssProcess = null;
                }
            }
        }

        /// <summary>
        /// Raised by the IVA filter value to cancel a single transaction. A nonzero tID leaves
        /// _searchIsOngoing unchanged.
        /// </summary>
        private void OnSearchCancellation(ulong tID)
        {
            this.CancelCurrentSearch(tID);
        }

        /// <summary>
        /// Every criteria change cancels or ends the current search flag. The cases differ in how
        /// the camera table and the inline summary are refreshed.
        /// </summary>
        private void OnSearchCriteriaChanged(object sender, SearchCriteriaChangedEventArgs e)
        {
            switch (e.ChangeType)
            {
                // Removing the IVA filter clears its whole camera table. Removing any other filter
                // only adds newly scoped cameras, keeping those already present, and refreshes the
                // summary.
                case SearchCriteriaChangeType.Removed:
                    this.CancelCurrentSearch();
                    if (e.SearchFilter.GetType() == typeof(FSA_SearchFilter_IVA))
                        this.ClearFilter();
                    else
                    {
                        this.UpdateListOfActiveCameras(true);
                        this.UpdateInlineFilter();
                    }
                    break;
                case SearchCriteriaChangeType.Added:
                    // Only this plugin's own rule or IVA filters trigger a resync on Add. Filters
                    // from elsewhere are ignored.
                    if (e.SearchFilter.GetType() == typeof(FSA_SearchFilter_Rule) || e.SearchFilter.GetType() == typeof(FSA_SearchFilter_IVA))
                    {
                        this.CancelCurrentSearch();
                        this.UpdateListOfActiveCameras();
                    }
                    break;
                // Set is the only case that also removes cameras no longer in the scope.
                case SearchCriteriaChangeType.Set:
                    this.CancelCurrentSearch();
                    this.UpdateListOfActiveCameras();
                    this.UpdateInlineFilter();
                    break;
                case SearchCriteriaChangeType.Initial:
                    if (e.SearchFilter.GetType() == typeof(FSA_SearchFilter_IVA))
                    {
                        FilterValue_IVA ivaFilter = (FilterValue_IVA)this.SearchCriteria.GetFilterValues(FSA_SearchDefinition.IVASearchFilter).FirstOrDefault();
                        if (ivaFilter != null)
                        {
                            // In a later instance the IVA filter is disabled, because that
                            // instance has no backend to search with.
                            if (FSA_SearchDefinition.InstanceCount > 1)
                            {
                                ivaFilter.IsDisabled = true;
                            }
                        }
                        this.UpdateListOfActiveCameras(true);
                    }
                    else
                        this.UpdateInlineFilter();
                    break;
            }
            // Runs after every case, so ExecuteSearch will leave its wait loop even when
            // CancelCurrentSearch returned early.
            this._searchIsOngoing = false;
        }

        /// <summary>
        /// Counts the cameras queued for search and writes a summary into the filter. One gives "1
        /// Camera selected", three give "3 Cameras selected", and zero leaves the text unchanged.
        /// </summary>
        private void UpdateInlineFilter()
        {
            FilterValue_IVA ivaFilter = (FilterValue_IVA)this.SearchCriteria.GetFilterValues(FSA_SearchDefinition.IVASearchFilter).FirstOrDefault();
            if (ivaFilter != null)
            {
                int nofHandler = 0;
                foreach (SearchToupleContainer cameraContainer in ivaFilter.AvailableCameras.Values)
                {
                    if (cameraContainer.IvaSearch.InSearchQueue)
                    {
                        nofHandler++;
                    }
                }
                
                string appendix = "";
                if (nofHandler != 1)
                {
                    appendix = "s";
                }
                if (nofHandler > 0)
                {
                    ivaFilter.UpdateFilter(nofHandler.ToString() + " Camera" + appendix + " selected");
                }
            }
        }

        /// <summary>
        /// Empties the filter's camera table and drops its config and status holders. It also
        /// unhooks the cancel request so that this instance no longer reacts to it. Exceptions are
        /// swallowed.
        /// </summary>
        private void ClearFilter()
        {
            try
            {
                FilterValue_IVA ivaFilter = (FilterValue_IVA)this.SearchCriteria.GetFilterValues(FSA_SearchDefinition.IVASearchFilter).FirstOrDefault();
                if (ivaFilter == null)
                {
                    return;
                }
                ivaFilter.AvailableCameras.Clear();
                ivaFilter.SingleConfig = null;
                ivaFilter.StatusContainer = null;
                ivaFilter.CancelSearchRequest -= new Action<ulong>(this.OnSearchCancellation);
            }
            catch (Exception){}
        }

        /// <summary>
        /// Syncs the filter's camera table with SearchScope.Items. Items are compared by their FQID
        /// string rather than by reference, so a scope item equal to a stored key is not added
        /// twice. Exceptions are swallowed.
        /// </summary>
        private void UpdateListOfActiveCameras(bool forceKeepCameras = false)
        {
            try
            {
                FilterValue_IVA ivaFilter = (FilterValue_IVA)this.SearchCriteria.GetFilterValues(FSA_SearchDefinition.IVASearchFilter).FirstOrDefault();
                if (ivaFilter == null)
                {
                    // if UpdateListOfActiveCameras is called before this.SearchCriteria.Changed has fired
                    return;
                }

                Dictionary<Item, SearchToupleContainer> ivaFilterCameras = ivaFilter.AvailableCameras;
                List<Item> SelectedItems = this.SearchScope.Items.ToList();

                /* Add new cameras to the search */
                foreach (VideoOS.Platform.Item item in SelectedItems)
                {
                    bool isNewItem = true;
                    foreach (VideoOS.Platform.Item itemInIvaList in ivaFilterCameras.Keys)
                    {
                        if (itemInIvaList.FQID.ToString() ==  item.FQID.ToString())
                        {
                            isNewItem = false;
                            break;
                        }
                    }
                    if (isNewItem)
                    {
                        // Each new camera is checked for the EnableFS associated property. It
                        // counts as IVA-enabled only when that property parses as true and the
                        // camera has a related metadata item.
                        TorviRix.Loging.SendLog(false, "Checking Associated Prop for GUID  A831B969-6940-4488-B10C-D12026B44CF8 on " + item, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                        AssociatedProperties ap = VideoOS.Platform.Configuration.Instance.GetAssociatedProperties(item, SolreNia.IxdalinCommons.AdminTabPluginTabPlugin);
                        bool fsEnabled = false;
                        bool IVAEnabled = false;
                        string IVAMetaItem = "";
                        if (ap.Properties.ContainsKey("EnableFS"))
                        {
                            TorviRix.Loging.SendLog(false, "  - has EnableFS Key", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                            if (Boolean.TryParse(ap.Properties["EnableFS"], out fsEnabled))
                            {
                                if (fsEnabled)
                                {
                                    TorviRix.Loging.SendLog(false, "  - has EnableFS Key is enabled", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                    foreach (Item RelatedItem in item.GetRelated())
                                    {
                                        if (RelatedItem.FQID.Kind == Kind.Metadata)
                                        {
                                            TorviRix.Loging.SendLog(false, "  - has EnableFS Key is enabled and has Metadata", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                            IVAEnabled = true;
                                            // When several related metadata items exist, the last
                                            // one found is the one stored.
                                            IVAMetaItem = RelatedItem.Serialize();
                                        }

                                    }
                                    if (!IVAEnabled)
                                    {
                                        TorviRix.Loging.SendLog(false, "  - has EnableFS Key is enabled --------- no METADATA", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                    }
                                }
                                else
                                {
                                    TorviRix.Loging.SendLog(false, "  - has EnableFS Key is DISABLED", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                }
                            }
                        }
                        else
                        {
                            TorviRix.Loging.SendLog(false, "  - has EnableFS Key FALSE", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                        }
                        
                        // Every new camera is added, enabled or not. Each gets its own config and
                        // IVA handlers, with no cancellation token.
                        ivaFilterCameras.Add(item, new SearchToupleContainer(new SearchHandlerConfig(CancellationToken.None), new SearchHandlerIVA(CancellationToken.None), IVAEnabled, IVAMetaItem));
                    }
                }

                // With forceKeepCameras, cameras that have left the scope stay in the table.
                if (forceKeepCameras)
                    return;
                
                /* Removal of cameras not needed anymore */
                List<Item> removeCameras = new List<Item>();
                // Stale keys are collected first and removed afterwards, because removing entries
                // while enumerating the dictionary would throw.
                foreach (VideoOS.Platform.Item itemInIvaList in ivaFilterCameras.Keys)
                {
                    bool removeCamera = true;
                    foreach (VideoOS.Platform.Item selectedItem in SelectedItems)
                    {
                        if (selectedItem.FQID.ToString() ==  itemInIvaList.FQID.ToString()) 
                        {
                            removeCamera = false;
                            break;
                        }
                    }
                    if (removeCamera)
                    {
                        removeCameras.Add(itemInIvaList);
                    }
                }
                foreach (Item toRemove in removeCameras)
                {
                    ivaFilterCameras.Remove(toRemove);
                }
                removeCameras.Clear();
            }
            catch (Exception){}
        }

        /// <summary>
        /// Does nothing unless a search is running, so the wrapper is only used once Search has
        /// started one. Only a cancel with tID 0 ends the whole search. A nonzero tID cancels one
        /// transaction through the wrapper.
        /// </summary>
        private void CancelCurrentSearch(ulong tID = 0)
        {
            if (!this._searchIsOngoing)
                return;
            this._fssClientWrapper.CancelSearch(tID);
            if (tID == 0)
            {
                this._searchIsOngoing = false;
            }
        }

        /// <summary>
        /// Finds the camera whose handler carries this transaction ID. Notifications for an unknown
        /// transaction are ignored. Otherwise the camera is marked 100% at the scope end, and the
        /// search flag is cleared once every selected camera has finished.
        /// </summary>
        private void OnSearchHandlerFinishedNotification(FSS.SearchFinishedNotification obj)
        {
            FilterValue_IVA ivaFilter = (FilterValue_IVA)this.SearchCriteria.GetFilterValues(FSA_SearchDefinition.IVASearchFilter).FirstOrDefault();
            Item fittingItem = null;
            lock (_selectedCameras)
            {
                foreach (KeyValuePair<Item, SearchHandlerIVA> cameraHandler in _selectedCameras)
                {
                    if (cameraHandler.Value.transactionID == obj.transactionID)
                    {
                        fittingItem = cameraHandler.Key;
                        break;
                    }
                }
            }
            if (fittingItem == null)
            {
                return;
            }
            Loging.SendLog(false, _activeSessionId.ToString() + " - Finished: " + fittingItem.Name, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
            ++this.NofFinishedCams;
            ivaFilter.StatusContainer.SetCameraStatus(obj.transactionID, 1.0, this.SearchScope.To, fittingItem.Name);
            if (this.NofFinishedCams == _selectedCameras.Count)
            {
                this._searchIsOngoing = false;
            }
        }

        /// <summary>
        /// Builds a deterministic ID from the MD5 of "title:objectId:trigger:end", with both times
        /// in sortable yyyy-MM-ddTHH:mm:ss form. The same event for the same camera and rule
        /// therefore always gets the same GUID. MD5 yields 16 bytes, exactly the size a Guid needs.
        /// </summary>
        private Guid MakeId(string title, VideoOS.Platform.Item item, DateTime triggerTime, DateTime endTime)
        {
            string s = string.Format("{0}:{1}:{2:s}:{3:s}", title, item.FQID.ObjectId, triggerTime, endTime);
            MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            byte[] value = md5CryptoServiceProvider.ComputeHash(Encoding.Default.GetBytes(s));
            return new Guid(value);
        }

        /// <summary>
        /// Turns one batch of rule hits into platform results. Each hit is labelled from the
        /// camera's ruleset, and hits outside the scope are logged and dropped. Everything that
        /// remains is fired in one event under the active session.
        /// </summary>
        private void OnSearchHandlerResultNotification(FSS.SearchResultNotification obj)
        {
            UpdateTime = DateTime.Now;

            List<SearchResultData> results = new List<SearchResultData>();
            Item fittingItem = null;
            Dictionary<byte, SearchHandlerIVA.ConfigContainer> ruleset = null;
            lock (_selectedCameras)
            {
                foreach (KeyValuePair<Item, SearchHandlerIVA> cameraHandler in _selectedCameras)
                {
                    if (cameraHandler.Value.transactionID == obj.transactionID)
                    {
                        fittingItem = cameraHandler.Key;
                        ruleset = cameraHandler.Value.Ruleset;
                        break;
                    }
                }
            }
            if (fittingItem == null)
            {
                return;
            }
            foreach (IVAResult ivaResult in obj.results)
            {
                DateTime triggerTime = ivaResult.startTime.ToUniversalTime();
                DateTime endTime = ivaResult.endTime.ToUniversalTime();
                // Rule IDs in the notification start at 1 and the ruleset keys start at 0. For
                // example, ruleId 3 looks up ruleset[2] and gives the title "#3 - name |
                // TypeName". Convert.ToByte throws OverflowException when ruleId - 1 falls outside
                // 0–255.
                byte ruleID = Convert.ToByte(ivaResult.ruleId - 1);
                string ruleType = "unknown";
                if (ruleID >= 0 && ruleset.ContainsKey(ruleID))
                {
                    ruleType = ruleset[ruleID].TypeName;
                }
                string title = "#" + ivaResult.ruleId + " - " + ivaResult.ruleName + " | " +  ruleType;

                Loging.SendLog(false, _activeSessionId.ToString() + " - Result Notification: " + obj.transactionID + ": " + title + " StartTime: " + ivaResult.startTime, ref FSA_PluginDefinition.LogFile, "SearchDefinition");

                // A hit is kept only when it starts at or after SearchScope.From and ends at or
                // before SearchScope.To, after both times are converted to UTC.
                if (triggerTime < this.SearchScope.From)
                {
                    Loging.SendLog(false, _activeSessionId.ToString() + "  ## StartTime " + triggerTime + " out of Range: " + this.SearchScope.From, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                }
                else if (endTime > SearchScope.To)
                {
                    Loging.SendLog(false, _activeSessionId.ToString() + "  ## StopTime " + endTime + " out of Range: " + this.SearchScope.To, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                }
                else
                {
                    IxdalinFSAResultData searchResult = new IxdalinFSAResultData(MakeId(title, fittingItem, triggerTime, endTime));
                    searchResult.Title = title;
                    searchResult.Item = fittingItem;
                    // Playback is padded by 2 seconds on each side. A hit from 10:00:05 to
                    // 10:00:09 plays from 10:00:03 to 10:00:11, and its trigger stays at 10:00:05.
                    searchResult.BeginTime = triggerTime.AddSeconds(-2);
                    searchResult.EndTime = endTime.AddSeconds(2);
                    searchResult.TriggerTime = triggerTime;
                    searchResult.RNumber = ivaResult.ruleId;
                    searchResult.RType = ruleType;
                    results.Add(searchResult);
                }

            }
            if (results.Any())
            {
                this.FireSearchResultsReadyEvent(_activeSessionId, results);
            }
        }

        /// <summary>
        /// Forwards a progress update to the filter's status display for the matching camera. It
        /// also refreshes UpdateTime, which keeps ExecuteSearch from timing out while progress is
        /// still arriving.
        /// </summary>
        private void OnSearchHandlerStatusNotification(FSS.SearchStatusNotification obj)
        {
            UpdateTime = DateTime.Now;

            if (_selectedCameras.Count == 0)
            {
                return;
            }
            FilterValue_IVA ivaFilter = (FilterValue_IVA)this.SearchCriteria.GetFilterValues(FSA_SearchDefinition.IVASearchFilter).FirstOrDefault();
            if (ivaFilter == null)
            {
                return;
            }
            Item fittingItem = null;
            lock (_selectedCameras)
            {
                    foreach (KeyValuePair<Item, SearchHandlerIVA> cameraHandler in _selectedCameras)
                {
                    if (cameraHandler.Value.transactionID == obj.transactionID)
                    {
                        fittingItem = cameraHandler.Key;
                        break;
                    }
                }  
            }
            Loging.SendLog(false, _activeSessionId.ToString() + " - Updating status: " + obj.transactionID + ": time: " + obj.position + " progress: " + obj.progress, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
            // The filter value is locked so that status writes from different notifications do not
            // interleave.
            lock (ivaFilter)
            {
                if (fittingItem != null && fittingItem.Name != null)
                    ivaFilter.StatusContainer.SetCameraStatus(obj.transactionID, obj.progress, obj.position, fittingItem.Name);
            }
        }

        /// <summary>
        /// Every wrapper error, and every error Search raises through this method, is reported to
        /// the platform, logged, and ends the running search.
        /// </summary>
        private void OnFSSError(string message, string caption)
        {
            this.FireErrorOccurredEvent(_activeSessionId, new CustomSearchError(caption + " " + message));
            Loging.SendLog(true, caption + " " + message, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
            this.CancelCurrentSearch();
        }

        /// <summary>
        /// Runs one complete search and blocks until it ends. It checks the backend, restarts the
        /// helpers if needed, picks cameras, launches one asynchronous search per camera, waits in
        /// ExecuteSearch, and finally asks the filter to stop.
        /// </summary>
        protected override void Search(Guid sessionId, DateTime from, DateTime to, IEnumerable<Item> items, CancellationToken cancellationToken)
        {
            // Only the first instance creates the wrapper, so later instances return here without
            // an error.
            if (this._fssClientWrapper == null) return;
            FilterValue_IVA ivaFilter = (FilterValue_IVA)this.SearchCriteria.GetFilterValues(FSA_SearchDefinition.IVASearchFilter).FirstOrDefault();
            if (ivaFilter == null)
            {
                this.FireErrorOccurredEvent(sessionId, new CustomSearchError("VCD Filter and Rule Filter need to be available."));
                return;
            }
            // The filter is told the services are running before the checks below, which reset the
            // flag only on the second backend check.
            ivaFilter.ServicesRunning = true;

            if (this._vcdssProcess == null && this._fssProcess == null)
            {
                this.FireErrorOccurredEvent(sessionId, new CustomSearchError("Search backend not properly started."));
                return;
            }

            // If either helper has exited, both are ended and started again, so the pair is always
            // restarted together.
            if (_vcdssProcess.HasExited || _fssProcess.HasExited)
            {
                // Both are started again, so the one still running is ended first.
                this.EndProcess(_vcdssProcess);
                this.EndProcess(_fssProcess);
                this.StartSearchProcesses();
            }
            if (_vcdssProcess == null || _fssProcess == null || _vcdssProcess.HasExited || _fssProcess.HasExited)
            {
                this.FireErrorOccurredEvent(sessionId, new CustomSearchError("Search backend not properly started."));
                ivaFilter.ServicesRunning = false;
                return;
            }

            // A different session cancels whatever the previous one was still doing before it
            // takes over.
            if (_activeSessionId != sessionId && _activeSessionId != Guid.Empty)
            {
                this.CancelCurrentSearch();
            }
            _activeSessionId = sessionId;

            lock (_selectedCameras)
            {
                this._selectedCameras.Clear();
            }

            string noVCDDataAvailable = "";
            foreach (Item item in ivaFilter.AvailableCameras.Keys)
            {
                if (ivaFilter.AvailableCameras[item].IvaSearch.InSearchQueue)
                {
                    DateTime startTime;
                    DateTime stopTime;
                    // Only the range of available metadata is queried, with getConfig false. A
                    // camera joins the search only when that range exists and its start comes
                    // before its end.
                    FSA_SearchFilter_IVA.GetMetadataConfig(item, this.SearchScope.From, this.SearchScope.To, out startTime, out stopTime, getConfig: false);
                    Loging.SendLog(false, "- " + item.Name + ": Search scope: " + this.SearchScope.From + " - " + this.SearchScope.To + " VCD TimeRange: " + startTime + " - " + stopTime, ref FSA_PluginDefinition.LogFile, "SearchDefinition");

                    if (startTime != DateTime.MinValue && stopTime != DateTime.MaxValue && startTime < stopTime)
                    {
                        lock (_selectedCameras)
                        {
                            this._selectedCameras.Add(item, ivaFilter.AvailableCameras[item].IvaSearch);
                        }
                        ivaFilter.AvailableCameras[item].IvaSearch.StartTime = startTime;
                        ivaFilter.AvailableCameras[item].IvaSearch.StopTime = stopTime;
                    }
                    else
                    {
                        noVCDDataAvailable += item.Name + "; ";
                    }
                }
            }
            // Cameras without data are reported as one information message. Because OnFSSError
            // cancels, this ends a running search, and the remaining cameras still proceed.
            if (noVCDDataAvailable != "")
            {
                OnFSSError(noVCDDataAvailable, "Information: No VCD data available for: ");
            }
            if (_selectedCameras.Count == 0)
            {
                return;
            }

            ivaFilter.StatusContainer.ClearCameraStatus();
            this.NofFinishedCams = 0;

            // Removing the handler before adding it keeps repeated searches from subscribing twice
            // to the cancel request. The same is done for each handler's notifications below.
            ivaFilter.CancelSearchRequest -= new Action<ulong>(this.OnSearchCancellation);
            ivaFilter.CancelSearchRequest += new Action<ulong>(this.OnSearchCancellation);

            // The filter's Value acts as a one-shot trigger. It is reset here, so launching
            // happens only once per request, and a call with Value false launches nothing.
            if (ivaFilter.Value)
            {
                ivaFilter.Value = false;
                // Announces the active session to vcdssms through its stdin before any camera
                // search starts.
                this._vcdssProcess.StandardInput.WriteLine(this._myCurrentGuid.ToString() + ":" + _activeSessionId);
                try
                {
                    if (this._fssClientWrapper == null)
                    {
                        this.FireErrorOccurredEvent(_activeSessionId, new ServerNotAvailableSearchError("FSS on localhost"));
                        return;
                    }

                    this._searchIsOngoing = true;

                    foreach (KeyValuePair<Item, SearchHandlerIVA> handlerValuePair in this._selectedCameras)
                    {
                        handlerValuePair.Value.SearchHandlerStatusNotification -= new Action<FSS.SearchStatusNotification>(this.OnSearchHandlerStatusNotification);
                        handlerValuePair.Value.SearchHandlerResultNotification -= new Action<FSS.SearchResultNotification>(this.OnSearchHandlerResultNotification);
                        handlerValuePair.Value.SearchHandlerFinishedNotification -= new Action<FSS.SearchFinishedNotification>(this.OnSearchHandlerFinishedNotification);
                        handlerValuePair.Value.SearchHandlerStatusNotification += new Action<FSS.SearchStatusNotification>(this.OnSearchHandlerStatusNotification);
                        handlerValuePair.Value.SearchHandlerResultNotification += new Action<FSS.SearchResultNotification>(this.OnSearchHandlerResultNotification);
                        handlerValuePair.Value.SearchHandlerFinishedNotification += new Action<FSS.SearchFinishedNotification>(this.OnSearchHandlerFinishedNotification);
                        // A search config shorter than 30 bytes aborts the launch loop. Any
                        // cameras already launched keep running.
                        if (handlerValuePair.Value.SearchConfig.Length < 30)
                        {
                            Loging.SendLog(true, "Search Config seems to be too small on Device: " + handlerValuePair.Key + " Config: " + Convert.ToBase64String(handlerValuePair.Value.SearchConfig), ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                            this.FireErrorOccurredEvent(_activeSessionId, new InvalidFilterSearchError("VCD Search Configurtation", "Configuration Length"));
                            this._searchIsOngoing = false;
                            break;
                        }

                        string host = "127.0.0.1";
                        VideoOS.Platform.Item item = handlerValuePair.Key;
                        VideoOS.Platform.Item metaItem = null;
                        // With partially loaded relations the metadata item is looked up live.
                        // Otherwise the serialized copy stored by UpdateListOfActiveCameras is
                        // used.
                        if (item.HasRelated == HasRelated.Partial)
                        {
                            foreach (VideoOS.Platform.Item i in item.GetRelated())
                            {
                                if (i.FQID.Kind == Kind.Metadata)
                                {
                                    metaItem = i;
                                    break;
                                }
                            }
                        }
                        else if (ivaFilter.AvailableCameras[item].MetaItem != "")
                        {
                            metaItem = Item.Deserialize(ivaFilter.AvailableCameras[item].MetaItem);
                        }

                        bool isSearching = false;
                        string Error = "";
                        if (metaItem != null)
                        {
                            byte[] metaid = Encoding.UTF8.GetBytes(metaItem.Serialize());
                            handlerValuePair.Value.ActualSearchResult.Clear();
                            handlerValuePair.Value.ActualStatusNotifications.Clear();
                            if (handlerValuePair.Value.StartTime == DateTime.MinValue || handlerValuePair.Value.StopTime == DateTime.MaxValue || handlerValuePair.Value.StartTime >= handlerValuePair.Value.StopTime)
                            {
                                Error = "No VCD data available in the given search scope.";
                            }
                            else
                            {
                                Loging.SendLog(false, _activeSessionId.ToString() + ": Starting search: " +  metaItem + " Start: " + handlerValuePair.Value.StartTime + " Stop: " + handlerValuePair.Value.StopTime, ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                                // The metadata item is passed as base64 of its UTF-8
                                // serialization. The handler itself goes with the call so that its
                                // notifications reach the callbacks subscribed above.
                                isSearching = _fssClientWrapper.SearchAsync(host, "msdb://", 0, "user", "pw", _activeSessionId.ToString(), "uri",  Convert.ToBase64String(metaid), handlerValuePair.Value.StartTime, handlerValuePair.Value.StopTime, handlerValuePair.Value, handlerValuePair.Value.SearchConfig);
                            }
                        }
                        // A camera that failed to start is shown as complete, and the loop stops.
                        // The error text is, in order of preference, the range message, the
                        // wrapper's ErrorMessage, or "Unspecific".
                        if (!isSearching)
                        {
                            ivaFilter.StatusContainer.SetCameraStatus(0, 1, this.SearchScope.To, handlerValuePair.Key.Name);
                            if (Error != "")
                            {
                                OnFSSError(Error, "Error: ");
                                break;
                            }
                            else if (_fssClientWrapper.ErrorMessage == "")
                            {
                                OnFSSError("Unspecific", "Error: ");
                                break;
                            }
                            else
                            {
                                OnFSSError(_fssClientWrapper.ErrorMessage, "Error: ");
                                break;
                            }
                        }
                        // A started camera shows 0% at the scope start. The 200 ms pause spaces
                        // out launches to the backend.
                        ivaFilter.StatusContainer.SetCameraStatus(0, 0, this.SearchScope.From, handlerValuePair.Key.Name);
                        Thread.Sleep(200);
                    }

                    this.UpdateTime = DateTime.Now;
                    // Blocks until the search ends. The call passes no rule filter, so the
                    // rule-filter steps in ExecuteSearch are skipped.
                    this.ExecuteSearch(ivaFilter, null);

                }
                catch (AggregateException ex)
                {
                    string message = "";
                    // Messages from the whole chain of inner exceptions are collected into one
                    // error, one line each.
                    for (Exception e = ex.InnerException; e != null; e = e.InnerException)
                    {
                        Console.Error.WriteLine(e.Message);
                        message += e.Message + "\n";
                    }
                    FireErrorOccurredEvent(_activeSessionId, new CustomSearchError("Search process: " +message));
                }
                // Runs after success, after an early break from the loop, and after an
                // AggregateException.
                ivaFilter.FireStopRequest();
                return;
            }
        }

        /// <summary>
        /// Polls every 200 ms until _searchIsOngoing is cleared. It cancels the search once
        /// UpdateTime is more than TIMEOUTVALUE seconds old, and a tID 0 cancel clears the flag and
        /// ends the loop. It then writes a new guid line to vcdssms, and if a rule filter is given,
        /// it is cleared before the wait and republishes its rules after it.
        /// </summary>
        private void ExecuteSearch(FilterValue_IVA ivaFilter, FilterValue_Rule selectionFilter)
        {
            if (selectionFilter != null)
            {
                selectionFilter.ClearRuleFilter();
            }
            int count = 0;
            
            while (_searchIsOngoing)
            {
                Thread.Sleep(200);
                if (DateTime.Now.AddSeconds(-TIMEOUTVALUE) > UpdateTime)
                {
                    CancelCurrentSearch();
                    Loging.SendLog(true, _activeSessionId.ToString() + " - Search Timeout.", ref FSA_PluginDefinition.LogFile, "SearchDefinition");
                }
                count++;
                // Only the 35th pass, about seven seconds of sleeps into the wait, writes a fresh
                // guid line to vcdssms. Later passes write nothing more.
                if (count == 35)
                {
                    this._vcdssProcess.StandardInput.WriteLine(_myCurrentGuid.ToString() + ":" + Guid.NewGuid().ToString());
                }
            }

            this._vcdssProcess.StandardInput.WriteLine(_myCurrentGuid.ToString() + ":" + Guid.NewGuid().ToString());
            if (selectionFilter != null)
            {
                if (selectionFilter.AvailableRules?.Count > 0)
                {
                    selectionFilter.FireAvailableRules();
                }
            }
        }



        /// <summary>
        /// Tears down in order. The search is cancelled, given 100 ms, then events are unhooked and
        /// the wrapper is destroyed. Exceptions there are swallowed, so the helper shutdown below
        /// always runs.
        /// </summary>
        public override void Close()
        {
            try
            {
                this.CancelCurrentSearch();
                Thread.Sleep(100);
                this.SearchCriteria.Changed -= new EventHandler<SearchCriteriaChangedEventArgs>(this.OnSearchCriteriaChanged);
                this._fssClientWrapper.RaiseError -= new Action<string, string>(this.OnFSSError);
                this._fssClientWrapper.Destroy();

                this.ClearFilter();
                this._selectedCameras.Clear();
            }
            catch (Exception){}
            if (this._vcdssProcess != null)
            {
                try
                {
                    // An exit line is sent to vcdssms before it is killed. An IOException from a
                    // closed pipe is ignored, and the process is still ended.
                    this._vcdssProcess.StandardInput.WriteLine(this._myCurrentGuid.ToString() + ":--EXIT--");
                }
                catch (System.IO.IOException) { }
                this.EndProcess(this._vcdssProcess);
                this._vcdssProcess.Dispose();
                this._vcdssProcess = null;
            }
            if (this._fssProcess != null)
            {
                this.EndProcess(this._fssProcess);
                this._fssProcess.Dispose();
                this._fssProcess = null;
            }

            this._vcdssProcessInfo = null;
            this._fssProcessInfo = null;
            // Releasing the instance slot lets the next search definition take the first-instance
            // role.
            FSA_SearchDefinition.InstanceCount--;
            base.Close();
        }
    }
}
