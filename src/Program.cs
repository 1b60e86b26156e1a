/*
 * Command-line entry point that either maintains the stored connection list or deploys addon (sxm)
 * and package (pkg) files to every connection. Arguments are parsed once into a switch dictionary.
 * con_remove, con_add and con_list may all run in one call, and any of them suppresses deployment.
 * Deployment initializes the framework, sets the update mode and loads stored entries plus an
 * optional /connectionstring entry. For each entry it then opens a connection, installs the
 * requested files, rebuilds the catalog after a successful install, and closes the connection.
 */
namespace Tordezo.Tools.NetworkUtils
{
  using System;
  using System.IO;
  using System.Runtime.InteropServices;
  using DynaAddon;
  using DynaILib;
  using Tordezo.Foundation;
  using Tordezo.Extensibility.Packages;

  partial class Program
  {
    /// <summary>
    /// The COM objects below are created on this thread, which STAThread places in a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      TordezoFramework framework = new TordezoFramework();
      // Keys carry no slash; "/con_add x" yields key "con_add" with value "x".
      System.Collections.Generic.Dictionary<string, string> commands = ConsoleUtils.GetArgsDictionary(args);
      ConfigFile config = new ConfigFile();
      bool configAction = false;
      string username = string.Empty;
      string password = string.Empty;
      string customName = string.Empty;

      // These three values feed both con_add and the entry built from /connectionstring.
      if (commands.ContainsKey("name")) customName = commands["name"];
      if (commands.ContainsKey("username")) username = commands["username"];
      if (commands.ContainsKey("password")) password = commands["password"];

