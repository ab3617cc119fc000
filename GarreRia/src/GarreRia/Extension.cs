/*
 * Declares the contract an extension implements and the option flags it reports; the edit methods
 * receive inventory data and the configuration map by reference, so an extension can replace
 * either object.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace GarreRia
{
  public enum ConfigurationStrings
  {
    UN,
    PW,
    UU,
    TU,
    CP,
    TUI,
    CU
  }

  /// <summary>
  /// Values are powers of two so options combine: XtraXML | TUI is 3.
  /// </summary>
  [Flags]
  public enum ExtensionOptions
  {
    None = 0,
    XtraXML = 1,
    TUI = 2,
    EditInventory = 4,
    Selfupdate = 8,
    EditConfig = 16,
  };

  public interface IExtension
  {
    string[] Run();
    void TUI(TextReader pin, TextWriter pout);
    ExtensionOptions GetOptions();

    void RunIVEdit(ref InventoryData d);
    void RunConfEdit(ref ConcurrentDictionary<ConfigurationStrings, string> conf);
  }
}
