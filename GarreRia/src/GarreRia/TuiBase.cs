/*
 * Runs an interactive console that edits numbered sets of T objects and stores them through
 * DataProtection. The constructor builds a command table from fixed commands, one "set-<property>"
 * entry per public property of T and one entry per public static method declared on T, then loads
 * the saved sets. RunTUI reads lines, either whole when input is redirected or key by key through
 * KeyMatch, which supports editing, history and Tab/F3 completion via Search and DoubleTab. The
 * first word picks the command and the rest is its argument. dict holds the sets and curCred
 * selects the one that commands and setters act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using Log;
using Tools;
using Log.Data;
using System.Runtime.InteropServices.WindowsRuntime;

namespace GarreRia
{
  /// <summary>
  /// Read by reflection: Help is the text shown by the help command, and HideChars makes Display
  /// print asterisks and F3 completion print a placeholder instead of the value.
  /// </summary>
  public class ICmd : Attribute
  {
    public ICmd() { }

    public string Help { get; set; }
    public bool HideChars { get; set; }
  }

  /// <summary>
  /// Leaves a property or method out of the command table, the help listing, Display and clone.
  /// </summary>
  public class Ignore : Attribute
  {
    public Ignore() { }
  }

  public class TuiBase<T> where T : new()
  {
    private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Shared signature of every command delegate; RunTUI passes the current set, so static methods
    /// of T receive it while the fixed commands ignore it.
    /// </summary>
    private delegate void ExecutorType(T t = default(T));

    static private Type type = typeof(T);

    /// <summary>
    /// Command that takes a set number; its table entry has a null delegate and RunTUI handles it
    /// before the property setters.
    /// </summary>
    static private string changeset = "changeset";

    /// <summary>
    /// Column width for the help and display output: the longest command name, but at least 9 (the
    /// length of "changeset"), plus 4.
    /// </summary>
    private int maxLenCmdName;

    private Dictionary<int, T> dict = new Dictionary<int, T>();
    /// <summary>
    /// A null delegate marks a command that needs an argument and is handled inline by RunTUI
    /// (changeset and every set- command).
    /// </summary>
    private Dictionary<string, ExecutorType> list_valid_cmds = new Dictionary<string, ExecutorType>();
    private Dictionary<int, string> list_last_cmds = new Dictionary<int, string>();
    /// <summary>
    /// Line being typed in interactive mode; KeyMatch edits it, while Search and DoubleTab append
    /// to it or replace it.
    /// </summary>
    StringBuilder sb = new StringBuilder();

    string line = string.Empty;
    /// <summary>
    /// Length of the prompt, the column where typed text starts; the buffer index equals the cursor
    /// column minus this value.
    /// </summary>
    private static int CursorStartInt;

    List<char> c = new List<char>();
    /// <summary>
    /// Receives each line entered with Enter; the up and down arrows read lines back from it.
    /// </summary>
    LastCMDs history = new LastCMDs();

    /// <summary>
    /// Only public instance properties of T become set- commands.
    /// </summary>
    static PropertyInfo[] GetPropertyInfos()
    {
      return type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
    }

    static MethodInfo[] GetMethods()
    {
      // Get the public methods.
      List<MethodInfo> lmis = new List<MethodInfo>();
      // DeclaredOnly keeps inherited statics, such as those on object, out, so only static methods
      // written on T become commands.
      lmis.AddRange(type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly));
      return lmis.ToArray();
    }

    /// <summary>
    /// A console without a terminal (piped input under Mono) reports a width of 0; 80 columns are
    /// used then.
    /// </summary>
    private static int WindowWidth { get { return Console.WindowWidth > 0 ? Console.WindowWidth : 80; } }

    /// <summary>
    /// The loop in RunTUI stops once Exit clears this flag.
    /// </summary>
    private volatile bool running = true;

    private string _tuiName;
    /// <summary>
    /// Any IOException from Console.Clear is ignored. The command table is built first, because
    /// Clear at the end of the constructor loads the sets and creates one if none exist, so that
    /// dict[curCred] is valid before RunTUI runs.
    /// </summary>
    public TuiBase(string tuiName)
    {
      _tuiName = tuiName;
      try
      {
        Console.Clear();
      }
      catch (System.IO.IOException) { }
      
      list_valid_cmds.Clear();
      list_valid_cmds.Add("exit", Exit);
      list_valid_cmds.Add("quit", Exit);
      list_valid_cmds.Add("display", Display);
      list_valid_cmds.Add("save", Save);
      list_valid_cmds.Add("clear", Clear);
      list_valid_cmds.Add("help", Help);
      list_valid_cmds.Add("list", ListConfigSets);
      list_valid_cmds.Add("add", CreateNewConfigSet);
      list_valid_cmds.Add("del", DeleteCurConfigSet);
      list_valid_cmds.Add(changeset, null);
      list_valid_cmds.Add("clone", CreateNewConfigSetClone);

      foreach (PropertyInfo pi in GetPropertyInfos())
      {
        Attribute attr = Attribute.GetCustomAttribute(pi, typeof(Ignore));
        if (attr is Ignore) continue;
        list_valid_cmds.Add(string.Format("set-{0}", pi.Name.ToLower()), null);
      }
      foreach (MethodInfo mi in GetMethods())
      {
        // Skips property accessors and operator methods.
        if (mi.IsSpecialName) { continue; }

        Attribute attr = Attribute.GetCustomAttribute(mi, typeof(Ignore));
        if (attr is Ignore) continue;
        // Binding with a null target works only for static methods that match ExecutorType (one T
        // parameter, returning void); any other public static method makes CreateDelegate throw
        // here.
        ExecutorType et = (ExecutorType)Delegate.CreateDelegate(typeof(ExecutorType), null, mi); 
        // Add throws when a lower-cased method name equals an entry already in the table, such as
        // "exit".
        list_valid_cmds.Add(mi.Name.ToLower(), et);
      }

      // Example: if "changeset" (9) is the longest name, the width is 13.
      maxLenCmdName = Math.Max(8, changeset.Length);
      foreach (string n in list_valid_cmds.Keys)
      {
        maxLenCmdName = Math.Max(maxLenCmdName, n.Length);
      }
      maxLenCmdName = maxLenCmdName + 4;
      Clear();
    }

    private bool HasPipedInput;
    /// <summary>
    /// Console input and output are redirected to the given streams, so the greeting, prompts and
    /// all command output go to pout. Any exception ends the console after it is printed and
    /// logged.
    /// </summary>
    public void RunTUI(TextReader pin, TextWriter pout)
    { 
      try
      {
        Console.SetIn(pin);
        Console.SetOut(pout);

        HasPipedInput = Console.IsInputRedirected;

        Hello();
        while (running == true)
        {
          // For set 2 the prompt is "2>", so typed text starts at column 2.
          string prompt = string.Format("{0}>", curCred);
          CursorStartInt = prompt.Length;

          Console.Write(prompt);
          ret = false;

          // Redirected input is read line by line; otherwise keys are read one at a time so
          // editing, history and completion can work.
          if (HasPipedInput)
          {
            line = Console.ReadLine();
            // The end of the input ends the console as exit does.
            if (line == null) Exit();
          }
          else
          {
            sb = new StringBuilder();
            do
            {
              // DoubleKey holds the key that ended a Tab cycle in DoubleTab; it is replayed here
              // before a new key is read, so that keystroke still takes effect.
              if (DoubleKey == null || !DoubleKey.Item2)
              {
                KeyMatch(Console.ReadKey(true));
              }
              else
              {
                KeyMatch(DoubleKey.Item1);
                DoubleKey = null;
              }
            }
            while (!ret);

            line = sb.ToString();
          }

          if (string.IsNullOrWhiteSpace(line) == false)
          {
            // "set-x a b" gives cmd "set-x" and arg "a b"; repeated spaces produce empty words,
            // and Join puts them back into the argument.
            string[] words = line.Split(' ');
            if (words == null || words.Length == 0 || words[0] == null)
            {
              Console.WriteLine(string.Format("Command {0} not successful.", line));
              continue;
            }

            string cmd = words[0].ToLower();
            string arg = string.Join(" ", words, 1, words.Length - 1);

            ExecutorType et;
            if (list_valid_cmds.TryGetValue(cmd, out et) == false)
            {
              Console.WriteLine("invalid command " + cmd);
              Console.WriteLine("type \"help\" to list all commands");
              continue;
            }

            // Commands that take an argument: changeset and the set- property setters.
            if (et == null)
            {
              if (string.IsNullOrEmpty(arg))
              {
                Console.WriteLine("Invalid parameter count.");
                continue;
              }

              if (cmd.Equals(changeset))
              {
                int setNumber;
                if (int.TryParse(arg, out setNumber))
                {
                  ChangeCurConfigSet(setNumber);
                }
                else
                {
                  Console.WriteLine("Set {0} does not exist.", arg);
                }
                continue;
              }

              // The value is converted by the property type: strings are assigned directly; types
              // with a public static Parse(string), such as int or bool, go through it; enums go
              // through Enum.Parse, which matches member names case-sensitively; any other type is
              // given the raw string.
              foreach (PropertyInfo pi in GetPropertyInfos())
              {
                if (("set-" + pi.Name).ToLower().Equals(cmd))
                {
                  try
                  {
                    var type = pi.PropertyType;
                    switch (type.Name)
                    {
                      case "String":
                        {
                          pi.SetValue(dict[curCred], arg);
                          break;
                        }
                      default:
                        {
                          MethodInfo parser = type.GetMethod("Parse", new Type[] { typeof(string) });
                          if (parser != null)
                          {
                            object value = parser.Invoke(null, new object[] { arg });
                            pi.SetValue(dict[curCred], value);
                            break;
                          }
                          else
                          {
                            if (type.BaseType.FullName.Equals("System.Enum"))
                            {
                              pi.SetValue(dict[curCred], Enum.Parse(type, arg));
                              break;
                            }
                            else
                            {
                              pi.SetValue(dict[curCred], arg);
                              break;
                            }
                          }
                        }
                    }
                    // Stops the search after the first matching property.
                    break;
                  }
                  catch (Exception e)
                  {
                    if (e != null && e.InnerException != null)
                    {
                      Console.WriteLine(e.InnerException.Message);
                    }
                    else if (e != null && e.Message != null)
                    {
                      Console.WriteLine(e.Message);
                    }

                    Log.Error("Invalid command usage.", e);
                    break;
                  }
                }
              }
              continue;
            }
            // Commands with a delegate receive the current set.
            et(dict[curCred]);
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("TUI has thrown an exception \"{0}\". Open log for details.", ex.Message);
        Log.Error("TUI Exception", ex);
      }
    }

    /// <summary>
    /// Item2 is true while Item1 still has to be passed to KeyMatch.
    /// </summary>
    Tuple<ConsoleKeyInfo, bool> DoubleKey;

    int pos;
    /// <summary>
    /// Set to true when the line is finished: by Enter, or when Search reports no match.
    /// </summary>
    bool ret;
    /// <summary>
    /// Edits sb at the cursor position: for the prompt "0&gt;" and the cursor at column 5, the
    /// index is 3. After each edit the line is cleared from the prompt onward, the buffer is
    /// rewritten and the cursor is put back. Keys other than the arrows reset the history position.
    /// </summary>
    private void KeyMatch(ConsoleKeyInfo cki)
    {
      int column = Console.CursorLeft;

      //https://msdn.microsoft.com/en-us/library/system.consolekey%28v=vs.110%29.aspx?f=255&MSPPError=-2147217396
      switch (cki.Key)
      {
        case ConsoleKey.Enter:
          {
            // The line is stored in the history before the loop in RunTUI takes it from sb.
            history.Add(sb.ToString());
            ret = true;
            Console.WriteLine();
            history.RsetKeys();
            break;
          }
        case ConsoleKey.Spacebar:
          {
            // A line ends one column before the buffer's edge, where the cursor cannot follow.
            if (column + 1 >= Console.BufferWidth) break;
            pos = column;
            // Inserted at the cursor, not appended, so spaces can be typed in the middle of a
            // line.
            sb.Insert(column - CursorStartInt, " ", 1);

            ClearCurrentConsoleLine();
            Console.Write(sb.ToString());
            Console.SetCursorPosition(pos + 1, Console.CursorTop);
            history.RsetKeys();
            break;
          }
        case ConsoleKey.F3:
          {
            // Only for a single typed word: completes the command and, for a set- command, appends
            // the current value of that property so it can be edited.
            if (sb.Length > 0 && sb.ToString().Split(new char[0],StringSplitOptions.RemoveEmptyEntries).Count() == 1 )
            {
              ret = Search(sb.ToString().Trim(), true);
            }
            history.RsetKeys();
            break;
          }
        case ConsoleKey.Tab:
          {
            if (sb.Length > 0)
            {
              // With no match Search returns true, so the line is submitted and RunTUI reports it
              // as an invalid command.
              ret = Search(sb.ToString().Trim());
            }
            history.RsetKeys();
            break;
          }
        case ConsoleKey.Delete:
          {
            pos = column;
            // Removes the character under the cursor; at the end of the text (index equal to
            // Length) nothing happens.
            if (sb.Length >= 1 && column >= CursorStartInt && column - CursorStartInt != sb.Length)
            {
              sb = sb.Remove(column - CursorStartInt, 1);

              ClearCurrentConsoleLine();
              Console.Write(sb.ToString());
              Console.SetCursorPosition(pos, Console.CursorTop);
            }
            history.RsetKeys();
            break;
          }
        case ConsoleKey.Backspace:
          {
            pos = column;
            // Removes the character to the left of the cursor: with prompt length 2 and the cursor
            // at column 5, index 2 goes and the cursor moves to column 4.
            if (sb.Length >= 1 && column > CursorStartInt)
            {
              sb = sb.Remove(column - (CursorStartInt + 1), 1);

              ClearCurrentConsoleLine();
              Console.Write(sb.ToString());
              Console.SetCursorPosition(pos - 1, Console.CursorTop);
            }
            history.RsetKeys();
            break;
          }
        case ConsoleKey.LeftArrow:
          {
            if (column > CursorStartInt)
            {
              Console.SetCursorPosition(column - 1, Console.CursorTop);
            }
            history.RsetKeys();
            break;
          }
        case ConsoleKey.RightArrow:
          {
            // The cursor cannot move past the end of the typed text.
            if (sb.Length > (column - CursorStartInt))
            {
              Console.SetCursorPosition(column + 1, Console.CursorTop);
            }
            history.RsetKeys();
            break;
          }
        case ConsoleKey.UpArrow:
          {
            // When the history entry equals what is already on the line, one more step is taken so
            // the same line is not shown twice. The cursor ends after the recalled text.
            string s = history.UpLastCMDValue;
            if (s.Equals(sb.ToString()))
            {
              s = history.UpLastCMDValue;
            }

            sb = new StringBuilder(s);
            ClearCurrentConsoleLine();
            Console.Write(s);
            break;
          }
        case ConsoleKey.DownArrow:
          {
            string s = history.DownLastCMDValue;
            if (s.Equals(sb.ToString()))
            {
              s = history.DownLastCMDValue;
            }

            sb = new StringBuilder(s);
            ClearCurrentConsoleLine();
            Console.Write(s);
            break;
          }
        default:
          {
            if (column + 1 >= Console.BufferWidth) break;
            // Inserts when the cursor is inside the text and appends at its end.
            if (column - CursorStartInt < sb.Length)
            {
              sb.Insert(column - CursorStartInt, cki.KeyChar.ToString(), 1);
            }
            else
            {
              sb.Append(cki.KeyChar);
            }

            ClearCurrentConsoleLine();
            Console.Write(sb.ToString());
            Console.SetCursorPosition(column+1, Console.CursorTop);

            history.RsetKeys();
            break;
          }
      }
    }

    /// <summary>
    /// Writes WindowWidth - (CursorLeft + 1) spaces starting at the prompt column, then returns the
    /// cursor there so the caller's next Write follows the prompt. With 80 columns and the cursor
    /// at column 10, 69 spaces are written.
    /// </summary>
    private static void ClearCurrentConsoleLine()
    {
      int curCursorTop = Console.CursorTop;
      int length = WindowWidth - (Console.CursorLeft + 1);
      Console.SetCursorPosition(CursorStartInt, curCursorTop);
      Console.Write(new string(' ', length));
      Console.SetCursorPosition(CursorStartInt, curCursorTop);
    }

    /// <summary>
    /// Returns true when the line should be submitted as it is (no match) and false to keep
    /// editing. Matches command names by prefix ignoring case, sorted by name: one match is
    /// completed in place, and several matches are handed to DoubleTab.
    /// </summary>
    private bool Search(string prefix, bool fill = false)
    {
      // Keys without a printable character reach the buffer as '\0', and these characters are
      // removed so the prefix can still match.
      prefix = prefix.Replace(" ", "").Replace("\0","").Replace("\b","");
      var cmds = from e in list_valid_cmds
                 where e.Key.ToLower().StartsWith(prefix.ToLower())
                 orderby e.Key ascending
                 select e;

      int len = cmds.Count();
      if (len == 0)
      {
        Console.WriteLine();
        Console.WriteLine("D'OH! There is no command starting with {0} or", prefix);
        return true;
      }
      if (len == 1)
      {
        string element = cmds.ToArray()[0].Key;
        // The prefix "cle" matches only "clear" and gives "ar "; an exact name gives just " ",
        // which is whitespace, so nothing is appended.
        string completion = element.Substring(prefix.Length, element.Length - prefix.Length) + " ";
        if (!string.IsNullOrWhiteSpace(completion))
        { 
          sb.Append(completion);
          Console.Write(completion);
        }
        if (fill)
        {
          T s;
          dict.TryGetValue(curCred, out s);
          foreach (PropertyInfo pi in GetPropertyInfos())
          {
            Attribute attr = Attribute.GetCustomAttribute(pi, typeof(Ignore));
            if (attr is Ignore) continue;


            Attribute attr2 = Attribute.GetCustomAttribute(pi, typeof(ICmd));
            bool hideChars = false;
            if (attr2 is ICmd)
            {
              ICmd cmd = (ICmd)attr2;
              hideChars = cmd.HideChars;
            }

            if (("set-" + pi.Name.ToLower()).Equals(element))
            {
              string value = null;
              object o = pi.GetValue(s);
              if (o != null)
              {
                // Dictionary-valued properties are listed one line per entry instead of being
                // copied into the line.
                if (o.GetType().Name.Contains("Dictionary"))
                {
                  foreach(System.Collections.DictionaryEntry kv in (System.Collections.IDictionary)o)
                  {
                    value = kv.Value.ToString();
                    Console.WriteLine(string.Format("{0,-" + maxLenCmdName.ToString() + "}Key: {1} Query: {2}", pi.Name, kv.Key, value));
                  }
                }
                else
                {
                  value = o != null ? o.ToString() : null;
                  
                  if (hideChars)
                  {
                    value = "Hidden values can not be copied";
                  }
                  sb.Append(value);
                  Console.Write(value);

                  return false;
                }
              }
            }
          }
        }
        return false;
      }
      if (len > 1)
      {
        DoubleTab(cmds);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Shows one candidate at a time in place of the line; each Tab steps to the next name and
    /// wraps to the first after the last. Any other key accepts the shown name into sb without a
    /// trailing space and is kept in DoubleKey so that KeyMatch processes it next, so Enter submits
    /// the name.
    /// </summary>
    private void DoubleTab(IEnumerable<KeyValuePair<string, ExecutorType>> cmds)
    {
      ClearCurrentConsoleLine();

      ConsoleKeyInfo cki;
      bool next = true;
      var en = cmds.GetEnumerator();
      var cur = en.Current;
      while (string.IsNullOrWhiteSpace(cur.Key))
      {
        next = en.MoveNext();
        if (!next)
          en.Reset();

        cur = en.Current;
      }
      ClearCurrentConsoleLine();
      Console.Write(cur.Key);

      bool done = false;
      do
      {
        cki = Console.ReadKey(true);
        if (cki.Key == ConsoleKey.Tab)
        {
          next = en.MoveNext();

          cur = en.Current;
          while (string.IsNullOrWhiteSpace(cur.Key) || !next)
          {
            next = en.MoveNext();
            // After the last name a new enumerator starts again from the first.
            if (!next)
              en = cmds.GetEnumerator();

            cur = en.Current;
          }
          ClearCurrentConsoleLine();
          Console.Write(cur.Key);
        }
        else
        {
          sb = new StringBuilder(cur.Key);
          done = true;
          DoubleKey = new Tuple<ConsoleKeyInfo, bool>(cki, true);
        }
      }
      while (!done);
    }

    /// <summary>
    /// An unknown number only prints a message; the current set stays selected.
    /// </summary>
    private void ChangeCurConfigSet(int setNumber)
    {
      if (dict.ContainsKey(setNumber) )
      {
        curCred = setNumber;
      }
      else
      {
        Console.WriteLine("Set {0} does not exist.", setNumber);
      }
    }

    /// <summary>
    /// The file is named after T's namespace, for example "GarreRia.pcfg", and is resolved by
    /// getExecutionPath.
    /// </summary>
    public string getConfigFileName() { return string.Format("{0}.pcfg", type.Namespace); }

    private int curCred;
    /// <summary>
    /// Unlike the curCred field, this setter rejects numbers that are not in dict with
    /// ArgumentOutOfRangeException.
    /// </summary>
    private int CurCred { get { return curCred; } set { if (dict.ContainsKey(value)) { curCred = value; } else { throw new ArgumentOutOfRangeException(string.Format("Set {0} doees not exist.", value)); } } }

    [ICmd(Help = "Create a new config set and sets it as current config set")]
    void CreateNewConfigSet(T t = default(T))
    {
      T newSet = new T();
      int number;

      if (dict == null || dict.Keys == null || dict.Keys.Count == 0)
      {
        number = 0;
      }
      else
      {
        number = dict.Keys.Max() + 1;
      }

      dict.Add(number, newSet);
        CurCred = number;
    }

    [ICmd(Help = "Clone the current config set")]
    void CreateNewConfigSetClone(T t = default(T))
    {
      T current;
      dict.TryGetValue(CurCred, out current);

      T newSet = new T();
      foreach (PropertyInfo pi in GetPropertyInfos())
      {
        Attribute attr = Attribute.GetCustomAttribute(pi, typeof(Ignore));
        if (attr is Ignore) continue;

        object o = pi.GetValue(current);
        if (o != null)
        {
          pi.SetValue(newSet, o);
        }
      }
      int number;
      if (dict == null || dict.Keys == null || dict.Keys.Count == 0)
      {
        number = 0;
      }
      else
      {
        number = dict.Keys.Max() + 1;
      }

      dict.Add(number, newSet);
      CurCred = number;
    }

    [ICmd(Help = "Lists all config sets")]
    void ListConfigSets(T t = default(T))
    {
      foreach (int k in dict.Keys)
      {
        Display(k);
      }
    }

    [ICmd(Help = "Deletes the current config set")]
    void DeleteCurConfigSet(T t = default(T))
    {
      if (CurCred == 0)
      {
        Console.WriteLine("CredentialSet number 0 is not deletable");
      }
      else
      {
        dict.Remove(CurCred);
      }
      curCred = 0;
    }

    [ICmd(Help = "Saves all config sets")]
    void Save(T t = default(T))
    {
      DataProtection<int, T> dp = new DataProtection<int, T>();
      dp.Protect(PathTools.getExecutionPath(getConfigFileName()), dict.ToArray());
    }

    [ICmd(Help = "Exits this console")]
    void Exit(T t = default(T))
    {
      running = false;
    }

    [ICmd(Help = "Displays the current config set")]
    void Display(T t = default(T))
    {
      Display(CurCred);
    }

    [Ignore]
    private void Display(int cred)
    {
      Console.WriteLine(string.Format("Set number {0}",cred));

      T s;
      dict.TryGetValue(cred, out s);

      foreach (PropertyInfo pi in GetPropertyInfos())
      {
        Attribute attr = Attribute.GetCustomAttribute(pi, typeof(Ignore));
        if (attr is Ignore) continue;


        Attribute attr2 = Attribute.GetCustomAttribute(pi, typeof(ICmd));
        bool hideChars = false;
        if (attr2 is ICmd)
        {
          ICmd cmd = (ICmd)attr2;
          hideChars = cmd.HideChars;
        }


        string val = null;
        object o = pi.GetValue(s);
        if (o != null)
        {
          if (o.GetType().Name.Contains("Dictionary"))
          {
            foreach (System.Collections.DictionaryEntry kv in (System.Collections.IDictionary)o)
            {
              val = kv.Value.ToString();
              Console.WriteLine(string.Format("{0,-" + maxLenCmdName.ToString() + "}Key: {1} Query: {2}", pi.Name, kv.Key, val));
            }
          }
          else
          {
            val = o != null ? o.ToString() : null;
            Console.WriteLine(string.Format("{0,-" + maxLenCmdName.ToString() + "}{1}", pi.Name, hideChars ? "".PadLeft(val != null ? val.Length : 0, '*') : val));
          }
        }
      }
      Console.WriteLine("".PadLeft(WindowWidth, '-'));
    }

    [ICmd(Help = "Discard changes and reload config file")]
    void Clear(T t = default(T))
    {
      dict.Clear();
      try
      {
        DataProtection<int, T> dp = new DataProtection<int, T>();
        // If Unprotect throws, the assignment does not happen and dict stays empty, so a new set 0
        // is created below.
        dict = dp.Unprotect(PathTools.getExecutionPath(getConfigFileName()));
        // When the current set is gone the lowest number is selected, otherwise set 0. The setter
        // throws if that key is missing, and the catch swallows it.
        if (dict != null && dict.Keys != null && dict.Keys.Count != 0 && !dict.ContainsKey(CurCred))
        {
          CurCred = dict.Keys.Min();
        }
        else
        {
          CurCred = 0;
        }
      }
      catch (Exception) { }
      // A file that exists but cannot be read is left as it is: the console ends before a save
      // could overwrite its sets.
      if (dict == null && File.Exists(PathTools.getExecutionPath(getConfigFileName())))
      {
        Console.WriteLine("The config file {0} could not be read and is left as it is.", getConfigFileName());
        // Exit only clears running; because Clear runs in the constructor, RunTUI then prints the
        // greeting and returns without reading input.
        Exit();
      }
      if (dict == null) { dict = new Dictionary<int, T>(); }

      // An empty dict gets set 0 as the current set, so dict[curCred] can be indexed.
      if (dict.Count == 0) { CreateNewConfigSet(t); }
    }

    [Ignore]
    private void Hello()
    {
      Console.WriteLine(string.Format("Welcome to the {0} config TUI", _tuiName));
      Help();
    }

    [ICmd(Help = "Displays this help dialog")]
    void Help(T t = default(T))
    {
      string title = "This is the help menu";
      string subtitle = "Following commands are supported:";
      Console.WriteLine(string.Empty);
      Console.WriteLine(string.Empty.PadLeft(WindowWidth - 2, '#'));
      Console.WriteLine("##" + "##".PadLeft(WindowWidth - 4, ' '));
      Console.WriteLine("##" + string.Format("{0," + (((WindowWidth - 4) / 2) + (title.Length / 2)).ToString() + "}".PadRight(((WindowWidth - 4) / 2) - 1 - (title.Length / 2), ' '), title) + "##");
      Console.WriteLine("##" + string.Format("{0," + (((WindowWidth - 4) / 2) + (subtitle.Length / 2)).ToString() + "}".PadRight(((WindowWidth - 4) / 2) - 1 - (subtitle.Length / 2), ' '), subtitle) + "##");
      Console.WriteLine("##" + "##".PadLeft(WindowWidth - 4, ' '));
      Console.WriteLine(string.Empty.PadLeft(WindowWidth - 2, '#'));
      Console.WriteLine();

      var cmds = list_valid_cmds.Keys.ToArray();
      Array.Sort(cmds);

      // Lists only commands that have a delegate (the fixed ones and T's static methods), sorted;
      // changeset and the set- commands are printed after them.
      foreach (string cmd in cmds)
      {
        ExecutorType et;
        list_valid_cmds.TryGetValue(cmd, out et);
        if (et != null)
        {
          Attribute attr = Attribute.GetCustomAttribute(et.GetMethodInfo(), typeof(Ignore));
          if (attr is Ignore) continue;

          Attribute attr2 = Attribute.GetCustomAttribute(et.GetMethodInfo(), typeof(ICmd));
          if (attr2 is ICmd)
          {
            ICmd ck = (ICmd)attr2;
            Console.WriteLine(string.Format("{0,-" + maxLenCmdName.ToString() + "}{1}", cmd, ck.Help));
          }
          else
          {
            Console.WriteLine(string.Format("{0,-" + maxLenCmdName.ToString() + "}{1}", cmd, ""));
          }
        }
      }
      Console.WriteLine(string.Format("{0,-" + maxLenCmdName.ToString() + "}{1}", changeset, "Change the current working set"));

      foreach (PropertyInfo pi in GetPropertyInfos())
      {
        Attribute attr = Attribute.GetCustomAttribute(pi, typeof(Ignore));
        if (attr is Ignore) continue;

        Attribute attr2 = Attribute.GetCustomAttribute(pi, typeof(ICmd));
        string type = pi.PropertyType.Name;
        // Enum properties show their member names instead of a type name, e.g. "[True, False,
        // Empty]" for a BOOLEAN property.
        if (pi.PropertyType.IsEnum)
        {
            type = string.Join(", ", Enum.GetNames(pi.PropertyType));
        }
        if (attr2 is ICmd)
        {
          ICmd ck = (ICmd)attr2;
          // The width is reduced by 4 to allow for the "set-" prefix, so these lines align with
          // the other commands.
          Console.WriteLine(string.Format("set-{0,-" + (maxLenCmdName - 4).ToString() + "}[{1}] {2}", pi.Name, type, ck.Help));
        }
        else
        {

          Console.WriteLine(string.Format("set-{0,-" + (maxLenCmdName - 4).ToString() + "}[{1}] {2}", pi.Name, type, pi.Name));
        }
      }
    }
  }
}
