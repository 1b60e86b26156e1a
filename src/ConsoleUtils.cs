/*
 * Turns command-line arguments into a dictionary that maps switch names, without the leading
 * slash, to their values. The array overload joins the arguments back into one line and quotes
 * every argument that doesn't start with a slash. It then hands that line to the string overload,
 * which scans it one character at a time.
 */
namespace Tordezo.Tools.NetworkUtils
{
  using System;
  using System.Collections.Generic;

  public static class ConsoleUtils
  {
    const char COMMAND_CHAR = '/';

    /// <summary>
    /// Quoting keeps spaces inside values: {"/con_add", "a b"} becomes /con_add "a b", so the space
    /// is not read as a separator.
    /// </summary>
    public static Dictionary<string, string> GetArgsDictionary(string[] args)
    {
      string command = String.Empty;
      foreach (string arg in args)
      {
        if (!String.IsNullOrEmpty(command)) command += " ";
        if (arg.Length > 0 && arg[0] == COMMAND_CHAR)
          command += arg;
        else
          command += "\"" + arg + "\"";
      }
      return GetArgsDictionary(command);
    }

    /// <summary>
    /// Trace for "/con_remove 2": the slash starts a switch, the space stores con_remove with an
    /// empty placeholder, "2" collects as the value, and the final flush sets con_remove to "2".
    /// Quotes toggle a flag and are dropped from the output.
    /// </summary>
    public static Dictionary<string, string> GetArgsDictionary(string commandLine)
    {
      bool inQuotes = false;
      bool isSwitch = false;
      string currentSwitch = String.Empty;
      string currentValue = String.Empty;
      Dictionary<string, string> ret = new Dictionary<string, string>();

      foreach (char c in commandLine)
      {
        switch (c)
        {
          case COMMAND_CHAR:
            if (inQuotes)
              currentValue += c;
            else
            {
              isSwitch = true;
              currentValue = String.Empty;
              currentSwitch = String.Empty;
            }
            break;
          case ' ':
            if (inQuotes)
              currentValue += c;
            else
            {
              // The switch name ends here and is stored with an empty value for now. A switch
              // given twice keeps the later one.
              if (isSwitch)
                ret[currentSwitch] = String.Empty;
              else
              {
                // A value ends here and replaces the placeholder of the switch before it. The
                // switch is then forgotten, so a second bare value is stored under the empty key.
                ret[currentSwitch] = currentValue;
                currentSwitch = String.Empty;
              }
              isSwitch = false;
              currentValue = String.Empty;
            }
            break;
          case '"':
            inQuotes = !inQuotes;
            break;
          default:
            if (isSwitch)
              currentSwitch += c;
            else
              currentValue += c;
            break;
        }
      }

      // Flushes what follows the last switch. A switch at the very end with no value gets an empty
      // string, and trailing text with no switch before it is dropped.
      if (!String.IsNullOrEmpty(currentSwitch))
      {
        if (ret.ContainsKey(currentSwitch))
          ret[currentSwitch] = currentValue;
        else
          ret.Add(currentSwitch, String.Empty);
      }

      return ret;
    }
  }
}