      // No commands -> show usage
      if (args.Length == 0) ShowUsage();
      else
      {
        // Config file management actions
        if (commands.ContainsKey("con_remove"))
        {
          // A switch given with no value is stored as an empty string, which catches "/con_remove"
          // on its own.
          if (String.IsNullOrEmpty(commands["con_remove"]))
            Console.WriteLine("con_remove failed: You must specify a config index to remove from the configuration file");
          else
          {
            int id = 0;
            // Text that isn't a number or overflows Int32 fails TryParse. The range check is left
            // to RemoveConfig.
            if (Int32.TryParse(commands["con_remove"], out id)) config.RemoveConfig(id);
            else
              Console.WriteLine("con_remove failed: The index specified is not a valid number");
          }
          configAction = true;
        }

        // Runs after con_remove on the same ConfigFile. Because the document is cached, both
        // actions edit and save the same loaded copy.
        if (commands.ContainsKey("con_add"))
        {
          if (String.IsNullOrEmpty(commands["con_add"]))
            Console.WriteLine("con_add failed: You must specify a connection string to add to the configuration file");
          else
            config.AddConfig(commands["con_add"], customName, username, password);
          configAction = true;
        }

        // Prints the list as filled by the first load in this run, so entries removed or added
        // earlier in the same call still show as they were.
        if (commands.ContainsKey("con_list"))
        {
          config.ListConfig();
          configAction = true;
        }

        // If no configuration file maintenance, proceed to install sxm/pkg files
        if (!configAction)
        {
          // A run with arguments but none of these switches, and no config action, just prints
          // usage.
          if (commands.ContainsKey("deploysxm") || commands.ContainsKey("deploypkg") || commands.ContainsKey("dbupdate"))
          {
            if (framework.Initialize())
            {
              Console.WriteLine("Tordezo Framework initialized...");
              // DBUpdate is set only when /dbupdate is given. The words are matched
              // case-sensitively, so "Yes" falls back to ask.
              if (commands.ContainsKey("dbupdate"))
              {
                if (!String.IsNullOrEmpty(commands["dbupdate"]))
                {
                  switch (commands["dbupdate"])
                  {
                    case "ask":
                      framework.DBUpdate = Info.DBUpdateEnum.dbuAsk;
                      break;
                    case "yes":
                      framework.DBUpdate = Info.DBUpdateEnum.dbuYes;
                      break;
                    case "no":
                      framework.DBUpdate = Info.DBUpdateEnum.dbuNo;
                      break;
                    default:
                      framework.DBUpdate = Info.DBUpdateEnum.dbuAsk;
                      Console.WriteLine("Invalid dbupdate mode specified, defaulting to 'ask'");
                      break;
                  }
                }
                else
                {
                  framework.DBUpdate = Info.DBUpdateEnum.dbuAsk;
                  Console.WriteLine("No dbupdate mode specified, defaulting to 'ask'");
                }
              }

              // Must run before the custom entry is added, because the first OpenConfig clears the
              // list before refilling it.
              config.OpenConfig();
              if (commands.ContainsKey("connectionstring"))
              {
                // The custom entry lives only in memory, is never saved, and is processed after
                // the stored entries.
                if (!String.IsNullOrEmpty(commands["connectionstring"]))
                  config.Add(new ConfigEntry(commands["connectionstring"], "Custom Connection", username, password));
              }

              // Zero here means neither the file nor /connectionstring supplied an entry.
              if (config.Count > 0)
              {
                // Used only to read installed addons for each connection; it is released in the
                // finally block below.
                CUtils utils = new CUtilsClass();
                try
                {
                  bool installSxm = false;
                  bool installPkg = false;

                  // Each file path is checked once before the loop. A bad sxm path skips the sxm
                  // install on every connection, while a valid pkg can still be deployed.
                  if (commands.ContainsKey("deploysxm"))
                  {
                    if (!String.IsNullOrEmpty(commands["deploysxm"]))
                    {
                      if (File.Exists(commands["deploysxm"]))
                        installSxm = true;
                      else
                        Console.WriteLine("deploysxm failed: the sxm file path provided is not valid");
                    }
                    else Console.WriteLine("deploysxm failed: a sxm file path is required");
                  }

                  if (commands.ContainsKey("deploypkg"))
                  {
                    if (!String.IsNullOrEmpty(commands["deploypkg"]))
                    {
                      if (File.Exists(commands["deploypkg"]))
                        installPkg = true;
                      else
                        Console.WriteLine("deploypkg failed: the pkg file path provided is not valid");
                    }
                    else Console.WriteLine("deploypkg failed: a pkg file path is required");
                  }

                  // Entries are processed in list order. A failed open prints a message and moves
                  // on, and CloseConnection runs after every entry whether or not the connection
                  // opened.
                  foreach (ConfigEntry config_entry in config)
                  {
                    Console.WriteLine(new string('-', 79));
                    Console.WriteLine("Opening connection on " + (string.IsNullOrEmpty(config_entry.Name) ? config_entry.ConnectionString : config_entry.Name));
                    if (framework.OpenConnection(config_entry))
                    {
                      if (installSxm)
                      {
                        Console.WriteLine("Gathering installed addons informations... ");
                        // Read anew for each connection and handed to InstallSXM. The returned COM
                        // object is released in the finally block.
                        IAddons installedAddons = utils.GetInstalledAddons(framework.Connection);
                        try
                        {
                          if (commands.ContainsKey("addon_list")) ListAddons(installedAddons);
                          // The catalog is rebuilt only after a successful install. When both file
                          // kinds are requested, the sxm install runs before the pkg install on
                          // each connection.
                          if (framework.InstallSXM(commands["deploysxm"], installedAddons))
                            framework.RebuildCatalog();
                          else
                            Console.WriteLine("SXM installation failed");
                        }
                        finally
                        {
                          if (Marshal.IsComObject(installedAddons)) Marshal.ReleaseComObject(installedAddons);
                        }
                      }
                      if (installPkg)
                      {
                        // globalAction starts as install and becomes the default for every
                        // component type, and each specific switch overrides only its own type.
                        // Example: /globalaction uninstall /addonaction install gives uninstall
                        // everywhere except addons. The actions are recomputed for each
                        // connection, so a message about an invalid word repeats per entry.
                        Tordezo.Extensibility.Packages.Component.ComponentAction globalAction = Tordezo.Extensibility.Packages.Component.ComponentAction.caInstall;
                        SetActionFromArgs(commands, "globalaction", ref globalAction);
                        Tordezo.Extensibility.Packages.Component.ComponentAction binaryAction = globalAction;
                        Tordezo.Extensibility.Packages.Component.ComponentAction addonAction = globalAction;
                        Tordezo.Extensibility.Packages.Component.ComponentAction autoTaskAction = globalAction;
                        Tordezo.Extensibility.Packages.Component.ComponentAction outlookAction = globalAction;
                        Tordezo.Extensibility.Packages.Component.ComponentAction recordAction = globalAction;
                        SetActionFromArgs(commands, "binaryaction", ref binaryAction);
                        SetActionFromArgs(commands, "addonaction", ref addonAction);
                        SetActionFromArgs(commands, "autotaskaction", ref autoTaskAction);
                        SetActionFromArgs(commands, "outlookaction", ref outlookAction);
                        SetActionFromArgs(commands, "recordaction", ref recordAction);

                        string binaryPath = string.Empty;
                        // Empty when /binarypath is absent; it is passed through unchanged.
                        if (commands.ContainsKey("binarypath")) binaryPath = commands["binarypath"];
                        if (framework.InstallPKG(commands["deploypkg"], binaryAction, addonAction, autoTaskAction, outlookAction, recordAction, binaryPath))
                          framework.RebuildCatalog();
                        else
                          Console.WriteLine("Package installation failed");
                      }
                    }
                    else
                    {
                      // CancelledUpdate separates a cancelled update from other connection
                      // failures, so each gets its own message.
                      if (framework.CancelledUpdate) Console.WriteLine("Update cancelled by user");
                      else Console.WriteLine("Database connection failed on " + (string.IsNullOrEmpty(config_entry.Name) ? config_entry.ConnectionString : config_entry.Name));
                    }
                    framework.CloseConnection();
                  }
                  Console.WriteLine(new string('-', 79));
                  Console.WriteLine("Process completed");
                }
                finally
                {
                  if (Marshal.IsComObject(utils)) Marshal.ReleaseComObject(utils);
                }
              }
              else
              {
                Console.WriteLine("There are no connectionstrings to process, either in the");
                Console.WriteLine("configuration file or provided by the /connectionstring parameter");
              }
            }
            else
              Console.WriteLine("Tordezo Framework initialization failed!");
          }
          else
            ShowUsage();
        }
      }
    }

