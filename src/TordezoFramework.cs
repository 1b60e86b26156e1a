/*
 * Drives the platform's application object on behalf of a console tool, printing its progress to
 * the console. Initialize creates a FrameworkEventHandler and registers it with the platform. It
 * must succeed before OpenConnection, DBUpdate or CancelledUpdate are used, because those reach
 * that handler by casting it. While a database opens, the handler answers platform prompts: it
 * uses DBUpdate to decide whether to upgrade an outdated database, and it records a refusal in
 * CancelledUpdate, which OpenConnection clears before each open. Once a database is open,
 * RebuildCatalog stamps commit parameters, InstallSXM installs an add-on after comparing versions
 * through GetAddonStatus, and InstallPKG assigns actions to a package's whole component tree
 * before processing it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using VBA;

using DynaILib;
using DynaDataLib;
using DynaFoundation;
using DynaPhoenixFoundation;
using DynaDBMngmt;
using DynaDataMngmt;
using DynaUtils;
using Tordezo.Extensibility.Packages;
using Tordezo.Extensibility.Packages.Component;
using Tordezo.Foundation;

namespace Tordezo.Tools.NetworkUtils
{
    partial class TordezoFramework
    {
        #region Declarations
        private string _configPath = null;
        /// <summary>
        /// Set on the first read of PhoenixApplication and kept for the life of this object.
        /// </summary>
        private CPhoenixApp _phoenixApp = null;
        /// <summary>
        /// Null until InitializeFramework runs, which is the only place it is assigned, always as a
        /// FrameworkEventHandler; the casts in DBUpdate and CancelledUpdate rely on this.
        /// </summary>
        private IEventHandler _eventHandler = null;
        #endregion

        #region Properties

        /// <summary>
        /// Passes through to the handler, so Initialize must have run first, or the cast yields
        /// null and the access throws. The platform reads this value when it asks whether to update
        /// an outdated database.
        /// </summary>
        internal Info.DBUpdateEnum DBUpdate
        {
            get { return (_eventHandler as FrameworkEventHandler).DBUpdate; }
            set { (_eventHandler as FrameworkEventHandler).DBUpdate = value; }
        }

        /// <summary>
        /// True once the handler has declined a database update since OpenConnection last reset it.
        /// It is read-only here because only the handler sets it to true.
        /// </summary>
        internal bool CancelledUpdate
        {
            get { return (_eventHandler as FrameworkEventHandler).CancelledUpdate; }
        }

        internal CConnection Connection
        {
            get { return Instances.Application.AppObject.Database.Connection; }
        }

        internal bool Connected
        {
            get { return Initialized && Instances.Application.Database.Connection != null; }
        }

        /// <summary>
        /// Returns false without touching the database when initialization fails. With an empty
        /// Username, no login object is built and null is passed; otherwise the entry's credentials
        /// go unhashed as an administrator login. The database is opened over TCP/IP with a 30
        /// second timeout and the active company selected.
        /// </summary>
        internal bool OpenConnection(ConfigEntry entry)
        {
            if (!Initialize())
                return false;

            // Cleared before each database, so CancelledUpdate speaks only of this one.
            (_eventHandler as FrameworkEventHandler).CancelledUpdate = false;
            CLoginInfo login = null;
            try
            {
                NetworkProtocolEnum networkProtocol = NetworkProtocolEnum.npTCPIP;
                if (!string.IsNullOrEmpty(entry.Username))
                {
                    login = new CLoginInfoClass();
                    login.UserType = UserTypeEnum.utAdministrator;
                    login.UserName = entry.Username;
                    login.PasswordIsHashed = false;
                    login.Password = entry.Password;
                }
                // The login is passed by ref, so the finally block releases whatever object the
                // variable holds after this call.
                return Instances.Application.Database.DatabaseObject.OpenDatabase(string.Empty, string.Empty, string.Empty, string.Empty, ref networkProtocol, 30, entry.ConnectionString, ref login, SelectCompanyOptionEnum.caActiveCompany, DBMSEnum.dbmsJETModC);
            }
            finally
            {
                if (login != null)
                    if (Marshal.IsComObject(login))
                        Marshal.ReleaseComObject(login);
            }
        }

        /// <summary>
        /// Does nothing when no database is open, so it can follow a failed OpenConnection.
        /// </summary>
        internal void CloseConnection()
        {
            if (Instances.Application.Database.Connection != null)
                Instances.Application.Database.CloseDatabase();
        }

        /// <summary>
        /// After the first success this returns true without creating a second event handler, so it
        /// can be called before every database.
        /// </summary>
        internal bool Initialize()
        {
            if (Initialized)
                return true;

            return InitializeFramework(0);
        }

        /// <summary>
        /// Creates the event handler and hands it to the platform's initialization, which sends
        /// its prompts and errors there from then on.
        /// </summary>
        private bool InitializeFramework(int parentWindow)
        {
            _eventHandler = new FrameworkEventHandler();
            Instances.Application.InitializeFramework(_eventHandler, parentWindow);
            return Initialized;
        }

        /// <summary>
        /// Created on first access and then cached, so every caller shares one instance.
        /// </summary>
        internal CPhoenixApp PhoenixApplication
        {
            get
            {
                if (_phoenixApp == null)
                    _phoenixApp = new CPhoenixAppObjectClass().PhoenixApplication;
                return _phoenixApp;
            }
        }

        /// <summary>
        /// Directory holding the running assembly, not the process's current working directory.
        /// </summary>
        internal string AppPath
        {
            get { return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); }
        }

        internal string ConfigPath
        {
            get { return _configPath; }
            set { _configPath = value; }
        }

        /// <summary>
        /// Requires an open database and writes eight DynaParams rows. The users and data-object
        /// commits each get a new GUID and 'Admin' as committer. All three date parameters get the
        /// same timestamp, because now is captured once. Every statement uses a 30 second timeout,
        /// and recordsAffected and threadid are overwritten each time and not read afterwards.
        /// </summary>
        internal void RebuildCatalog()
        {
            int recordsAffected = 0;
            int threadid = 0;
            DateTime now = DateTime.Now;
            // The "b" format gives 38 characters: 32 hex digits with hyphens, wrapped in braces.
            string usersGuid = Guid.NewGuid().ToString("b");
            string dataObjectsGuid = Guid.NewGuid().ToString("b");
            // Joins both GUIDs, as in {aaaa-...}{bbbb-...}, giving 76 characters.
            string viewsGuid = usersGuid + dataObjectsGuid;

            CConnection connection = Instances.Application.AppObject.Database.Connection;
            connection.Execute(@"UPDATE DynaParams SET ParamValue='" + usersGuid + @"' WHERE ParamName='LastCommitUsers'", ref recordsAffected, ref threadid, 30, null, false);
            connection.Execute(@"UPDATE DynaParams SET ParamValue='Admin' WHERE ParamName='LastCommitUsersBy'", ref recordsAffected, ref threadid, 30, null, false);
            connection.Execute(@"UPDATE DynaParams SET ParamValue='" + FormatISODate(now) + @"' WHERE ParamName='LastCommitUsersDate'", ref recordsAffected, ref threadid, 30, null, false);
            connection.Execute(@"UPDATE DynaParams SET ParamValue='" + dataObjectsGuid + @"' WHERE ParamName='LastCommit'", ref recordsAffected, ref threadid, 30, null, false);
            connection.Execute(@"UPDATE DynaParams SET ParamValue='Admin' WHERE ParamName='LastCommitBy'", ref recordsAffected, ref threadid, 30, null, false);
            connection.Execute(@"UPDATE DynaParams SET ParamValue='" + FormatISODate(now) + @"' WHERE ParamName='LastCommitDate'", ref recordsAffected, ref threadid, 30, null, false);
            connection.Execute(@"UPDATE DynaParams SET ParamValue='" + FormatISODate(now) + @"' WHERE ParamName='LastCommitDataObjects'", ref recordsAffected, ref threadid, 30, null, false);
            connection.Execute(@"UPDATE DynaParams SET ParamValue='" + viewsGuid + @"' WHERE ParamName='LastCommitViewsRefresh'", ref recordsAffected, ref threadid, 30, null, false);
        }

        /// <summary>
        /// Uses a 24-hour clock with no time zone, for example 2024-03-05 14:07:09. The invariant
        /// culture keeps these separators whatever the current culture is.
        /// </summary>
        internal static string FormatISODate(DateTime time)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}", time);
        }
        #endregion

        #region Private
        /// <summary>
        /// Read from the platform on every access rather than cached, so it reflects the platform's
        /// current state.
        /// </summary>
        private bool Initialized
        {
            get { return Instances.Application.AppObject.IsFrameworkInitialized; }
        }

        /// <summary>
        /// Reads the whole file into memory, builds the add-on from those bytes and acts on how it
        /// compares with the installed list. An installed copy of the same or a higher version
        /// counts as success without installing. An unknown comparison returns false, and any
        /// exception, such as a missing file, is printed and returns false.
        /// </summary>
        internal bool InstallSXM(string sxmfile, IAddons installedAddons)
        {
            IAddon addon = null;
            try
            {
                bool bRet = false;
                byte[] data = File.ReadAllBytes(sxmfile);
                addon = Utils.GetAddonFromData(data);
                switch (GetAddonStatus(addon, installedAddons))
                {
                    case Info.AddonStateEnum.asNotInstalled:
                        Console.Write("Installing sxm...");
                        bRet = addon.Install(installedAddons, null);
                        if(bRet)
                            Console.WriteLine("SXM installation successfull");
                        break;
                    case Info.AddonStateEnum.asInstalledSameVersion:
                        Console.WriteLine("This version of the sxm is already installed in this database");
                        bRet = true;
                        break;
                    // An older installed version is handled by installing over it, with the same
                    // call as a fresh install.
                    case Info.AddonStateEnum.asInstalledLowerVersion:
                        Console.Write("Installing sxm...");
                        bRet = addon.Install(installedAddons, null);
                        if (bRet)
                            Console.WriteLine("SXM installation successfull");
                        break;
                    case Info.AddonStateEnum.asInstalledHigherVersion:
                        Console.WriteLine("A higher version of the sxm is already installed in this database");
                        bRet = true;
                        break;
                    // Reached when a shared version part is not a plain integer, for example
                    // "1.2b" against "1.3"; bRet stays false.
                    case Info.AddonStateEnum.asUnknown:
                        Console.WriteLine("Unable to determine addon installed status in this database");
                        break;
                }

                return bRet;
            }
            catch(Exception e)
            {
                Console.WriteLine("installsxm failed: " + e.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including after an exception, whenever the add-on was built.
                if (addon != null)
                    if (Marshal.IsComObject(addon))
                        Marshal.ReleaseComObject(addon);
            }
        }

        /// <summary>
        /// Returns true only when the package is signed and ProcessComponents succeeds. An unsigned
        /// package, a failed processing or any exception prints a message and returns false.
        /// Actions are assigned to the full component tree before processing starts, and the
        /// progress handler is attached to this package object.
        /// </summary>
        internal bool InstallPKG(string pkgfile, ComponentAction binaryAction, ComponentAction addonAction, ComponentAction autotaskAction, ComponentAction outlookAction, ComponentAction recordAction, string customPath)
        {
            try
            {
                Package package = new Package(pkgfile);
                if (package != null)
                {
                    // The package name is stored as language XML and resolved for the current
                    // display culture.
                    Console.WriteLine("Installing package '" + Instances.Application.Languages.GetLangFromXML(package.Name, Instances.Application.Languages.DisplayCulture) + "' (" + package.Version + ") ...");
                    if (package.Signed)
                    {
                        SetComponentsInfo(package.Components, binaryAction, addonAction, autotaskAction, outlookAction, recordAction, customPath);
                        package.ComponentProgress += new Package.ComponentProgressDelegate(package_ComponentProgress);
                        if (package.ProcessComponents(Instances.Application.AppObject.Database.Connection))
                        {
                            Console.WriteLine("Package installation successfull");
                            return true;
                        }
                        else
                            Console.WriteLine("installpkg failed: ProcessComponents failed");
                    }
                    else
                        Console.WriteLine("installpkg failed: Cannot install an unsigned package, please sign it first and retry");
                }
                else
                    Console.WriteLine("installpkg failed: could not load package file, the file may be corrupted or in an invalid format");
            }
            catch (Exception e)
            {
                Console.WriteLine("installpkg failed: " + e.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Prints nothing for components with no action, and prints any action other than caInstall
        /// as uninstall. While percent is below 100, the cursor goes back to where the line began,
        /// so the next report overwrites it. At 100 the cursor stays below, so the final line
        /// remains: for example, reports of 40 then 100 leave one line reading 100%.
        /// </summary>
        void package_ComponentProgress(Component component, int percent)
        {
            if (component.Action != ComponentAction.caNone)
            {
                int x = Console.CursorLeft;
                int y = Console.CursorTop;
                Console.WriteLine("Component '" + component.Description + "' (" + (component.Action == ComponentAction.caInstall ? "install" : "uninstall") + ") progress: " + Convert.ToString(percent) + "%");
                if (percent < 100)
                    Console.SetCursorPosition(x, y);
            }
        }

        /// <summary>
        /// Walks the component tree depth first, gives each component the action chosen for its
        /// type and recurses into subcomponents. Bootstrap components share recordAction with
        /// records. An unknown type is reported but keeps its current action, and its subcomponents
        /// are still visited.
        /// </summary>
        private void SetComponentsInfo(Components components, ComponentAction binaryAction, ComponentAction addonAction, ComponentAction autotaskAction, ComponentAction outlookAction, ComponentAction recordAction, string customPath)
        {
            foreach (Component component in components)
            {
                switch (component.Type)
                {
                    case Component.ComponentType.ctAddon:
                        component.Action = addonAction;
                        break;
                    case Component.ComponentType.ctAutotask:
                        component.Action = autotaskAction;
                        break;
                    case Component.ComponentType.ctBinary:
                        // Only binaries get their install path rewritten, and only when a custom
                        // path is given.
                        if (!string.IsNullOrEmpty(customPath))
                            component.InstallPath = ReplaceComponentRelativeInstallPath(component.InstallPath, customPath);
                        component.Action = binaryAction;
                        break;
                    case Component.ComponentType.ctBootstrap:
                        component.Action = recordAction;
                        break;
                    case Component.ComponentType.ctOutlook:
                        component.Action = outlookAction;
                        break;
                    case Component.ComponentType.ctRecord:
                        component.Action = recordAction;
                        break;
                    default:
                        Console.WriteLine("SetComponentAction failed: Unknown component type");
                        break;
                }

                if (component.SubComponents.Count > 0)
                    SetComponentsInfo(component.SubComponents, binaryAction, addonAction, autotaskAction, outlookAction, recordAction, customPath);
            }
        }

        /// <summary>
        /// Replaces every occurrence of each placeholder with customPath, case-sensitively. For
        /// example, "$app_path\Bin" with customPath "D:\Tools" becomes "D:\Tools\Bin". A path
        /// without placeholders comes back unchanged.
        /// </summary>
        private string ReplaceComponentRelativeInstallPath(string installPath, string customPath)
        {
            string[] pathconst = { @"$app_path", @"$data_path", @"$doc_path" };
            string path = installPath;
            for (int i = 0; i < pathconst.GetLength(0); i++)
                path = path.Replace(pathconst[i], customPath);
            return path;
        }

        /// <summary>
        /// The result describes the installed copy relative to the given add-on:
        /// asInstalledLowerVersion means the installed one is older. Only the first installed
        /// add-on with a matching ID is examined. IDs and versions are matched with string.Compare,
        /// which is case-sensitive and culture-aware.
        /// </summary>
        internal Info.AddonStateEnum GetAddonStatus(IAddon addon, IAddons installedAddons)
        {
            int v1 = 0, v2 = 0;

            foreach (IAddon installedAddon in installedAddons)
            {
                if (string.Compare(installedAddon.Identification.ID, addon.Identification.ID) == 0)
                {
                    if (string.Compare(installedAddon.Identification.Version, addon.Identification.Version) == 0)
                        return Info.AddonStateEnum.asInstalledSameVersion;

                    // Empty parts are dropped, so "1..2" reads as two parts, 1 and 2.
                    string[] sAddonVersion = addon.Identification.Version.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] sInstalledAddonVersion = installedAddon.Identification.Version.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    // Compares part by part as integers up to the shorter length, and the first
                    // unequal part decides. For example, new "2.10" against installed "2.9": 2
                    // equals 2, then 10 > 9 gives asInstalledLowerVersion, whereas a plain string
                    // comparison would order them the other way.
                    for (int i = 0; i < (sAddonVersion.Length > sInstalledAddonVersion.Length ? sInstalledAddonVersion.Length : sAddonVersion.Length); i++)
                    {
                        // A non-numeric or out-of-range part in either version ends the comparison
                        // as asUnknown.
                        if (int.TryParse(sAddonVersion[i], out v1) && int.TryParse(sInstalledAddonVersion[i], out v2))
                        {
                            if (v1 > v2)
                                return Info.AddonStateEnum.asInstalledLowerVersion;
                            else if (v1 < v2)
                                return Info.AddonStateEnum.asInstalledHigherVersion;
                        }
                        else
                            return Info.AddonStateEnum.asUnknown;
                    }
                    
                    // This is reached only when every shared part is equal but the strings differ,
                    // for example through extra parts or leading zeros. Equal-length versions such
                    // as "1.01" against "1.1" are the same version.
                    if(sAddonVersion.Length > sInstalledAddonVersion.Length)
                        return Info.AddonStateEnum.asInstalledLowerVersion;
                    if (sAddonVersion.Length < sInstalledAddonVersion.Length)
                        return Info.AddonStateEnum.asInstalledHigherVersion;
                    return Info.AddonStateEnum.asInstalledSameVersion;
                }
            }
            // No installed add-on has this ID, which includes an empty list.
            return Info.AddonStateEnum.asNotInstalled;
        }
        #endregion
    }

    /// <summary>
    /// Holds the state shared with TordezoFramework: the update policy it applies and whether an
    /// update was declined. The platform reaches it through _IEventHandler for errors and messages.
    /// </summary>
    class FrameworkEventHandler : IEventHandler, _IEventHandler
    {
        #region Declarations
        /// <summary>
        /// The default asks on the console, which blocks until a key is pressed.
        /// </summary>
        private Info.DBUpdateEnum _dbUpdate = Info.DBUpdateEnum.dbuAsk;
        private bool _cancelledUpdate = false;
        #endregion

        #region Properties
        internal Info.DBUpdateEnum DBUpdate
        {
            get { return _dbUpdate; }
            set { _dbUpdate = value; }
        }

        internal bool CancelledUpdate
        {
            get { return _cancelledUpdate; }
            set { _cancelledUpdate = value; }
        }
        #endregion

        #region IEventHandler Members

        /// <summary>
        /// Prints the error inside a frame of 79 asterisks and returns eaAbortAll for every error.
        /// </summary>
        ErrorActionEnum _IEventHandler.HandleError(int ErrorNumber, string ErrorDescription, string Project, string Module, string Procedure, int ErrorLine)
        {
            Console.WriteLine("");
            Console.WriteLine(new string('*', 79));
            Console.WriteLine("An unexpected error occured, aborting process: Error code: " + Convert.ToString(ErrorNumber));
            Console.WriteLine("Description: " + ErrorDescription);
            Console.WriteLine("Project: " + Project + " Module: " + Module + " Procedure: " + Procedure + " Line: " + Convert.ToString(ErrorLine));
            Console.WriteLine(new string('*', 79));
            Console.WriteLine("");
            return ErrorActionEnum.eaAbortAll;
        }

        /// <summary>
        /// Messages with the listed GUIDs are answered without user interaction, some with a
        /// console note. Any other message falls through to the platform's own message box.
        /// Connected users are answered yes, which the console note reports as kicking them out.
        /// </summary>
        VbMsgBoxResult _IEventHandler.HandleMessage(string Prompt, VbMsgBoxStyle Buttons, string Title, string MessageGUID)
        {
            switch (MessageGUID)
            {
                case "{94868566-13C0-426D-89EC-68447E72FEC3}":
                case "{13CE62CA-CA3F-4CF6-8304-C4FC8DE96642}":
                    return VbMsgBoxResult.vbNo;
                case "{241A368A-DBB7-4420-B98F-B5E4850D7979}":
                    Console.WriteLine("Access denied to this database using the configured credentials");
                    return VbMsgBoxResult.vbOK;
                case "{66685F35-E98D-45C9-A75D-41E896550869}":
                    return VbMsgBoxResult.vbYes;
                case "{5924BB83-E31B-41DF-9072-A66642AB23FC}":
                    Console.WriteLine("Users are connected to the database, kicking them out...");
                    return VbMsgBoxResult.vbYes;
                case "{461346AB-76EB-4A9B-8A26-0B99593DA06F}":
                    return VbMsgBoxResult.vbNo;
                case "{DF01B3BD-0BDD-44AF-AC87-59A35F920F0F}":	// update database?
                    Console.WriteLine("This database is not up to date");
                    // The answer follows DBUpdate. Every declining path in the three named cases
                    // also sets _cancelledUpdate, which OpenConnection cleared beforehand.
                    switch (_dbUpdate)
                    {
                        case Info.DBUpdateEnum.dbuAsk:
                            Console.WriteLine("dbupdate set to 'ask'. Do you want to update this database? (Y/N): ");
                            // Reads one key without echoing it. Only y or Y updates; any other
                            // key, including n or N, declines.
                            ConsoleKeyInfo key = Console.ReadKey(true);
                            switch (key.KeyChar)
                            {
                                case 'y':
                                    Console.WriteLine("Updating database...");
                                    return VbMsgBoxResult.vbYes;
                                case 'Y':
                                    Console.WriteLine("Updating database...");
                                    return VbMsgBoxResult.vbYes;
                                case 'n':
                                    _cancelledUpdate = true;
                                    return VbMsgBoxResult.vbNo;
                                case 'N':
                                    _cancelledUpdate = true;
                                    return VbMsgBoxResult.vbNo;
                                default:
                                    _cancelledUpdate = true;
                                    Console.WriteLine("Unhandled response received, skipping this database");
                                    return VbMsgBoxResult.vbNo;
                            }
                        case Info.DBUpdateEnum.dbuYes:
                            Console.WriteLine("Updating database...");
                            return VbMsgBoxResult.vbYes;
                        case Info.DBUpdateEnum.dbuNo:
                            _cancelledUpdate = true;
                            return VbMsgBoxResult.vbNo;
                    }
                    // Reached only for a DBUpdate value outside the three named ones, which
                    // declines without setting the cancelled flag.
                    return VbMsgBoxResult.vbNo;
            }

            // A new utility object is created for each message and released afterwards, even if
            // showing the message throws.
            CUtils utils = new CUtilsClass();
            try
            {
                return utils.ShowMessage(Prompt, Buttons, Title);
            }
            finally
            {
                if (Marshal.IsComObject(utils))
                    Marshal.ReleaseComObject(utils);
            }
        }
        #endregion
    }
}
