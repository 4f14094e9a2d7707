/*
 * Connects the add-in to the SolidWorks host and registers it under the host's registry add-in
 * keys. On connect it loads the licence state, the spelling dictionary paths, a command group with
 * a drawing tab, a WPF task pane, and a handler for each open document, kept in openDocs. Host
 * callbacks mostly set flags such as _docLoading, _docLoaded, _docActiveChange and DocClosing.
 * SwIdleNotify reads those flags later to refresh the task pane and to start background threads
 * that store sheet data and track sheet order for the active drawing. Those threads and
 * RemoveFullCheckData share _xmlDrawingData and take turns through ReadingSheetData and
 * CheckingSheetOrder, while task pane view models are cached per document key in docViewModels.
 */
using DimIQ.Data;
using DimIQ.Licensing;
using DimIQ.SwxMethods;
using Microsoft.Win32;
using Notification.Wpf;
using ProductLicensing;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using SolidWorksTools.File;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using VersaNote.Interop;
using Application = System.Windows.Forms.Application;
using Attribute = System.Attribute;
using Process = System.Diagnostics.Process;
using Task = System.Threading.Tasks.Task;

namespace DimIQ
{
    // The Guid is the class id that RegisterFunction and UnregisterFunction build their registry
    // key names from through t.GUID, so changing it changes both key names.
    [Guid("C15EA9EE-3C04-4D2F-BA06-2DE791B8D054")]
    [ComVisible(true)]
    [SwAddin(
        Description = "Silently checking your drawings while you work to identify errors before they become costly mistakes",
        Title = "Dim IQ",
        LoadAtStartup = true)]
    #region TheAddin
    public partial class SwAddin : ISwAddin, ISwPEManager
    {
        #region Class Variables

        public ISldWorks SwApp { get { return iSwApp; } }
        /// <summary>
        /// Set in ConnectToSW and released and nulled in DisconnectFromSW, after the commands, pane
        /// and events that use it have been removed.
        /// </summary>
        private ISldWorks iSwApp;
        public ICommandManager CmdMgr { get { return iCmdMgr; } }
        private ICommandManager iCmdMgr;

        public Hashtable OpenDocs { get { return openDocs; } }
        /// <summary>
        /// Maps each tracked ModelDoc2 to the DocumentEventHandler created for it; the Contains
        /// checks on this table stop a document from getting a second handler.
        /// </summary>
        private Hashtable openDocs = new Hashtable();

        /// <summary>
        /// Task pane view models keyed by General.GetDocumentKey; an entry stays until
        /// RemoveDocViewModels drops it, so a document's results survive switching to another
        /// document and back.
        /// </summary>
        private Dictionary<string, TaskPaneViewModel> docViewModels = new Dictionary<string, TaskPaneViewModel>();

        private int addinID;

        /// <summary>
        /// Last recorded sheet names per drawing, keyed by the ModelDoc2 object;
        /// AddOrUpdateSheetOrderList compares the current names with this list to detect renamed,
        /// moved or removed sheets.
        /// </summary>
        private Hashtable _sheetOrder = new Hashtable();

        private BitmapHandler iBmp;

        /// <summary>
        /// The host object cast to the SldWorks class type; it is set in ConnectToSW before
        /// AttachEventHandlers runs.
        /// </summary>
        private SldWorks SwEventPtr;

        /// <summary>
        /// AddCommandMgr compares the item ids with those saved in the registry for this group id,
        /// so changing any of these values makes the saved toolbar layout be discarded on the next
        /// load.
        /// </summary>
        public const int mainCmdGroupID = 15;
        public const int mainItemID1 = 0;
        public const int mainItemID2 = 1;
        public const int mainItemID3 = 2;
        public const int mainItemID4 = 3;
        public const int mainItemID5 = 4;
        public const int mainItemID6 = 5;
        public const int flyoutGroupID = 91;
        public DictionaryPaths DictionaryPaths;
        public DimIqLicenseInfo DimIqLicenseInfo;
        /// <summary>
        /// True from ConnectToSW until the first SwIdleNotify, which then runs the one-time trial,
        /// version and trial-notice steps.
        /// </summary>
        private bool _addinLoading;

        private LicenseKeys _licenseKeys;

        public AppSettingsDB.AppSettingsStruct AppSettingsFromCloud;
        /// <summary>
        /// Serialized drawing data shared with the drawing handlers, the settings dialogs and the
        /// storage helpers; the background sheet passes write to it as well.
        /// </summary>
        public Dictionary<string, string> _xmlDrawingData = new Dictionary<string, string>();
        /// <summary>
        /// Loaded in ConnectToSW and passed to StoreDrawingData on every sheet data pass.
        /// </summary>
        public List<Models.ToleranceModel> Tolerances = new List<Models.ToleranceModel>();
        public Addin VersaNoteAddin;

        /// <summary>
        /// Cleared by SwIdleNotify, which then refreshes the task pane once.
        /// </summary>
        public bool DocClosing;

        #endregion
        #region SolidWorks Registration

        /// <summary>
        /// Runs during COM registration. It reads SwAddinAttribute from this class and writes the
        /// add-in key under HKLM with a default value of 0 plus Description and Title. It then
        /// writes the startup key under HKCU, with LoadAtStartup stored as a DWORD. Errors are only
        /// written to the console, so a failed registry write does not throw out of registration.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            #region Get Custom Attribute: SwAddinAttribute
            SwAddinAttribute SWattr = null;
            Type type = typeof(SwAddin);

            foreach (Attribute attr in type.GetCustomAttributes(false))
            {
                if (attr is SwAddinAttribute)
                {
                    SWattr = attr as SwAddinAttribute;
                    break;
                }
            }

            #endregion

