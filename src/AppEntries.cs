/*
 * Records for registry value rows and installed-app rows; an app row names its uninstall route as
 * MSI only when flagged with a braced-GUID key, otherwise by whether a vendor command is set.
 */
using System;
using Microsoft.Win32;

namespace LorsaDex;
public sealed record RegRow(string Name,string Target,string Raw,RegistryValueKind Kind);
public sealed record AppRow(string Name,string Version,string Publisher,string Size,string Folder,RegistryHive Hive,RegistryView View,string Key,bool Msi)
{ public string UninstallMethod=>Msi&&Guid.TryParseExact(Key,"B",out _)?"MSI · direct":VendorCommand is null?"Windows Settings":"Vendor EXE · direct";
  public string? VendorCommand{get;init;}}