    /// <summary>
    /// Sets action from the word given to the switch, when the switch is present. A word other
    /// than install, uninstall or nochange prints a message and leaves the action as it was.
    /// </summary>
    private static void SetActionFromArgs(System.Collections.Generic.Dictionary<string, string> commands, string switchName, ref Tordezo.Extensibility.Packages.Component.ComponentAction action)
    {
      if (!commands.ContainsKey(switchName)) return;
      // Matching is case-sensitive, and an empty value from a switch given with no word also lands
      // in the default branch.
      switch (commands[switchName])
      {
        case "install":
          action = Tordezo.Extensibility.Packages.Component.ComponentAction.caInstall;
          break;
        case "uninstall":
          action = Tordezo.Extensibility.Packages.Component.ComponentAction.caUninstall;
          break;
        case "nochange":
          action = Tordezo.Extensibility.Packages.Component.ComponentAction.caNone;
          break;
        default:
          Console.WriteLine("Invalid " + switchName + " specified, keeping the default action");
          break;
      }
    }

    /// <summary>
    /// Prints one "name (version)" line per addon between blank lines. It is reached only when
    /// /addon_list comes with a valid /deploysxm.
    /// </summary>
    private static void ListAddons(IAddons installedAddons)
    {
      Console.WriteLine("");
      if (installedAddons.Count == 0)
        Console.WriteLine("Addons list: No addons to list");
      else
      {
        Console.WriteLine("Addons list");
        foreach (IAddon addon in installedAddons)
          Console.WriteLine(addon.Identification.Name + " (" + addon.Identification.Version + ")");
      }
      Console.WriteLine("");
    }

    /// <summary>
    /// Prints help only. dbupdate and connectionstring appear under both deploy actions because
    /// Main applies them to either.
    /// </summary>
    private static void ShowUsage()
    {
      Console.WriteLine("Tordezo NetworkUtils");
      Console.WriteLine("");
      Console.WriteLine("Actions:");
      Console.WriteLine("");
      Console.WriteLine("Add a new configuration entry");
      Console.WriteLine("  /con_add <connectionstring>");
      Console.WriteLine("  /name <name> (optional)");
      Console.WriteLine("  /username <username> (optional)");
      Console.WriteLine("  /password <password> (optional)");
      Console.WriteLine("");
      Console.WriteLine("Remove a configuration entry");
      Console.WriteLine("  /con_remove <id>");
      Console.WriteLine("");
      Console.WriteLine("List configuration entries");
      Console.WriteLine("  /con_list");
      Console.WriteLine("");
      Console.WriteLine("Deploy an addon file");
      Console.WriteLine("  /deploysxm <sxmfile>");
      Console.WriteLine("  /addon_list (optional)");
      Console.WriteLine("  /dbupdate <ask(default)|yes|no> (optional)");
      Console.WriteLine("  /connectionstring <connectionstring> (optional)");
      Console.WriteLine("");
      Console.WriteLine("   Note: You need to specify either a connection string, or have connections");
      Console.WriteLine("   in the configuration file (Can be added using the /con_add command)");
      Console.WriteLine("");
      Console.WriteLine("Deploy a package file");
      Console.WriteLine("  /deploypkg <pkgfile>");
      Console.WriteLine("  /binarypath <path> (optional)");
      Console.WriteLine("    (optional, direct relative path to use for binary components)");
      Console.WriteLine("  /globalaction <install(default)|uninstall|nochange>");
      Console.WriteLine("    (optional, applies to all component types, this option may be combined");
      Console.WriteLine("    with specific types action)");
      Console.WriteLine("  /binaryaction <install|uninstall|nochange> (default as per globalaction)");
      Console.WriteLine("  /addonaction <install|uninstall|nochange> (default as per globalaction)");
      Console.WriteLine("  /autotaskaction <install|uninstall|nochange> (default as per globalaction)");
      Console.WriteLine("  /outlookaction <install|uninstall|nochange> (default as per globalaction)");
      Console.WriteLine("  /recordaction <install|uninstall|nochange> (default as per globalaction)");
      Console.WriteLine("  /dbupdate <ask(default)|yes|no> (optional)");
      Console.WriteLine("  /connectionstring <connectionstring> (optional)");
      Console.WriteLine("");
      Console.WriteLine("   Note: You need to specify either a connection string, or have connections");
      Console.WriteLine("   in the configuration file (Can be added using the /con_add command)");
    }
  }
}
