/*
 * Builds a read-only window that checks the Run, RunOnce, App Paths and Uninstall keys under both
 * user and machine hives and lists values pointing at local paths that no longer exist. The scan
 * button's handler runs Scan on a worker thread. Scan reads each value through Check, which parses
 * it with CommandPath or ExactPath, and merges repeats across registry views before sorting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using System.IO;
using System.Windows.Controls;
using System.Windows.Data;
namespace LorsaDex;
public sealed class RegistryAudit:Window
{ const string Cv=@"Software\Microsoft\Windows\CurrentVersion\";
  public sealed record Finding(string Category,string Location,string Entry,string Target);
  readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap}; readonly DataGrid grid=new(){IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false};
  public RegistryAudit()
  { Title="Registry diagnostics · read-only"; Width=1050; Height=620; WindowStartupLocation=WindowStartupLocation.CenterOwner;
    var root=new DockPanel{Margin=new(16)}; Content=root;
    var header=new StackPanel(); DockPanel.SetDock(header,Dock.Top); root.Children.Add(header);
    header.Children.Add(new TextBlock{Text="Registry diagnostics",FontSize=24,FontWeight=FontWeights.SemiBold});
    header.Children.Add(new TextBlock{Text="Reports missing local targets, not proof of orphaned registrations. No changes are made here.",TextWrapping=TextWrapping.Wrap});
    var scan=new Button{Content="Scan registry locations",HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,8,0,8)}; header.Children.Add(scan);
    DockPanel.SetDock(status,Dock.Bottom); root.Children.Add(status);
    foreach(var (h,p,w)in new[]{("Category","Category",155),("Registry location","Location",350),("Entry","Entry",155),("Missing target","Target",300)})
      grid.Columns.Add(new DataGridTextColumn{Header=h,Binding=new Binding(p),Width=new(w)});
    root.Children.Add(grid);
    // Raising Click on load starts a scan as soon as the window opens, through the same handler a
    // manual click uses.
    Loaded += (_,_)=>scan.RaiseEvent(new(Button.ClickEvent));
    scan.Click += async(_,_)=>
    { scan.IsEnabled=false; grid.ItemsSource=null; status.Text="Scanning…";
      // The grid and status are only updated after the await, back on the UI thread; any exception
      // Scan lets through becomes the status text.
      try{var (items,configured,skipped)=await Task.Run(Scan); grid.ItemsSource=items; status.Text=$"{items.Length:N0} findings · {configured:N0} local references checked · {skipped:N0} unsupported or inaccessible references/locations skipped.";}
      catch(Exception ex){status.Text=ex.Message;} finally{scan.IsEnabled=true;}
    };
  }
  /// <summary>
  /// These errors mark a key as unreadable and are counted as skipped; any other exception escapes
  /// Scan to the click handler.
  /// </summary>
  static bool Expected(Exception e)=>e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException;
  /// <summary>
  /// Accepts only drive-rooted paths after optional expansion and quote stripping, so
  /// "C:\Tools\a.exe" yields C:\Tools\a.exe, while relative, UNC or wildcard text yields null.
  /// </summary>
  static string? ExactPath(string raw,bool expand)
  { string v=(expand?Environment.ExpandEnvironmentVariables(raw):raw).Trim();
    if(v.Length>1&&v[0]=='"'&&v[^1]=='"')v=v[1..^1];
    return v.Length>=4&&char.IsAsciiLetter(v[0])&&v[1]==':'&&v[2]=='\\'&&v[3..].IndexOfAny(new[]{'"','%','*','?',':','/','\r','\n','\0'})<0?v:null;
  }
  /// <summary>
  /// A quoted first token must be followed by whitespace or the end; otherwise the first space ends
  /// the token, so unquoted C:\Program Files\x.exe becomes C:\Program and is rejected for lacking
  /// .exe.
  /// </summary>
  static string? CommandPath(string raw,bool expand)
  { string v=raw.Trim();
    if(v.StartsWith('"')){int q=v.IndexOf('"',1); if(q<0||q+1<v.Length&&!char.IsWhiteSpace(v[q+1]))return null; v=v[1..q];}
    else {int s=v.IndexOfAny(new[]{' ','\t'}); if(s>=0)v=v[..s];}
    var exact=ExactPath(v,expand);
    return exact!=null&&exact.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)?exact:null;
  }
  static (Finding[] items,int checkedCount,int skipped) Scan()
  { var found=new Dictionary<Finding,HashSet<RegistryView>>(); int checkedCount=0,skipped=0;
    foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine}) foreach(var view in Environment.Is64BitOperatingSystem?new[]{RegistryView.Registry64,RegistryView.Registry32}:new[]{RegistryView.Registry32})
    { using var root=RegistryKey.OpenBaseKey(hive,view); var prefix=hive==RegistryHive.CurrentUser?"HKCU":"HKLM";
      // Every lookup is counted, even missing or unparseable values. Only parsed targets that are
      // neither a folder nor a file become findings, with the hive part replaced by HKCU or HKLM
      // and the empty value name shown as default.
      void Check(RegistryKey key,string name,string cat,bool expand){string? r=key.GetValue(name) as string;string? t=r==null?null:cat is "Uninstaller executable" or "Run" or "RunOnce"?CommandPath(r,expand):ExactPath(r,expand);checkedCount++;if(t!=null&&!Directory.Exists(t)&&!File.Exists(t)){var item=new Finding(cat,$"{prefix}\\{key.Name[(key.Name.IndexOf('\\')+1)..]}",name.Length==0?"default":name,t);if(!found.TryGetValue(item,out var v))found[item]=v=[];v.Add(view);}}
      foreach(var sub in new[]{"Run","RunOnce","App Paths","Uninstall"}) try{using var parent=root.OpenSubKey(Cv+sub);if(parent==null)continue;
        if(sub is "Run" or "RunOnce")foreach(var name in parent.GetValueNames())Check(parent,name,sub,true);
        else foreach(var name in parent.GetSubKeyNames())try{using var key=parent.OpenSubKey(name);if(key==null)continue;
          if(sub=="App Paths")Check(key,"","App Paths",false);
          else {Check(key,"InstallLocation","Installed app folder",false);Check(key,"UninstallString","Uninstaller executable",true);}}
          catch(Exception ex) when(Expected(ex)){skipped++;}}catch(Exception ex) when(Expected(ex)){skipped++;}
    }
    // Appends the views that saw each finding, for example [64/32], then sorts by category and
    // location.
    return (found.Select(p=>p.Key with{Location=p.Key.Location+" ["+string.Join("/",p.Value.Select(v=>v==RegistryView.Registry64?"64":"32"))+"]"}).OrderBy(x=>x.Category).ThenBy(x=>x.Location).ToArray(),checkedCount,skipped);
  }
}
