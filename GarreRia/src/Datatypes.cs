using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[XmlType(Namespace = "http://www.inventory-types.example/Datatypes")]
public enum ARCHITECTURE
{
  [XmlEnum("64-BIT")]
  Item64BIT,
  [XmlEnum("32-BIT")]
  Item32BIT,
  [XmlEnum("")]
  Item,
}

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[XmlType(Namespace = "http://www.inventory-types.example/Datatypes")]
public enum BOOLEAN
{
  True,
  False,
  [XmlEnum("")]
  Empty,
}

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[XmlType(Namespace = "http://www.inventory-types.example/Datatypes")]
public enum BOOLEANNN
{
  True,
  False,
}

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[XmlType(Namespace = "http://www.inventory-types.example/Datatypes")]
public enum ClusterState
{
  Running,
  NotRunning,
  [XmlEnum("")]
  Item,
}

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[XmlType(Namespace = "http://www.schemas.example/Machine", IncludeInSchema = false)]
public enum ItemsChoiceType
{
  Clustered,
  DataPath,
  DumpDir,
  ErrorReporting,
  FileVersion,
  InstallPath,
  InstanceID,
  IsWOW64,
  Language,
  RegRoot,
  SKU,
  SKUName,
  SPLevel,
  SQLStates,
  SQMReporting,
  ServiceName,
  StartupParameters,
  VSName,
  Version,
}

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[XmlType(Namespace = "http://www.inventory-types.example/Datatypes")]
public enum MSServiceState
{
  ContinuePending,
  Paused,
  PausePending,
  Running,
  StartPending,
  Stopped,
  StopPending,
}

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[XmlType(Namespace = "http://www.inventory-types.example/Datatypes")]
public enum Virtual
{
  [XmlEnum("-")]
  Item,
  [XmlEnum("Hyper-V")]
  HyperV,
  VMWare,
}