            try
            {
                RegistryKey hklm = Registry.LocalMachine;
                RegistryKey hkcu = Registry.CurrentUser;

                string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";

                var addinkey = hklm.CreateSubKey(keyname);
                addinkey.SetValue(null, 0);

                // If the attribute was not found, SWattr is null and this line throws the
                // NullReferenceException caught below, after the key with its default value has
                // already been created.
                addinkey.SetValue("Description", SWattr.Description);
                addinkey.SetValue("Title", SWattr.Title);

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                var addinkey2 = hkcu.CreateSubKey(keyname);
                addinkey2.SetValue(null, Convert.ToInt32(SWattr.LoadAtStartup), RegistryValueKind.DWord);
            }

            catch (NullReferenceException nl)
            {
                Console.WriteLine("There was a problem registering this dll: SWattr is null. \n\"" + nl.Message + "\"");
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Deletes both keys built from the same GUID. DeleteSubKey throws when a key is missing,
        /// and that is caught and printed; if the HKLM delete throws, the HKCU delete is not
        /// reached.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            try
            {
                RegistryKey hklm = Registry.LocalMachine;
                RegistryKey hkcu = Registry.CurrentUser;

                string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID + "}";

                hklm.DeleteSubKey(keyname);

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                hkcu.DeleteSubKey(keyname);
            }

            catch (NullReferenceException nl)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + nl.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + e.Message);
            }
        }

        public string APPNAME = "Dim IQ";

        #endregion

        #region ISwAddin Implementation

        public SwAddin()
        {
        }

        /// <summary>
        /// Runs once when the host loads the add-in, and the order matters. The licence info must
        /// be set before AddCommandMgr, which reads ActivePurch to decide on the donate item, and
        /// before ReadTols. The command manager must exist before AddCommandMgr, and iBmp, created
        /// there, must exist before AddTaskPane. Returning true tells the host the connection
        /// succeeded.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int cookie)
        {
            _addinLoading = true;
            iSwApp = (ISldWorks)ThisSW;
            addinID = cookie;

            //Setup callbacks
            iSwApp.SetAddinCallbackInfo(0, this, addinID);

            // OR-ing keeps any protocols already enabled for the process and adds TLS 1.2 and 1.3
            // before any web request below.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // Looks up another loaded add-in by its class id; when it is not loaded,
            // VersaNoteAddin stays null and the toast helper later receives null.
            var addin = iSwApp.GetAddInObject("{BB75C0FD-3720-45E5-8B80-2ACB34900F7E}");
            if (addin != null)
            {
                VersaNoteAddin = new Addin(addin);
            }

            #region Setup License Manager

            try
            {
                _licenseKeys = DimIqLicenseManager.GetLicenseKeys(APPNAME);
                DimIqLicenseInfo = DimIqLicenseManager.ValidateLicenseKey(_licenseKeys, true, APPNAME);
                // Without an active purchase for this add-in, the licence of the other product
                // name passed here is validated instead and replaces DimIqLicenseInfo, with its
                // key cleared from the stored response.
                if (!DimIqLicenseInfo.ActivePurch)
                {
                    var vnLiceseInfo = DimIqLicenseManager.ValidateLicenseKey(DimIqLicenseManager.GetLicenseKeys("Versa Note"), true, "Versa Note");
                    DimIqLicenseInfo = vnLiceseInfo;
                    DimIqLicenseInfo.LicenseResponseInfo.LicenseKey = "";
                }
            }
            catch (Exception e)
            {
                HelperMethods.ShowToast("License Server Error", e.Message, NotificationType.Error);
            }

            #endregion

            #region Spelling Dictionary

            // An empty or missing registry value falls back to the host's language, which is then
            // saved so later loads read it from the registry.
            string language = AppSettings.GetRegValueString("Language", true); // Read reg value
            if (language == null || language == "")
            {
                language = HelperMethods.GetLanguage(iSwApp);  // Get last saved language
                AppSettings.SetRegValue("Language", language, true); // Record language in registry
            }

            DictionaryPaths = HelperMethods.GetSpellingDictionaryPaths(iSwApp, language);

            #endregion

            #region Load SW Commands Tab

            iCmdMgr = iSwApp.GetCommandManager(cookie);
            AddCommandMgr();

            #endregion

            #region Load Task Pane

            AddTaskPane();

            #endregion

            #region Attach events to all Docs

            SwEventPtr = (SldWorks)iSwApp;
            // The table is replaced with an empty one just before handlers are attached, so every
            // currently open document gets a new handler.
            openDocs = new Hashtable();
            AttachEventHandlers();

            #endregion

            // Reads the tolerances using the purchase flag from the licence step above.
            Tolerances = AppSettings.ReadTols(DimIqLicenseInfo.ActivePurch, false);

            #region Retrieve the app action settings from the cloud each time DimIQ opens

            // Runs on the thread pool without being awaited, so ConnectToSW returns at once and
            // AppSettingsFromCloud may still be unset at the first idle callback; RunVersionCheck
            // fetches again and awaits.
            Task.Run(() => AppSettingsDB.CloudAppSettings.RetrieveAppSettings(this));
            #endregion
            return true;
        }

        public bool DisconnectFromSW()
        {
            // Commands, the task pane and events are removed while iCmdMgr and iSwApp are still
            // valid, because the release calls below invalidate them.
            RemoveCommandMgr();
            RemoveTaskPane(false);
            DetachEventHandlers();

            Marshal.ReleaseComObject(iCmdMgr);
            iCmdMgr = null;
            Marshal.ReleaseComObject(iSwApp);
            iSwApp = null;
            //The addin _must_ call GC.Collect() here in order to retrieve all managed code pointers 
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // The second collect reclaims objects whose finalizers ran during the first pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }
        /// <summary>
        /// Builds the command group, its icons and the drawing command tab.
        /// GetGroupDataFromRegistry returns the item ids saved for this group; when they differ
        /// from the ids added now, ignorePreviousVersion makes the host rebuild the group instead
        /// of using the saved layout. Example: a user who buys a licence goes from ids {1,2,3,4,5}
        /// to {1,2,3,5}, the counts differ, CompareIDs returns false, and the group and tab are
        /// recreated.
        /// </summary>
        public void AddCommandMgr()
        {
            iBmp ??= new BitmapHandler();
            var thisAssembly = Assembly.GetAssembly(this.GetType());
            ICommandGroup cmdGroup;
            int[] cmdIndex = new int[2];
            string hint = "Dim IQ finds errors in your drawings before they become costly mistakes";
            int cmdGroupErr = 0;
            bool ignorePreviousVersion = false,
                 result = iCmdMgr.GetGroupDataFromRegistry(mainCmdGroupID, out object registryIDs);

            // The user IDs of the items added below; the donate item is added only without a purchase.
            int[] knownIDs = DimIqLicenseInfo.ActivePurch ? new[] { mainItemID2, mainItemID3, mainItemID4, mainItemID6 } : new[] { mainItemID2, mainItemID3, mainItemID4, mainItemID5, mainItemID6 };
            if (result && !CompareIDs((int[])registryIDs, knownIDs)) //if the registryIDs don't match the known: ignore the old config
                ignorePreviousVersion = true;

            // Index i of both arrays holds the same icon size, from 20 up to 128 as the resource
            // names show; IconList holds the item icons and MainIconList the group icon.
            string[] toolbarMainIcons = new string[6];
            string[] cmdSpecificIcons = new string[6];

            toolbarMainIcons[0] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.Toolbar_20.png", thisAssembly);
            cmdSpecificIcons[0] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_20.png", thisAssembly);

            toolbarMainIcons[1] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.Toolbar_32.png", thisAssembly);
            cmdSpecificIcons[1] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_32.png", thisAssembly);

            toolbarMainIcons[2] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.Toolbar_40.png", thisAssembly);
            cmdSpecificIcons[2] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_40.png", thisAssembly);

            toolbarMainIcons[3] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.Toolbar_64.png", thisAssembly);
            cmdSpecificIcons[3] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_64.png", thisAssembly);

            toolbarMainIcons[4] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.Toolbar_96.png", thisAssembly);
            cmdSpecificIcons[4] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_96.png", thisAssembly);

            toolbarMainIcons[5] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.Toolbar_128.png", thisAssembly);
            cmdSpecificIcons[5] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_128.png", thisAssembly);

            cmdGroup = iCmdMgr.CreateCommandGroup2(mainCmdGroupID, APPNAME, hint, "", -1, ignorePreviousVersion, ref cmdGroupErr);
            cmdGroup.IconList = toolbarMainIcons;
            cmdGroup.MainIconList = cmdSpecificIcons;

            // Each item appears in both the menu and the toolbar.
            const int menuToolbarOption = (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem);

            // cmdIndex keeps the positions of the settings and premium items so their command ids
            // can be looked up for the tab below; these two use image indexes 1 and 2, while the
            // other items pass -1.
            cmdIndex[0] = cmdGroup.AddCommandItem2($"Open {APPNAME} Settings", -1, $"Open {APPNAME} Settings",
                $"Open {APPNAME} Settings", 1, "OpenDimIqSettings", "EnableAlways",
                mainItemID2, menuToolbarOption);
            cmdIndex[1] = cmdGroup.AddCommandItem2($"{APPNAME} Premium", -1, $"{APPNAME} Premium",
                $"{APPNAME} Premium", 2, "OpenDimIqPremium", "EnableAlways",
                mainItemID3, menuToolbarOption);

            cmdGroup.AddSpacer(-1);
            cmdGroup.AddCommandItem2("Visit dordafen.ca", -1, "Visit dordafen.ca", "Visit dordafen.ca", -1, "VisitDordaFen", "EnableAlways", mainItemID4, menuToolbarOption);
            // The donate item exists only without a purchase, which is why knownIDs above also
            // depends on ActivePurch.
            if (!DimIqLicenseInfo.ActivePurch)
            {
                cmdGroup.AddCommandItem2("Donate at buymeacoffee.com", -1, "Donate", "Donate", -1, "VisitBuyMeACoffee", "EnableAlways", mainItemID5, menuToolbarOption);
            }
            cmdGroup.AddSpacer(-1);
            cmdGroup.AddCommandItem2($"About {APPNAME}", -1, "About", "About", -1, "OpenAbout", "EnableAlways", mainItemID6, menuToolbarOption);


            // HasToolbar and HasMenu are set before Activate so the group is activated with both.
            cmdGroup.HasToolbar = true;
            cmdGroup.HasMenu = true;
            cmdGroup.Activate();

            #region Add Tab to SW

            CommandTab cmdTab;

            // RemoveCommandMgr uses the same id expression to find this tab, so the two must stay
            // in step.
            const int tabId = (int)(swDocumentTypes_e.swDocDRAWING | swDocumentTypes_e.swDocNONE);

            cmdTab = iCmdMgr.GetCommandTab(tabId, APPNAME);

            // & binds tighter than |, so the tab is removed when it exists and no registry data
            // was found, or whenever ignorePreviousVersion is true.
            if (cmdTab != null & !result | ignorePreviousVersion)//if tab exists, but we have ignored the registry info (or changed command group ID), re-create the tab.  Otherwise the ids won't matchup and the tab will be blank
            {
                iCmdMgr.RemoveCommandTab(cmdTab);
                cmdTab = null;
            }

            //If cmdTab is null (or we have removed it), create a new one
            if (cmdTab is null)
            {
                cmdTab = iCmdMgr.AddCommandTab(tabId, APPNAME);

                var cmdBox = cmdTab.AddCommandTabBox();

                // Only the settings and premium commands are placed on the tab; the other items
                // appear in the menu and toolbar only.
                var cmdIDs = new int[2];
                var textDisplayStyles = new int[2];

                cmdIDs[0] = cmdGroup.CommandID[cmdIndex[0]];
                textDisplayStyles[0] = (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow;
                cmdIDs[1] = cmdGroup.CommandID[cmdIndex[1]];
                textDisplayStyles[1] = (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow;

                cmdBox.AddCommands(cmdIDs, textDisplayStyles);
            }
            #endregion
        }

        /// <summary>
        /// Called from DisconnectFromSW while iCmdMgr is still valid; removes the group and the tab
        /// that AddCommandMgr created.
        /// </summary>
        public void RemoveCommandMgr()
        {
            iBmp.Dispose();
            iCmdMgr.RemoveCommandGroup(mainCmdGroupID);

            CommandTab cmdTab = iCmdMgr.GetCommandTab((int)(swDocumentTypes_e.swDocDRAWING | swDocumentTypes_e.swDocNONE), APPNAME);
            iCmdMgr.RemoveCommandTab(cmdTab);
        }
        /// <summary>
        /// Tests two id sets for equality regardless of order, with duplicates counted. Both are
        /// copied into lists before sorting, so the caller's arrays stay unsorted. Example: stored
        /// {4,1,2,3} and known {1,2,3,4} sort to the same sequence and return true, while {1,2,3}
        /// against {1,2,3,4} fails on the count.
        /// </summary>
        public bool CompareIDs(int[] storedIDs, int[] addinIDs)
        {
            var storedList = new List<int>(storedIDs);
            var addinList = new List<int>(addinIDs);

            addinList.Sort();
            storedList.Sort();

            if (addinList.Count != storedList.Count)
                return false;

            for (int i = 0; i < addinList.Count; i++)
            {
                if (addinList[i] != storedList[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// _dimIqTaskPaneView is the host pane, taskPaneView is the WPF control inside it, and
        /// elementHost is the WinForms host whose window handle the pane displays.
        /// </summary>
        private TaskpaneView _dimIqTaskPaneView;
        private TaskPaneView taskPaneView;
        private ElementHost elementHost;
        /// <summary>
        /// Needs iBmp from AddCommandMgr. The WPF view is wrapped in an ElementHost because the
        /// host pane takes a window handle, and reading Handle creates that window if needed.
        /// </summary>
        public void AddTaskPane()
        {
            var thisAssembly = Assembly.GetAssembly(GetType());
            var imgPaths = new string[6];

            imgPaths[0] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_20.png", thisAssembly);
            imgPaths[1] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_32.png", thisAssembly);
            imgPaths[2] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_40.png", thisAssembly);
            imgPaths[3] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_64.png", thisAssembly);
            imgPaths[4] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_96.png", thisAssembly);
            imgPaths[5] = iBmp.CreateFileFromResourceBitmap("DimIQ.Images.IQLogo_128.png", thisAssembly);
            _dimIqTaskPaneView = iSwApp.CreateTaskpaneView3(imgPaths, "Dim IQ");

            taskPaneView = new TaskPaneView();
            elementHost = new ElementHost {AutoSize = false, Child = taskPaneView};
            _dimIqTaskPaneView.DisplayWindowFromHandlex64(elementHost.Handle.ToInt64());
            RefreshTaskPane();
        }
        /// <summary>
        /// Deletes the host pane and disposes its host window. With reAdd true, a fresh pane and
        /// view are built without a DataContext, so UpdateTaskPane must run again to show data.
        /// </summary>
        public void RemoveTaskPane(bool reAdd)
        {
            _dimIqTaskPaneView.DeleteView();
            elementHost.Dispose();
            if (reAdd) AddTaskPane();
        }

        /// <summary>
        /// Points the task pane at the view model of the active document, creating and caching one
        /// the first time the document is seen. With no active document the pane is cleared. A
        /// cached model only gets the current licence pushed into it. A new one receives the
        /// document's handler and the suppressIncompleteCheckToast flag, which SwIdleNotify passes
        /// as true right after a file open.
        /// </summary>
        public void UpdateTaskPane(bool suppressIncompleteCheckToast = false)
        {
            TaskPaneViewModel docViewModel = null;
            var swDwg = (ModelDoc2)iSwApp.ActiveDoc;
            if (swDwg == null)
            {
                taskPaneView.DataContext = null;
                RefreshTaskPane();
                return;
            }

            // docViewModels is keyed by the lower-cased path, so paths differing only in case
            // share one view model; a new drawing not saved yet is keyed by its title.
            var docHandler = openDocs[swDwg] as DrawingEventHandler;

            // as returns null for a part or assembly handler or an untracked document, and that
            // null is what a new view model receives.
            if (docViewModels.ContainsKey(General.GetDocumentKey(swDwg)))
            {
                docViewModel = docViewModels[General.GetDocumentKey(swDwg)];
                docViewModel.UpdateLicense(DimIqLicenseInfo);
            }
            else
            { 
                docViewModel = new TaskPaneViewModel(this, docHandler, iSwApp.ActiveDoc, suppressIncompleteCheckToast);
                docViewModels.Add(General.GetDocumentKey(swDwg), docViewModel);
            }

            // TolCheck is read from the registry again on every update, so a settings change shows
            // the next time the pane refreshes.
            docViewModel.TolCheck = AppSettings.GetRegValueBool("Tolerance");

            taskPaneView.DataContext = docViewModel;

            // The layout, host and pane refreshes push the new DataContext to the screen, and
            // RefreshTaskPane then forces a repaint of the host window.
            taskPaneView.UpdateLayout();
            elementHost.Update();
            elementHost.Refresh();
            iSwApp.RefreshTaskpaneContent();

            RefreshTaskPane();
        }
        /// <summary>
        /// Drops a document's cached view model so its next activation builds a fresh one; a null
        /// document or an unknown key does nothing.
        /// </summary>
        public void RemoveDocViewModels(ModelDoc2 swDwg)
        {
            if (docViewModels == null) { return; }
            if (swDwg == null) { return; }

            string swFilename = General.GetDocumentKey(swDwg);

            if (docViewModels.ContainsKey(swFilename))
            {
                docViewModels.Remove(swFilename);
            }
        }

        /// <summary>
        /// Lower-cases the name to match the lower-cased path keys; an unknown name is ignored.
        /// </summary>
        internal void DisableCheckButton(string filename)
        {
            if (docViewModels.ContainsKey(filename.ToLower()))
            {
                docViewModels[filename.ToLower()].CheckButtonEnabled = false;
            }
        }

        /// <summary>
        /// Forces a paint of the host window through a native call.
        /// </summary>
        public void RefreshTaskPane()
        {
            WinAPI.ForcePaint(elementHost.Handle);
        }

        /// <summary>
        /// Brings the task pane into view.
        /// </summary>
        public void OpenCheckDwg()
        {
            _dimIqTaskPaneView.ShowView();
        }

        /// <summary>
        /// Opens the shared modal settings dialog on tab index 0; _xmlDrawingData goes in by ref so
        /// the dialog works on the shared drawing data.
        /// </summary>
        public void OpenDimIqSettings()
        {
            var viewModel = new SettingsViewModel(activeTabIndex: 0, this, SwApp.ActiveDoc, ref _xmlDrawingData);
            OpenDimIqDialog(viewModel);
        }

        /// <summary>
        /// Opens the same dialog on tab index 2.
        /// </summary>
        public void OpenDimIqPremium()
        {
            var viewModel = new SettingsViewModel(activeTabIndex: 2, this, SwApp.ActiveDoc, ref _xmlDrawingData);
            OpenDimIqDialog(viewModel);
        }

        /// <summary>
        /// Shows the dialog modally; the view model closes it by raising OnRequestClose. The
        /// payment web view is handed to the view model before the dialog is shown. Any exception
        /// is shown as a toast with the first inner message appended instead of being thrown to the
        /// host.
        /// </summary>
        private void OpenDimIqDialog(SettingsViewModel settingsViewModel)
        {
            try
            {
                var settingsView = new SettingsView {DataContext = settingsViewModel};
                settingsViewModel.PaymentWebView = settingsView.PaymentWebView;

                settingsViewModel.OnRequestClose += delegate { settingsView.Close(); };
                settingsView.ShowDialog();
            }
            catch (Exception e)
            {
                var message = e.Message;
                if (e.InnerException != null)
                {
                    message += Environment.NewLine + e.InnerException.Message;
                }
                HelperMethods.ShowToast(APPNAME + " Error", message, NotificationType.Error, null, VersaNoteAddin);
            }
        }

        /// <summary>
        /// Shows the assembly version in a modal about box that closes when the view model raises
        /// OnRequestClose.
        /// </summary>
        public void OpenAbout()
        {
            var version = typeof(SwAddin).Assembly.GetName().Version;
            var aboutModelView = new AboutViewModel(APPNAME, version.ToString()); 

            var aboutView = new AboutView();

            aboutModelView.OnRequestClose += delegate { aboutView.Close(); };
            aboutView.DataContext = aboutModelView;
            aboutView.ShowDialog();
        }

        /// <summary>
        /// Menu callback that passes a web address to Process.Start, as does the one below.
        /// </summary>
        public void VisitDordaFen()
        {
            Process.Start("https://dordafen.ca");
        }
        public void VisitBuyMeACoffee()
        {
            Process.Start("https://buymeacoffee.com/dordafen");
        }
        /// <summary>
        /// Enable-state callback in the host's convention, where 1 enables a command and 0 disables
        /// it; here 1 only while a drawing is active.
        /// </summary>
        public int EnableDwg()
        {
            var swDwg = (ModelDoc2)SwApp.ActiveDoc;
            if (swDwg == null)
            {
                return 0;
            }
            if (swDwg.GetType() == (int)swDocumentTypes_e.swDocDRAWING)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Returns 1 so the commands using it are always enabled.
        /// </summary>
        public int EnableAlways()
        {
            return 1;
        }

        /// <summary>
        /// Attaches application events first, then one handler per open document.
        /// </summary>
        public bool AttachEventHandlers()
        {
            AttachSwEvents();
            AttachEventsToAllDocuments();
            return true;

        }

        /// <summary>
        /// Walks the host's open documents with GetFirstDocument and GetNext and adds a handler for
        /// each untracked one; it also runs after file open and file new, which is how later
        /// documents are picked up.
        /// </summary>
        public void AttachEventsToAllDocuments()
        {

            var modDoc = (ModelDoc2)iSwApp.GetFirstDocument();
            while (modDoc != null)
            {
                if (!openDocs.Contains(modDoc))
                {
                    AttachModelDocEventHandler(modDoc);
                }
                modDoc = (ModelDoc2)modDoc.GetNext();
            }

        }

        /// <summary>
        /// Creates the handler for the document type, attaches its events and records it in
        /// openDocs. Returns false for null or for a type with no handler, and true both when a
        /// handler was added and when one already existed.
        /// </summary>
        public bool AttachModelDocEventHandler(ModelDoc2 modDoc)
        {
            if (modDoc == null)
                return false;

            DocumentEventHandler docHandler = null;

            if (!openDocs.Contains(modDoc))
            {
                switch (modDoc.GetType())
                {
                    case (int)swDocumentTypes_e.swDocPART:
                        {
                            docHandler = new PartEventHandler(modDoc, this);
                            break;

                        }

                    case (int)swDocumentTypes_e.swDocASSEMBLY:
                        {
                            docHandler = new AssemblyEventHandler(modDoc, this);
                            break;
                        }

                    case (int)swDocumentTypes_e.swDocDRAWING:
                        {
                            docHandler = new DrawingEventHandler(modDoc, this, _xmlDrawingData);
                            break;
                        }

                    default:
                        {
                            return false; //Unsupported document type
                        }
                }

                docHandler.AttachEventHandlers();
                openDocs.Add(modDoc, docHandler);
            }

            return true;


        }

        public bool DetachModelEventHandler(ModelDoc2 modDoc)
        {
            //Detaching event handlers appears to be problematic...
            openDocs.Remove(modDoc);


            // Removing the entry lets AttachEventsToAllDocuments add a fresh handler if the same
            // document object shows up again.
            return true;
        }

        /// <summary>
        /// Detaches the application events and every document handler. The keys are copied first so
        /// openDocs may change while handlers detach; the table itself is not cleared here.
        /// </summary>
        public bool DetachEventHandlers()
        {
            DetachSwEvents();

            //Close events for all documents
            var keys = new object[openDocs.Count];
            openDocs.Keys.CopyTo(keys, 0);
            foreach (ModelDoc2 modDoc in keys)
            {
                var docHandler = (DocumentEventHandler)openDocs[modDoc];
                docHandler.DetachEventHandlers();
            }
            return true;
        }

        private bool _docActiveChange;

        /// <summary>
        /// Only flags the change; SwIdleNotify does the pane update later, once no file open is in
        /// progress.
        /// </summary>
        public int OnDocChange()
        {
            _docActiveChange = true;
            return 0;
        }

        /// <summary>
        /// Loads the active document's stored XML into _xmlDrawingData as soon as the host reports
        /// a load; any read error is ignored.
        /// </summary>
        public int OnDocLoad(string docTitle, string docPath)
        {
            var swDwg = (ModelDoc2)iSwApp.ActiveDoc;
            try
            {
                ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref _xmlDrawingData);
            }
            catch (Exception)
            {
                // ignore
            }

            return 0;
        }

        /// <summary>
        /// _docLoading is true between the pre-open and post-open notifications; _docLoaded is set
        /// after an open and cleared by SwIdleNotify.
        /// </summary>
        private bool _docLoading;
        private bool _docLoaded;
        /// <summary>
        /// Ends the loading window and clears any pending active-change flag, because the
        /// _docLoaded branch of SwIdleNotify already updates the pane. It then attaches handlers to
        /// the newly opened documents.
        /// </summary>
        private int FileOpenPostNotify(string FileName)
        {
            _docLoading = false;
            _docActiveChange = false;
            _docLoaded = true;
            AttachEventsToAllDocuments();

            return 0;
        }
        private int FileOpenPreNotify(string FileName)
        {
            _docLoading = true;
            return 0;
        }
        /// <summary>
        /// Attaches a handler to the new document the same way as after an open.
        /// </summary>
        public int OnFileNew(object newDoc, int docType, string templateName)
        {
            AttachEventsToAllDocuments();
            return 0;
        }
        public int OnModelChange()
        {
            return 0;
        }

        #endregion

        /// <summary>
        /// Runs on idle and does the deferred work for the flags set by the other callbacks. The
        /// first idle after connect creates a trial when there is neither a purchase nor a trial,
        /// reads the licence again, checks for a new version and shows the trial notice. Next, a
        /// finished open or a pending active change refreshes the pane and the current sheet's
        /// check data, and a closing document refreshes the pane again. For a drawing, sheet data
        /// and sheet order are then refreshed on new threads.
        /// </summary>
        private int SwIdleNotify()
        {
            var swDwg = (ModelDoc2)iSwApp.ActiveDoc;

            if (_addinLoading)
            {
                _addinLoading = false;
                if (!DimIqLicenseInfo.ActivePurch && !DimIqLicenseInfo.ActiveTrial)
                {
                    // After the trial is created, the licence is read and validated again so
                    // ActiveTrial reflects it.
                    DimIqLicenseManager.CreateTrialIfValid(this);
                    var licenseKeys = DimIqLicenseManager.GetLicenseKeys(APPNAME);
                    DimIqLicenseInfo = DimIqLicenseManager.ValidateLicenseKey(licenseKeys, true, APPNAME);
                }

                RunVersionCheck();
                NotifyTrialDaysRemaining();
            }

            if (_docLoaded)
            {
                // After an open, true suppresses the incomplete-check toast; the active-change
                // branch is not taken here because FileOpenPostNotify cleared that flag.
                UpdateTaskPane(true);
                RemoveFullCheckData();
            }
            else if (_docActiveChange && !_docLoading)
            {
                // An active change that arrives while a file is still opening waits for a later
                // idle.
                _docActiveChange = false;
                UpdateTaskPane();
                RemoveFullCheckData();
            }

            if(DocClosing)
            {
                DocClosing = false;
                UpdateTaskPane();
            }

            if (General.ActiveDocIsDwg(swDwg))
            {
                // _docLoaded is cleared here, after the task pane update above has already used
                // it; for a part or assembly, below.
                if (_docLoaded)
                {
                    #region the xmlData is already loaded
                    // We loaded the doc in onFileOpen so the doc is already loaded into the dictionary
                    _docLoaded = false;
                    // The stored data was already read on load, so only the sheet data is stored;
                    // the sheet order pass is not started on this path.
                    var thread = new Thread(() => FindAndStoreSheetData());
                    thread.Start();
                    #endregion
                }
                else if (swDwg != null && !_docLoading && !CheckingSheetOrder && !ReadingSheetData)
                {
                    #region the xmlData is not already loaded

                    // Reached only when no file is opening and neither background pass is running,
                    // so passes do not overlap; otherwise every idle with a drawing active starts
                    // a new pass.
                    var thread = new Thread(() => FindAndStoreSheetData());
                    thread.Start();
                    #endregion

                    // The sheet order pass waits for the sheet read, so the two never change the
                    // drawing data at the same time.
                    if (swDwg != null && !_docLoading && !CheckingSheetOrder && !ReadingSheetData)
                    {
                        var sheetOrderThread = new Thread(() => { thread.Join(); AddOrUpdateSheetOrderList(); });
                        sheetOrderThread.Start();
                    }

                }
            }
            // A part or assembly has no sheets to read, so its load is done with the pane update.
            else _docLoaded = false;
            return 0;
        }

        /// <summary>
        /// async void so the idle callback does not wait for it. It reloads the cloud settings and
        /// shows a notice when a latest version is set. An exception escaping an async void method
        /// would go to the synchronization context, so all are caught here.
        /// </summary>
        public async void RunVersionCheck()
        {
            try
            {
                await AppSettingsDB.CloudAppSettings.RetrieveAppSettings(this);
                if (AppSettingsFromCloud.latestVersion != "")
                    CheckVersion.NotifyIfNewVersion(APPNAME, AppSettingsFromCloud.latestVersion);
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        private void NotifyTrialDaysRemaining()
        {
            try
            {
                // The notice shows only during a trial with a non-empty title. Clicking it opens
                // the premium tab, and delaySeconds is 6. Errors are dropped so the idle callback
                // carries on.
                if (DimIqLicenseInfo.ActiveTrial && DimIqLicenseInfo.NotifyTitle != "" && DimIqLicenseInfo.NotifyTitle != null)
                {
                    var click = new Action(() => OpenDimIqPremium());
                    HelperMethods.ShowToast(DimIqLicenseInfo.NotifyTitle, DimIqLicenseInfo.NotifyMessage,
                        NotificationType.Information, onClickAction: click, delaySeconds: 6);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on a background thread from SwIdleNotify and directly from
        /// AddOrUpdateSheetOrderList. ReadingSheetData stays true for the whole pass, including a
        /// 500 ms pause after storing, and is reset in finally even on error. While it is true,
        /// SwIdleNotify starts no new pass and RemoveFullCheckData waits.
        /// </summary>
        private void FindAndStoreSheetData()
        {
            var swDwg = (ModelDoc2)iSwApp.ActiveDoc;
            if (swDwg == null) return;
            ReadingSheetData = true;
            try
            {

                string TolClass = "";
                // The tolerance class comes from the document's view model when one exists;
                // otherwise an empty string is passed.
                if (docViewModels.ContainsKey(General.GetDocumentKey(swDwg)))
                {
                    TolClass = docViewModels[General.GetDocumentKey(swDwg)].TolClass;
                }

                // Licensed features count as enabled with either a purchase or a trial.
                ThirdPartyStorage.StoreDrawingData(swDwg, Tolerances, ref _xmlDrawingData, DimIqLicenseInfo.ActivePurch || DimIqLicenseInfo.ActiveTrial, TolClass);
                Thread.Sleep(500);
            }
            catch (Exception e)
            {
                HelperMethods.DisplayDebugErrorToast(e);
            }
            finally
            {
                ReadingSheetData = false;
            }
        }

        /// <summary>
        /// Trims the stored results to the current sheet, writes them back, recomputes the issue
        /// messages and copies them into the pane's results that need a full check. It first pumps
        /// window messages until neither background pass runs. It then claims ReadingSheetData
        /// itself so no new pass starts before it finishes.
        /// </summary>
        private void RemoveFullCheckData()
        {
            var swDwg = (ModelDoc2)iSwApp.ActiveDoc;
            if (swDwg == null) return;

            do
            {
                Application.DoEvents();
            } while (ReadingSheetData || CheckingSheetOrder);
            ReadingSheetData = true;

            try
            {
                // A return here still runs finally, so the flag is released for parts and
                // assemblies too.
                if (!General.ActiveDocIsDwg(swDwg))
                    return;

                int sheetIndex = General.GetCurrentSheetIndex(swDwg);

                var xmlDrawingData = ThirdPartyStorage.ReadXMLDrawingData(swDwg, ref _xmlDrawingData);

                // Keep only the entries that belong to the current sheet
                xmlDrawingData.DanglingDims = xmlDrawingData.DanglingDims?.ToList()
                    .Except(xmlDrawingData.DanglingDims?.ToList()
                    .Where(s => s.SheetIndex != sheetIndex)).ToArray();

                // Same filter as above. Except removes every entry whose SheetIndex differs from
                // the current sheet, and as a set operation it also collapses equal entries. A
                // null array stays null because ?. skips the whole chain. Example: indices {0,1,0}
                // with current sheet 0 keep the two sheet-0 entries, or one if they are equal.
                xmlDrawingData.TolThresholdDims = xmlDrawingData.TolThresholdDims?.ToList()
                    .Except(xmlDrawingData.TolThresholdDims?.ToList()
                    .Where(s => s.SheetIndex != sheetIndex)).ToArray();

#pragma warning disable CS0618 // Type or member is obsolete
                var serializedData = XmlData.SerializeXMLDrawingData(xmlDrawingData);

                // The trimmed data is written back to _xmlDrawingData before the issues are
                // computed.
                ThirdPartyStorage.WriteDataToDictionary(swDwg, serializedData, ref _xmlDrawingData);
                var issues = CheckMethods.GetDrawingIssueMessages(swDwg, false, this);

                TaskPaneViewModel docViewModel = null;
                if (docViewModels.ContainsKey(General.GetDocumentKey(swDwg)))
                {
                    docViewModel = docViewModels[General.GetDocumentKey(swDwg)];
                }
                // Iterate through each checkResult where RequiresFullCheck == true
                if (docViewModel != null)
                {
                    // Only results marked RequiresFullCheck are refreshed, matched by IssueId; a
                    // result with no matching issue keeps its old title and message.
                    foreach (var checkResult in docViewModel.CheckResults)
                    {
                        if (checkResult.RequiresFullCheck)
                        {
                            // Find the corresponding issue in issues
                            var issue = issues.FirstOrDefault(x => x.IssueId == checkResult.IssueId);

                            // Update the messages
                            if (issue != null)
                            {
                                checkResult.Title = issue.Title;
                                checkResult.Message = issue.Message;
                                checkResult.IssueDetails = issue.IssueDetails;
                            }
                        }
                    }
                }
#pragma warning restore CS0618 // Type or member is obsolete
            }
            catch (Exception e)
            {
                HelperMethods.DisplayDebugErrorToast(e);
            }
            finally
            {
                ReadingSheetData = false;
            }
        }

        /// <summary>
        /// Shared busy flags for the sheet-order and sheet-data passes; while either is true,
        /// SwIdleNotify starts no pass and RemoveFullCheckData waits.
        /// </summary>
        public bool CheckingSheetOrder = false;
        public bool ReadingSheetData = false;

        /// <summary>
        /// Compares the drawing's current sheet names with those last recorded for it, and the
        /// first call for a drawing only records the list. Later calls have ThirdPartyStorage move
        /// the stored data for a rename, a reorder or a removal, record the new list, and then
        /// store the sheet data again synchronously on this thread. CheckingSheetOrder stays set
        /// for the whole call, including a 500 ms pause, and is cleared on every path.
        /// </summary>
        public void AddOrUpdateSheetOrderList()
        {
            CheckingSheetOrder = true;
            ModelDoc2 swDwg = (ModelDoc2)iSwApp.ActiveDoc;
            if (swDwg != null)
            {
                try
                {
                    // Add the sheet order to the list in case there is a sheet change (used to detect if a sheet moves, or a sheet is deleted)
                    var currentSheetOrder = General.GetSheetOrder(swDwg);

                    // The Hashtable indexer returns null for a missing key, so the cast gives null
                    // on the first call, and the list is only used in the else branch.
                    var previousSheetOrder = (List<string>)_sheetOrder[swDwg];
                    if (!_sheetOrder.Contains(swDwg))
                    {
                        _sheetOrder.Add(swDwg, currentSheetOrder);
                    }
                    else
                    {
                        bool sheetRenamed = General.SheetRenamed(currentSheetOrder, previousSheetOrder);
                        bool sheetOrderChanged = General.SheetOrderChanged(currentSheetOrder, previousSheetOrder);
                        bool sheetRemoved = General.SheetRemoved(currentSheetOrder, previousSheetOrder);
                        bool hasStoredDataChanged = false;
                        // Only one kind of change is handled per pass, in the order rename,
                        // reorder, removal. An added sheet changes no stored data, but the stored
                        // order follows it, so the next pass compares against the current order.
                        if (sheetRenamed)
                        {
                            ThirdPartyStorage.UpdateRenamedSheet(swDwg, previousSheetOrder, currentSheetOrder, ref _xmlDrawingData);
                            hasStoredDataChanged = true;
                            _sheetOrder[swDwg] = currentSheetOrder;
                        }
                        else if (sheetOrderChanged)
                        {
                            // Update the drawing stored data based on what index their contents are on based on the changed sheet index
                            ThirdPartyStorage.SwapStoredSheetIndicies(swDwg, previousSheetOrder, currentSheetOrder, ref _xmlDrawingData);
                            hasStoredDataChanged = true;
                            _sheetOrder[swDwg] = currentSheetOrder;
                        }
                        else if (sheetRemoved)
                        {
                            // Update the stored data based on what sheet index their contents are on 
                            // Delete orphaned contents if the index points to a sheet index that doesn't exist anymore.
                            ThirdPartyStorage.ShiftStoredSheetIndiciesOnRemoveSheet(swDwg, previousSheetOrder, currentSheetOrder, ref _xmlDrawingData);
                            hasStoredDataChanged = true;
                            _sheetOrder[swDwg] = currentSheetOrder;
                        }
                        else if (currentSheetOrder.Count > previousSheetOrder.Count)
                            _sheetOrder[swDwg] = currentSheetOrder;

                        // Sheet data is stored again within this pass after any move of stored
                        // data, so ReadingSheetData is raised while CheckingSheetOrder is still
                        // true.
                        if (hasStoredDataChanged)
                        {
                            FindAndStoreSheetData();
                        }
                    }



                    Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    HelperMethods.DisplayDebugErrorToast(e);
                }
                finally
                {
                    CheckingSheetOrder = false;
                }
            }
            else
            {
                CheckingSheetOrder = false;
            }
        }

        #region Event Handler Functions
        /// <summary>
        /// Host call that hands over the partner class factory; SetPartnerKey is tried, and any
        /// exception is ignored so loading continues.
        /// </summary>
        public void IdentifyToSW(object ClassFactory)
        {
            ISwPEClassFactory swPEClassFactory = (ISwPEClassFactory)ClassFactory;
            object obj = null;
            try
            {
                swPEClassFactory.SetPartnerKey("YOUR_PARTNER_KEY", out obj);
            }
            catch (Exception)
            { // pre 2022 sp2 doesn't support the function
            }
        }
        #endregion
    }
    #endregion
}
