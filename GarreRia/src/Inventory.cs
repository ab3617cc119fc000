// Inventory data classes filled by SolraLix.Collect and serialized with XmlSerializer.
// Namespaces follow the inventory schema names checked in Tools.XML.GetXMLType.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Inventory")]
[XmlRoot(Namespace = "http://www.schemas.example/Inventory", IsNullable = false)]
public partial class InventoryData
{
  /// <summary>
  /// XmlSerializer takes element names from property names and namespaces from the XmlType
  /// attributes, so renaming a property or changing a namespace breaks reading previously written
  /// documents. DateTime is a value type, so stamp is always written, even when unset.
  /// </summary>
  public DateTime stamp { get; set; }
  public string file { get; set; }
  public string host { get; set; }
  public string username { get; set; }
  public List<Extension> ExtensionList { get; set; }
  public InventoryDataMachines Machines { get; set; }

  [Serializable]
  [XmlType(Namespace = "http://www.schemas.example/Inventory")]
  public partial class Extension
  {
    public string Name { get; set; }
    public string Version { get; set; }
  }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Inventory")]
public partial class InventoryDataMachines
{
  /// <summary>
  /// Machines are written as repeated Machine elements directly inside Machines, without an extra
  /// array wrapper.
  /// </summary>
  [XmlElement("Machine")]
  public Machine[] Machine { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class Machine
{
  /// <summary>
  /// XmlSerializer writes a byte array as base64 text.
  /// </summary>
  public byte[] Filescan { get; set; }
  public ADContentElement AD { get; set; }
  public VMStateElement VMM { get; set; }
  public MachineFull General { get; set; }
  public MachineSite[] SharePoint { get; set; }
  public MachineError Errors { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineError
{
  public string Name { get; set; }
  public string Domain { get; set; }
  public string[] Errors { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFull
{
  /// <summary>
  /// The lock and list are private fields, so XmlSerializer neither writes nor reads them. Errors
  /// go through the public property instead.
  /// </summary>
  private readonly object errorLock = new object();
  private List<string> errors = new List<string>();

  public string EntityId { get; set; }
  public string Name { get; set; }
  public string UUID { get; set; }
  public string Domain { get; set; }
  public string OS { get; set; }
  public string ServicePack { get; set; }
  /// <summary>
  /// Starts at ARCHITECTURE.Item, so an enum value is always present even when collection never
  /// sets it.
  /// </summary>
  public ARCHITECTURE Architecture { get; set; } = ARCHITECTURE.Item;
  public string OSInstallDate { get; set; }
  public string LastBootUpTime { get; set; }
  public string ProductKey { get; set; }
  public string PSVersion { get; set; }
  public BOOLEANNN TSAppCompat { get; set; }
  public string RAM { get; set; }
  public string Pagefile { get; set; }
  public string CPUs { get; set; }
  public string Cores { get; set; }
  public string Threads { get; set; }
  /// <summary>
  /// Flags of type BOOLEAN start at BOOLEAN.Empty, so an unset flag serializes as that member and
  /// can be told apart from one the collector filled in.
  /// </summary>
  public BOOLEAN HyperThreading { get; set; } = BOOLEAN.Empty;
  public Virtual Virtual { get; set; }
  public string PhysicalHostNameFullQualified { get; set; }
  public string BiosSerialNumber { get; set; }
  public string Cluster { get; set; }
  public string PRTGID { get; set; }
  public MachineFullComputerModel ComputerModel { get; set; }
  public MachineFullCPUDetail[] CPUDetails { get; set; }
  public MachineFullDrive[] Drives { get; set; }
  public MachineFullService[] Services { get; set; }
  public MachineFullLocalUser[] LocalUsers { get; set; }
  public MachineFullFeature[] Features { get; set; }
  public MachineFullNetworkinterface[] Networkinterfaces { get; set; }
  public MachineFullSQLInstance[] SQLInstances { get; set; }
  public MachineFullSoftware[] Software { get; set; }
  public MachineFullEnvironmentVariable[] EnvironmentVariables { get; set; }
  public MachineFullClusterInfos ClusterInfos { get; set; }

  public string[] Errors
  {
    // Empty returns null, not an empty array, so XmlSerializer writes no Errors element for a
    // machine without errors. Each read returns a fresh copy taken under the lock, so callers
    // can't change the list or see it mid-add.
    get { lock (errorLock) { return errors.Count == 0 ? null : errors.ToArray(); } }
    // The incoming array is copied, so later changes to it don't reach this object. Null resets to
    // an empty list, so AddError can still be called afterwards.
    set { lock (errorLock) { errors = value == null ? new List<string>() : new List<string>(value); } }
  }

  /// <summary>
  /// The lock lets several collection threads report errors into one machine at once.
  /// </summary>
  public void AddError(string error)
  {
    lock (errorLock) { errors.Add(error); }
  }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullComputerModel
{
  public string Manufacturer { get; set; }
  public string Model { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullCPUDetail
{
  public string Architecture { get; set; }
  public string Availability { get; set; }
  public string DataWidth { get; set; }
  public string Description { get; set; }
  public string DeviceID { get; set; }
  public string Family { get; set; }
  public string Level { get; set; }
  public string Manufacturer { get; set; }
  public string MaxClockSpeed { get; set; }
  public string Name { get; set; }
  public string NumberOfCores { get; set; }
  public string NumberOfLogicalProcessors { get; set; }
  public string OtherFamilyDescription { get; set; }
  public BOOLEAN PowerManagementSupported { get; set; } = BOOLEAN.Empty;
  public string ProcessorType { get; set; }
  public string Revision { get; set; }
  public BOOLEAN SecondLevelAddressTranslationExtensions { get; set; } = BOOLEAN.Empty;
  public string SocketDesignation { get; set; }
  public string Version { get; set; }
  public BOOLEAN VMMonitorModeExtensions { get; set; } = BOOLEAN.Empty;
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullDrive
{
  public string DeviceID { get; set; }
  public string DeviceMountpoint { get; set; }
  public string Size { get; set; }
  public string Freespace { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullService
{
  public string Name { get; set; }
  public string DisplayName { get; set; }
  public MSServiceState Status { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullLocalUser
{
  public string Guid { get; set; }
  public string SID { get; set; }
  public string Name { get; set; }
  public string FullName { get; set; }
  public string Description { get; set; }
  public string HomeDirectory { get; set; }
  public string HomeDirDrive { get; set; }
  public string UserFlags { get; set; }
  public MachineFullLocalUserGroup[] Groups { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullLocalUserGroup
{
  public string SID { get; set; }
  public string Value { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullFeature
{
  public string Name { get; set; }
  public string DisplayName { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullNetworkinterface
{
  public string ID { get; set; }
  public string Name { get; set; }
  public string Description { get; set; }
  public string ServiceName { get; set; }
  public string AdapterType { get; set; }
  public string MAC { get; set; }
  public BOOLEAN DHCPEnabled { get; set; } = BOOLEAN.Empty;
  public string DNSDomain { get; set; }
  public string DefaultIPGateway { get; set; }
  public MachineFullNetworkinterfaceIPs IPs { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullNetworkinterfaceIPs
{
  /// <summary>
  /// The element name follows each item's runtime type, and IPv4 and IPv6 entries keep their mixed
  /// order. Serializing fails if an item of any other type is stored here.
  /// </summary>
  [XmlElement("IPv4", typeof(MachineFullNetworkinterfaceIPsIPv4))]
  [XmlElement("IPv6", typeof(MachineFullNetworkinterfaceIPsIPv6))]
  public object[] Items { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullNetworkinterfaceIPsIPv4
{
  public string IP { get; set; }
  public string Subnet { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullNetworkinterfaceIPsIPv6
{
  public string IP { get; set; }
  public string Subnet { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullSQLInstance
{
  /// <summary>
  /// Every choice is a string, so the element name can't come from the value's type and is taken
  /// from ItemsElementName instead.
  /// </summary>
  [XmlElement("Clustered", typeof(string))]
  [XmlElement("DataPath", typeof(string))]
  [XmlElement("DumpDir", typeof(string))]
  [XmlElement("ErrorReporting", typeof(string))]
  [XmlElement("FileVersion", typeof(string))]
  [XmlElement("InstallPath", typeof(string))]
  [XmlElement("InstanceID", typeof(string))]
  [XmlElement("IsWOW64", typeof(string))]
  [XmlElement("Language", typeof(string))]
  [XmlElement("RegRoot", typeof(string))]
  [XmlElement("SKU", typeof(string))]
  [XmlElement("SKUName", typeof(string))]
  [XmlElement("SPLevel", typeof(string))]
  [XmlElement("SQLStates", typeof(string))]
  [XmlElement("SQMReporting", typeof(string))]
  [XmlElement("ServiceName", typeof(string))]
  [XmlElement("StartupParameters", typeof(string))]
  [XmlElement("VSName", typeof(string))]
  [XmlElement("Version", typeof(string))]
  [XmlChoiceIdentifier("ItemsElementName")]
  public string[] Items { get; set; }

  /// <summary>
  /// This must run parallel to Items: entry i gives the element name under which Items[i] is
  /// written. Both arrays need the same length. XmlIgnore keeps it from being written as its own
  /// element.
  /// </summary>
  [XmlElement("ItemsElementName")]
  [XmlIgnore]
  public ItemsChoiceType[] ItemsElementName { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullSoftware
{
  public string Name { get; set; }
  public string Manufacturer { get; set; }
  public string Version { get; set; }
  public string InstallPath { get; set; }
  public string UninstallPath { get; set; }

  /// <summary>
  /// Equality covers all five fields with ordinal string comparison, and two nulls count as equal.
  /// The properties are settable, so changing one while the object sits in a hash set or dictionary
  /// key makes it unfindable.
  /// </summary>
  public override bool Equals(object obj)
  {
    var o = obj as MachineFullSoftware;
    return o != null && Name == o.Name && Manufacturer == o.Manufacturer && Version == o.Version
      && InstallPath == o.InstallPath && UninstallPath == o.UninstallPath;
  }

  public override int GetHashCode()
  {
    // Overflow wraps instead of throwing, even in a checked build.
    unchecked
    {
      // Folds each field as h*31 + hash, with null adding 0, which matches Equals. If all five are
      // null the result is 17*31^5 = 486695567.
      int h = 17;
      foreach (var s in new[] { Name, Manufacturer, Version, InstallPath, UninstallPath })
        h = h * 31 + (s == null ? 0 : s.GetHashCode());
      return h;
    }
  }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullEnvironmentVariable
{
  public string Name { get; set; }
  public string Value { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullClusterInfos
{
  public BOOLEAN IsClustered { get; set; } = BOOLEAN.Empty;
  /// <summary>
  /// Starts at ClusterState.Item until the collector sets a state.
  /// </summary>
  public ClusterState State { get; set; } = ClusterState.Item;
  public BOOLEAN SmartPagingFileInUse { get; set; } = BOOLEAN.Empty;
  public string PhysicalHostNameFullQualified { get; set; }
  public string VMName { get; set; }
  public MachineFullClusterResource[] Resources { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineFullClusterResource
{
  public string Name { get; set; }
  public string Id { get; set; }
  public string OwnerNode { get; set; }
  public string OwnerGroup { get; set; }
  public string ResourceType { get; set; }
  public string Cluster { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineSite
{
  public string URL { get; set; }
  public MachineSiteUser[] Users { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/Machine")]
public partial class MachineSiteUser
{
  public string LoginName { get; set; }
  public string Sid { get; set; }
  public string FeatureType { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/VMState")]
public partial class VMStateElement
{
  public string Date { get; set; }
  public List<VMStateElementVM> VMlist { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/VMState")]
public partial class VMStateElementVM
{
  public string BiosGuid { get; set; }
  /// <summary>
  /// The lower-case names are element names in the VMState documents and have to stay as they are.
  /// </summary>
  public string computerName { get; set; }
  public string hostName { get; set; }
  public string VirtualMachineState { get; set; }
  public VMStateElementVMInfo Info { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/VMState")]
public partial class VMStateElementVMInfo
{
  public string Hypervisor { get; set; }
  public string OS_System { get; set; }
  /// <summary>
  /// RAM and VCPU are value types, so they are always written. An unset value appears as 0.
  /// </summary>
  public long RAM { get; set; }
  public int VCPU { get; set; }
  public List<VMStateElementVMInfoDisk> Disks { get; set; }
  public List<Miscellaneous> Miscellaneous { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/VMState")]
public partial class VMStateElementVMInfoDisk
{
  public string Name { get; set; }
  public long Diskspace { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/VMState")]
public partial class Miscellaneous
{
  public string Key { get; set; }
  public string Value { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/AD")]
public partial class ADContentElement
{
  public string AD { get; set; }
  public string Date { get; set; }
  public string DNSRoot { get; set; }
  public ADContentElementOU[] OUs { get; set; }
  public ADContentElementDeletedObject[] DeletedObjects { get; set; }
  public ADContentElementUser[] Users { get; set; }
  public ADContentElementGroup[] Groups { get; set; }
  public ADContentElementMembership[] Memberships { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/AD")]
public partial class ADContentElementOU
{
  public string objectGUID { get; set; }
  public string distinguishedName { get; set; }
  public string Name { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/AD")]
public partial class ADContentElementDeletedObject
{
  public string objectGUID { get; set; }
  /// <summary>
  /// whenChanged is a value type and is always written, even if never assigned.
  /// </summary>
  public DateTime whenChanged { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/AD")]
public partial class ADContentElementUser
{
  public string objectGUID { get; set; }
  public string Sid { get; set; }
  public string Name { get; set; }
  public string samAccountName { get; set; }
  public string givenName { get; set; }
  public string Surname { get; set; }
  public string userPrincipalName { get; set; }
  public string distinguishedName { get; set; }
  public BOOLEAN Enabled { get; set; } = BOOLEAN.Empty;
  public string accountExpirationDate { get; set; }
  public string msTSExpireDate { get; set; }
  public string msRTCSIPUserEnabled { get; set; }
  public string msExchMailboxGuid { get; set; }
  public string msExchArchiveGUID { get; set; }
  public string MemberOf { get; set; }
  public ADContentElementUserADAttribute[] ADAttributes { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/AD")]
public partial class ADContentElementUserADAttribute
{
  public string name { get; set; }
  public string Value { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/AD")]
public partial class ADContentElementGroup
{
  public string objectGUID { get; set; }
  public string distinguishedName { get; set; }
  public string Name { get; set; }
  public string samAccountName { get; set; }
}

[Serializable]
[XmlType(Namespace = "http://www.schemas.example/AD")]
public partial class ADContentElementMembership
{
  public string groupGUID { get; set; }
  public string memberGUID { get; set; }

  /// <summary>
  /// Equality is on the ordered pair. Swapping groupGUID and memberGUID gives a different
  /// membership.
  /// </summary>
  public override bool Equals(object obj)
  {
    var o = obj as ADContentElementMembership;
    return o != null && groupGUID == o.groupGUID && memberGUID == o.memberGUID;
  }

  public override int GetHashCode()
  {
    unchecked
    {
      // The group hash is weighted by 31, so the two fields don't cancel out. Null fields hash as
      // 0.
      return (groupGUID == null ? 0 : groupGUID.GetHashCode()) * 31 + (memberGUID == null ? 0 : memberGUID.GetHashCode());
    }
  }
}
