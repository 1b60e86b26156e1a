/*
 * Keeps a list of connection entries backed by an XML file in the machine-wide common application
 * data folder. OpenConfig loads that file once into a cached XmlDocument. If the file is missing
 * or unparsable, it writes a bare Config/Connections skeleton, then fills the list from the
 * Connection elements and decrypts their passwords. AddConfig and RemoveConfig call OpenConfig
 * first, edit the cached document and save it back, but they leave the list as it was. Passwords
 * are stored with an 8-character random prefix and go through a COM encryption object that is
 * released after each call.
 */
namespace Tordezo.Tools.NetworkUtils
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.IO;
  using System.Security.Cryptography;

  #region class ConfigEntry
  /// <summary>
  /// Holds one connection's settings. Every field starts as an empty string, so an attribute
  /// missing from the XML leaves "" rather than null.
  /// </summary>
  class ConfigEntry
  {
    string _connectionString = String.Empty;
    string _name = String.Empty;
    string _username = String.Empty;
    string _password = String.Empty;

    internal ConfigEntry()
    {

    }

    /// <summary>
    /// Stores the values as given, with no checks. Main uses it for the /connectionstring entry,
    /// which is added to the list but never written to the file.
    /// </summary>
    internal ConfigEntry(string connectionString, string name, string username, string password)
    {
      _connectionString = connectionString;
      _name = name;
      _username = username;
      _password = password;
    }

    internal string ConnectionString { get { return _connectionString; } set { _connectionString = value; } }
    internal string Name { get { return _name; } set { _name = value; } }
    internal string Username { get { return _username; } set { _username = value; } }
    internal string Password { get { return _password; } set { _password = value; } }
  }
  #endregion

  #region class ConfigFile
  /// <summary>
  /// The class is itself the list of entries, so callers such as Main count it and iterate it
  /// directly.
  /// </summary>
  class ConfigFile : List<ConfigEntry>
  {

    private string ConfigPath
    {
      get
      {
        // The relative part is joined with backslashes, so the resulting path is shaped for
        // Windows.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tordezo\\Tordezo Enterprise\\networkutils.xml");
      }
    }

    /// <summary>
    /// Loads only while _config is null. Later calls do nothing, so the list keeps reflecting the
    /// file as it stood at the first call in the process.
    /// </summary>
    internal void OpenConfig()
    {
      if (_config == null)
      {
        _config = new System.Xml.XmlDocument();
        // A null resolver keeps Load from fetching external resources, such as DTDs, that the file
        // refers to.
        _config.XmlResolver = null;
        string configPath = this.ConfigPath;
        if (File.Exists(configPath))
        {
          // A parse error empties the partly loaded document, so the check below finds no root and
          // rebuilds the skeleton. Other exceptions, such as I/O errors, still propagate.
          try { _config.Load(configPath); }
          catch (System.Xml.XmlException) { _config.RemoveAll(); }
        }

        // Create default file
        if (_config.DocumentElement == null)
        {
          Console.WriteLine("The configuration file is either invalid or non-existant");
          Console.WriteLine("a new one was created (<All Users>\\Tordezo\\Tordezo Enterprise\\networkutils.xml)");
          _config.AppendChild(_config.CreateElement("Config"));
          _config.DocumentElement.AppendChild(_config.CreateElement("Connections"));
          // Creates the whole folder chain first so Save can write the skeleton on a machine where
          // the folder doesn't exist yet.
          Directory.CreateDirectory(Path.GetDirectoryName(configPath));
          _config.Save(configPath);
        }

        // Drops anything already in the list so it mirrors the file's entries exactly.
        this.Clear();

        ConfigEntry configEntry;
        // "//Connection" matches Connection elements at any depth. Attribute names are
        // case-sensitive, so the file must spell UserName this way.
        foreach (System.Xml.XmlNode connection in _config.SelectNodes("//Connection"))
        {
          configEntry = new ConfigEntry();
          if (connection.Attributes.GetNamedItem("ConnectionString") != null)
            configEntry.ConnectionString = connection.Attributes.GetNamedItem("ConnectionString").Value;
          if (connection.Attributes.GetNamedItem("Name") != null)
            configEntry.Name = connection.Attributes.GetNamedItem("Name").Value;
          if (connection.Attributes.GetNamedItem("UserName") != null)
            configEntry.Username = connection.Attributes.GetNamedItem("UserName").Value;
          if (connection.Attributes.GetNamedItem("Password") != null)
            configEntry.Password = DecryptValue(connection.Attributes.GetNamedItem("Password").Value);
          this.Add(configEntry);
        }
      }
    }

    /// <summary>
    /// Numbers entries from 1 in document order. When every Connection sits under one parent, these
    /// are the positions RemoveConfig accepts. Each line shows the name, or the connection string
    /// when the name is empty.
    /// </summary>
    internal void ListConfig()
    {
      int index = 0;

      this.OpenConfig();

      if (this.Count == 0)
      {
        Console.WriteLine("There are no connections configured, you may add new ones using");
        Console.WriteLine("the con_add command");
      }
      else
      {
        foreach (ConfigEntry config in this)
        {
          index++;
          Console.WriteLine("[" + Convert.ToString(index) + "] " + (string.IsNullOrEmpty(config.Name) ? config.ConnectionString : config.Name));
        }
      }
    }

    /// <summary>
    /// Builds one Connection element with four attributes and saves the file. The in-memory list is
    /// not updated, so a later ListConfig in the same run won't show the new entry.
    /// </summary>
    internal void AddConfig(string connectionString, string name, string username, string password)
    {
      System.Xml.XmlNode connections = null;
      System.Xml.XmlAttribute attribute = null;

      this.OpenConfig();

      // Relies on a Connections element being present; the skeleton written by OpenConfig provides
      // one.
      connections = _config.SelectSingleNode("//Connections");

      System.Xml.XmlNode connection = _config.CreateElement("Connection");
      attribute = _config.CreateAttribute("ConnectionString");
      attribute.Value = connectionString;
      connection.Attributes.SetNamedItem(attribute);
      // Appending the same node again only keeps it as the last child, because AppendChild moves
      // an existing child, so the element ends up added once.
      connections.AppendChild(connection);

      attribute = _config.CreateAttribute("Name");
      attribute.Value = name;
      connection.Attributes.SetNamedItem(attribute);
      connections.AppendChild(connection);

      attribute = _config.CreateAttribute("UserName");
      attribute.Value = username;
      connection.Attributes.SetNamedItem(attribute);
      connections.AppendChild(connection);

      attribute = _config.CreateAttribute("Password");
      // The random 8-character prefix makes the text handed to encryption differ each time, even
      // for the same password.
      attribute.Value = EncryptValue(password);
      connection.Attributes.SetNamedItem(attribute);
      connections.AppendChild(connection);

      _config.Save(ConfigPath);
      Console.WriteLine("New connection info added successfully");
    }

    internal void RemoveConfig(int id)
    {
      this.OpenConfig();

      // Numbers start at 1. The upper bound counts the Connection elements only.
      if (id < 1 || id > _config.SelectNodes("//Connection").Count)
        Console.WriteLine("con_remove failed: the specified index is out of bound");
      else
      {
        // //Connection[n] selects a Connection that is the nth Connection child of its own parent.
        // With all entries under one Connections element, id 2 of three entries picks the second.
        System.Xml.XmlNode configNode = _config.SelectSingleNode("//Connection[" + Convert.ToString(id) + "]");
        if (configNode != null)
        {
          // The node is removed from the document and the file is saved, but the list keeps the
          // old entry.
          configNode.ParentNode.RemoveChild(configNode);
          _config.Save(ConfigPath);
          Console.WriteLine("Connection info removed successfully");
        }
        else
          Console.WriteLine("con_remove failed: unexpected error");
      }
    }

    /// <summary>
    /// Prepends an 8-character salt from CreateSalt and encrypts the result with the COM object and
    /// KEY. The finally block releases the object even if encryption throws.
    /// </summary>
    private string EncryptValue(string value)
    {
      DynaCrypt.CEncrypt encrypt = new DynaCrypt.CEncryptClass();
      try
      {
        return encrypt.EncryptData(CreateSalt(8) + value, KEY, false, true);
      }
      finally
      {
        if (Marshal.IsComObject(encrypt)) Marshal.ReleaseComObject(encrypt);
      }
    }

    private string DecryptValue(string value)
    {
      DynaCrypt.CEncrypt encrypt = new DynaCrypt.CEncryptClass();
      try
      {
        // Drops the first 8 characters, the salt added by EncryptValue, so both methods must agree
        // on that length. Decrypted text shorter than 8 characters makes Substring throw
        // ArgumentOutOfRangeException.
        return encrypt.DecryptData(value, KEY, false, true).Substring(8);
      }
      finally
      {
        if (Marshal.IsComObject(encrypt)) Marshal.ReleaseComObject(encrypt);
      }
    }

    /// <summary>
    /// Fills the buffer from a cryptographic random source and turns each byte into one character
    /// (Latin-1), so the salt is always size characters long, as DecryptValue expects.
    /// </summary>
    static private string CreateSalt(int size)
    {
      byte[] data = new byte[size];
      RandomNumberGenerator.Fill(data);
      return Encoding.Latin1.GetString(data);
    }

    private const string KEY = "{00000000-0000-0000-0000-000000000000}";
    /// <summary>
    /// Document shared by all methods; it stays null until the first OpenConfig.
    /// </summary>
    private System.Xml.XmlDocument _config = null;
  }
  #endregion
}
