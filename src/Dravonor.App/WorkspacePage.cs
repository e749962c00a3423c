/*
 * Provides the team workspace screen. It signs in through the browser, connects to an encrypted
 * vault with a server URL, workspace UUID and 32-byte team key, then decrypts the workspace into a
 * tree of groups, hosts and macros. It also lets the user edit those items and run one command on
 * the selected SSH hosts. The fields workspace, revision, key, vault and http are set together by
 * ConfigureAsync and cleared together by Lock. Every edit builds a new Workspace and passes it to
 * SaveAsync, which encrypts and writes it, and Render then rebuilds the screen from the result.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Dravonor.Core;
using Dravonor.Rdp;
using Dravonor.Ssh;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;

namespace Dravonor.App;
public sealed class WorkspacePage : ContentPage
{
 /// <summary>
 /// key holds the raw team key and is zeroed by Lock. revision is the last vault revision read or
 /// written and is passed back on each write. selected holds ids of hosts ticked for execution.
 /// busy blocks every Action button while one operation runs. execution and signIn expose the
 /// running token sources to the cancel buttons.
 /// </summary>
 private Workspace workspace=Workspace.Empty; private long revision; private Guid workspaceId; private byte[]? key; private HttpClient? http; private VaultClient? vault; private readonly HashSet<Guid> selected=new(); private readonly VerticalStackLayout tree=new() { Spacing=8 }; private readonly VerticalStackLayout macros=new() { Spacing=8 }; private readonly Label status=new() { Text="Connect to your team's vault to get started.",TextColor=Colors.LightSlateGray}; private readonly Editor command=new() { Placeholder="Command to execute on selected SSH hosts",HeightRequest=100,TextColor=Colors.White,BackgroundColor=Color.FromArgb("152238")}; private readonly Editor output=new() { IsReadOnly=true,HeightRequest=280,TextColor=Colors.LightGreen,BackgroundColor=Color.FromArgb("081321")}; private CancellationTokenSource? execution; private CancellationTokenSource? signIn; private bool busy; private readonly TeamAuthenticationService authentication=new();
 /// <summary>
 /// collapsed keeps group ids whose children are hidden. Lock does not clear it, so expand state
 /// survives locking and reloading.
 /// </summary>
 private readonly HashSet<Guid> collapsed=new(); private readonly SearchBar search=new() { Placeholder="Find a host or address",TextColor=Colors.White}; private readonly Label selection=new() { TextColor=Colors.LightSlateGray}; private readonly WindowsRdpLauncher rdp=new();
 public WorkspacePage()
 {
  Title="DRAVONOR · Team workspace"; BackgroundColor=Color.FromArgb("0B1423");
  var header=new VerticalStackLayout { Spacing=8, Children={
   new Label { Text="Your infrastructure. Together.",FontSize=28,FontAttributes=FontAttributes.Bold,TextColor=Colors.White},
   status, new FlexLayout { Wrap=Microsoft.Maui.Layouts.FlexWrap.Wrap,Children={
   Action("Sign in with browser",async()=>{ Lock(); if(await SignInAsync() is not null) status.Text="Signed in. Connect to your team vault."; }),
   new Button { Text="Cancel sign-in",Command=new Command(()=>signIn?.Cancel())},
   Action("Connect / unlock vault",ConfigureAsync),Action("Reload",ReloadAsync),new Button { Text="Lock",Command=new Command(Lock)},
   Action("Sign out",async()=>{Lock();await authentication.SignOutAsync();SecureStorage.Default.Remove("key");status.Text="Signed out locally. Team key removed from this device; browser SSO may remain signed in.";})}}}
  };
  // Each keystroke rebuilds the tree, switching between the nested view and a flat result list.
  search.TextChanged+=(_,_)=>Render();
  var sidebar=new VerticalStackLayout { Spacing=10,Padding=new Thickness(0,0,16,0),Children={Heading("HOSTS"),search,selection,tree,
   Action("Add group",()=>EditGroupAsync(null)), Action("Add host",()=>EditHostAsync(null))}};
  var actions=new VerticalStackLayout { Spacing=12,Children={Heading("MACROS"),macros,Action("Add macro",()=>EditMacroAsync(null)),Heading("MULTI-HOST EXECUTION"),
   new Label { Text="Select SSH hosts, review the command and targets, then run. Open a host's terminal for an interactive session.",TextColor=Colors.LightSlateGray},
   command,Action("Review and run",RunAsync),new Button { Text="Cancel execution",Command=new Command(()=>execution?.Cancel())},output}};
  var sidebarScroll=new ScrollView { Content=sidebar }; var actionsScroll=new ScrollView { Content=actions };
  var panes=new Grid { ColumnSpacing=16,ColumnDefinitions={new ColumnDefinition(new GridLength(.45,GridUnitType.Star)),new ColumnDefinition(new GridLength(.55,GridUnitType.Star))},RowDefinitions={new RowDefinition(GridLength.Star),new RowDefinition(new GridLength(0))}};
  // Below 850 wide, the second column collapses to zero and the actions pane moves under the
  // hosts. For example, at width 800, column 1 gets width 0, row 1 gets Star and actionsScroll
  // sits at column 0, row 1.
  panes.Add(sidebarScroll,0); panes.Add(actionsScroll,1); SizeChanged+=(_,_)=>{bool narrow=Width<850;panes.ColumnDefinitions[0].Width=narrow?GridLength.Star:new GridLength(.45,GridUnitType.Star);panes.ColumnDefinitions[1].Width=narrow?new GridLength(0):new GridLength(.55,GridUnitType.Star);panes.RowDefinitions[1].Height=narrow?GridLength.Star:new GridLength(0);Grid.SetColumn(actionsScroll,narrow?0:1);Grid.SetRow(actionsScroll,narrow?1:0);};
  var root=new Grid { Padding=24,RowSpacing=20,RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star)}};
  root.Add(header,0,0); root.Add(panes,0,1); Content=root;
  Render();
 }

 static Label Heading(string text)=>new() { Text=text,TextColor=Color.FromArgb("5ED6C0"),FontAttributes=FontAttributes.Bold,FontSize=13};
 /// <summary>
 /// The busy flag ignores clicks on every Action button while any of them is running. The cancel,
 /// Lock and sign-in cancel buttons are plain Command buttons so they still work during a long
 /// operation. Known exception types become specific alerts, and cancellation only updates the
 /// status line.
 /// </summary>
 Button Action(string text,Func<Task> action){ var button=new Button{Text=text,HorizontalOptions=LayoutOptions.Fill}; button.Clicked+=async(_,_)=>{if(busy)return;busy=true;try{await action();}catch(VaultConflictException ex){await DisplayAlertAsync("Sync conflict",ex.Message+" Your current workspace has not been overwritten.","OK");}catch(OAuthProtocolException ex){await DisplayAlertAsync("Sign-in required",ex.Message,"OK");}catch(CryptographicException){await DisplayAlertAsync("Cannot unlock","The key is wrong or the encrypted vault failed authentication.","OK");}catch(HttpRequestException){await DisplayAlertAsync("Sync failed","Check the server URL, TLS certificate, access token and team permissions.","OK");}catch(OperationCanceledException){status.Text="Canceled. Commands already sent may still run remotely.";}catch(ArgumentException ex){await DisplayAlertAsync("Check input",ex.Message,"OK");}catch(Exception){await DisplayAlertAsync("Operation failed","Check your configuration and try again.","OK");}finally{busy=false;}}; return button; }
 /// <summary>
 /// The ArgumentException is shown by Action under "Check input".
 /// </summary>
 void RequireUnlocked(){ if(vault is null||key is null) throw new ArgumentException("Connect and unlock the team vault first."); }
 async Task<string?> SignInAsync()
 {
  // Publishing the token source in signIn lets the Cancel sign-in button stop the browser login. A
  // null result from the login page is treated as a cancel.
  using var cancellation=new CancellationTokenSource(); signIn=cancellation; status.Text="Complete sign-in in your browser, or choose Cancel sign-in.";
  try { return await TeamLoginPage.ShowAsync(Navigation,cancellation.Token)??throw new OperationCanceledException(); }
  catch(OperationCanceledException){status.Text="Sign-in canceled. You can retry.";return null;}
  finally { signIn=null; }
 }
 async Task ConfigureAsync()
 {
  // A cached token is used when available; if sign-in is canceled the method returns without
  // showing the form.
  var accessToken=await authentication.GetAccessTokenAsync()??await SignInAsync(); if(accessToken is null) return;
  var server=new InputField("Server",Preferences.Default.Get("server","https://"),false,false);var team=new InputField("Workspace UUID",Preferences.Default.Get("team",""),false,false);var savedKey=await SecureStorage.Default.GetAsync("key");
  var page=new InputPage("Team connection",server,team,new InputField("Team key (32-byte Base64)",savedKey??"",true,false));
  if(await page.ShowAsync(Navigation) is not {} v) return;
  if(!Uri.TryCreate(v[0],UriKind.Absolute,out var uri)||uri.Scheme!="https")throw new ArgumentException("Use an HTTPS server URL.");
  if(!Guid.TryParse(v[1],out var parsedTeam)||parsedTeam==Guid.Empty)throw new ArgumentException("Enter a workspace UUID.");
  // The entered text is checked before any network call. A key of 44 Base64 characters with one
  // padding character decodes to 32 bytes and passes; any other length is zeroed before the error
  // is thrown.
  byte[] newKey; try { newKey=Convert.FromBase64String(v[2]); } catch(FormatException){throw new ArgumentException("The team key must be Base64.");}
  if(newKey.Length!=32){CryptographicOperations.ZeroMemory(newKey);throw new ArgumentException("The team key must contain exactly 32 bytes.");}
  // A separate client is built so the current session stays usable until the new vault has been
  // read and decrypted.
  var newHttp=new HttpClient { Timeout=TimeSpan.FromSeconds(30)};
  try
  {
   var newVault=new VaultClient(newHttp,uri,accessToken,parsedTeam); var snapshot=await newVault.ReadAsync();
   // A vault with no envelope yet opens as an empty workspace; otherwise a wrong key surfaces as a
   // CryptographicException.
   var unlocked=snapshot.Envelope is null?Workspace.Empty:Vault.Decrypt(snapshot.Envelope,newKey,parsedTeam);
   // Lock runs after the successful read and before the new objects are assigned. Lock zeroes
   // whatever is in the key field, so assigning newKey first would wipe it. Lock also disposes the
   // previous client.
   await SecureStorage.Default.SetAsync("key",v[2]); Preferences.Default.Set("server",v[0]);Preferences.Default.Set("team",v[1]); Lock();
   http=newHttp;vault=newVault;key=newKey;workspace=unlocked;revision=snapshot.Revision;workspaceId=parsedTeam; Render(); status.Text=$"Team {parsedTeam.ToString()[..8]} · synced revision {revision}";
  }
  catch { newHttp.Dispose(); CryptographicOperations.ZeroMemory(newKey); throw; }
 }
 /// <summary>
 /// The selection is cleared because the reloaded workspace may hold different hosts.
 /// </summary>
 async Task ReloadAsync(){ RequireUnlocked(); await RefreshAuthorizationAsync(); var snapshot=await vault!.ReadAsync();workspace=snapshot.Envelope is null?Workspace.Empty:Vault.Decrypt(snapshot.Envelope,key!,workspaceId);revision=snapshot.Revision;selected.Clear();Render();status.Text=$"Synced revision {revision}"; }
 /// <summary>
 /// Validation happens before the network call. workspace and revision are only replaced after
 /// WriteAsync returns, so a conflict or failure leaves the screen showing the previous state.
 /// </summary>
 async Task SaveAsync(Workspace updated){RequireUnlocked(); updated.Validate(); await RefreshAuthorizationAsync(); var next=await vault!.WriteAsync(revision,Vault.Encrypt(updated,key!,workspaceId));workspace=updated;revision=next;Render();status.Text=$"Saved team revision {revision}";}
 async Task RefreshAuthorizationAsync()
 {
  // The token is fetched before every vault call and written onto the shared client, replacing the
  // header from the last request.
  var accessToken=await authentication.GetAccessTokenAsync();
  // An empty token becomes an OAuthProtocolException, which Action shows as "Sign-in required".
  if(string.IsNullOrWhiteSpace(accessToken))throw new OAuthProtocolException("Sign in with your browser again.");
  http!.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",accessToken);
 }
 /// <summary>
 /// The key bytes are zeroed before the reference is dropped. Secure storage and preferences are
 /// left in place.
 /// </summary>
 void Lock(){execution?.Cancel();if(key is not null)CryptographicOperations.ZeroMemory(key);key=null;vault=null;http?.Dispose();http=null;workspace=Workspace.Empty;selected.Clear();command.Text="";output.Text="";Render();status.Text="Locked. Device credentials remain in secure storage for reconnecting.";}
 void Render()
 {
  // Both panels are rebuilt from scratch on each call, so any change to workspace, collapsed or
  // search needs a Render to appear.
  tree.Clear();macros.Clear();
  // This drops selections for hosts that no longer exist, or are no longer SSH, after a reload,
  // delete or edit.
  selected.IntersectWith(workspace.Hosts.Where(x=>x.Protocol==ConnectionProtocol.Ssh).Select(x=>x.Id));
  // With an empty search the nested tree starts at root groups. Otherwise matching hosts, by name
  // or address and ignoring case, are listed flat at depth 0 with no groups.
  if(string.IsNullOrWhiteSpace(search.Text)) AddBranch(null,0);
  else foreach(var h in workspace.Hosts.Where(x=>x.Name.Contains(search.Text,StringComparison.OrdinalIgnoreCase)||x.Address.Contains(search.Text,StringComparison.OrdinalIgnoreCase))) AddHostRow(h,0);
  UpdateSelection();
  if(workspace.Hosts.Length==0) tree.Add(new Label { Text="No hosts yet. Add your first group and SSH or RDP host.",TextColor=Colors.LightSlateGray});
  // A macro button only loads its command into the editor, with its parameters filled in first, and
  // running still goes through review.
  foreach(var m in workspace.Macros){ var row=new HorizontalStackLayout{Spacing=8};row.Add(Action(m.Name,async()=>{command.Text=m.Parameterized&&!m.IsSequence?await new MacroParametersPage(m,CancellationToken.None).ShowAsync(Navigation)??command.Text:m.Command;}));row.Add(Action("Edit",()=>EditMacroAsync(m)));row.Add(Action("Delete",async()=>{if(await DisplayAlertAsync("Delete macro?",m.Name,"Delete","Cancel"))await SaveAsync(WorkspaceEditing.RemoveMacro(workspace,m.Id));}));macros.Add(row);}    
 }
 /// <summary>
 /// Recursively renders the groups whose parent is the given id, each sorted by name and followed
 /// by its own children unless collapsed, then the hosts directly at this level. Each level indents
 /// 12 units, so depth 2 gets a left margin of 24.
 /// </summary>
 void AddBranch(Guid? parent,int depth)
 {
  foreach(var group in workspace.Groups.Where(x=>x.ParentId==parent).OrderBy(x=>x.Name))
  {
   var row=new HorizontalStackLayout{Spacing=6,Margin=new Thickness(depth*12,0,0,0)};
   // HashSet.Add returns false when the id is already present, and in that case the id is removed,
   // so one click toggles the state.
   row.Add(Action((collapsed.Contains(group.Id)?"▸ ":"▾ ")+group.Name,()=>{if(!collapsed.Add(group.Id))collapsed.Remove(group.Id);Render();return Task.CompletedTask;}));
   row.Add(Action("Edit",()=>EditGroupAsync(group)));
   row.Add(Action("Delete",async()=>{if(await DisplayAlertAsync("Delete empty group?",group.Name,"Delete","Cancel"))await SaveAsync(WorkspaceEditing.RemoveGroup(workspace,group.Id));}));
   tree.Add(row);
   if(!collapsed.Contains(group.Id))AddBranch(group.Id,depth+1);
  }
  // Hosts come after all subgroups at the same level.
  foreach(var host in workspace.Hosts.Where(x=>x.GroupId==parent).OrderBy(x=>x.Name)) AddHostRow(host,depth);
 }
 void UpdateSelection() { selection.Text=$"{workspace.Hosts.Length} hosts · {selected.Count} selected for execution"; }
 void AddHostRow(Host host,int depth)
 {
  var wrapper=new VerticalStackLayout { Spacing=4,Margin=new Thickness(depth*12,0,0,8)};
  var selectRow=new HorizontalStackLayout { Spacing=6};
  // Only SSH hosts can be ticked, so only SSH ids enter selected through this box.
  var checkbox=new CheckBox { IsChecked=selected.Contains(host.Id),IsEnabled=host.Protocol==ConnectionProtocol.Ssh};
  // Only the count label is updated here; a full Render would rebuild every row.
  checkbox.CheckedChanged+=(_,args)=>{if(args.Value)selected.Add(host.Id);else selected.Remove(host.Id);UpdateSelection();};
  selectRow.Add(checkbox);selectRow.Add(new Label { Text=$"{host.Name} · {host.Protocol}\n{host.Address}:{host.Port}",TextColor=Colors.White,VerticalOptions=LayoutOptions.Center});
  wrapper.Add(selectRow);
  var actionsRow=new FlexLayout { Wrap=Microsoft.Maui.Layouts.FlexWrap.Wrap,Children={Action(host.Protocol==ConnectionProtocol.Ssh?"Open terminal":"Open in Windows Remote Desktop",()=>ConnectHostAsync(host)),Action("Edit",()=>EditHostAsync(host)),Action("Delete",async()=>{if(await DisplayAlertAsync("Delete host?",host.Name,"Delete","Cancel"))await SaveAsync(WorkspaceEditing.RemoveHost(workspace,host.Id));})}};
  wrapper.Add(actionsRow);tree.Add(wrapper);
 }
 /// <summary>
 /// SSH hosts open an in-app terminal with their credential. RDP hosts start the external Windows
 /// client after a confirmation.
 /// </summary>
 async Task ConnectHostAsync(Host host)
 {
  RequireUnlocked();
  if(host.Protocol==ConnectionProtocol.Ssh)
  {
   // An SSH host without a matching credential cannot open a terminal.
   var credential=workspace.Credentials.SingleOrDefault(x=>x.Id==host.CredentialId)??throw new ArgumentException("This host needs an SSH credential.");
   // The jump route is resolved from the current workspace and handed to the terminal page.
   await Navigation.PushAsync(new TerminalPage(host,credential,workspace.ResolveJumpRoute(host))); return;
  }
  if(!rdp.IsSupported){await DisplayAlertAsync("RDP platform gap","The current PoC opens the Windows Remote Desktop client. Embedded RDP and other platforms are not implemented yet.","OK");return;}
  if(!await DisplayAlertAsync("Open Windows Remote Desktop?",$"Connect to {host.Name} ({host.Address}:{host.Port}). Windows will ask for credentials; the vault password is not copied to the external client. Certificate verification remains enabled.","Open","Cancel")) return;
  // Only the address, port and username go to the external client, with a 1280 by 800 window; no
  // password is passed.
  var launch=await rdp.LaunchAsync(new(host.Address,host.Port,host.Username,1280,800));
  status.Text=$"Opened Windows Remote Desktop (process {launch.ProcessId}). Connection status is shown there.";
 }
 async Task<Guid?> ChooseGroupAsync(Guid? exclude=null)
 {
  // Labels carry the first 8 characters of each id so groups with the same name can be told apart.
  // exclude removes only that one group from the choices.
  var groups=workspace.Groups.Where(x=>exclude is null||x.Id!=exclude.Value).ToArray(); var labels=groups.Select(x=>$"{x.Name} [{x.Id.ToString()[..8]}]").ToArray();
  var value=await DisplayActionSheetAsync("Parent group","Cancel",null,new[]{"Root"}.Concat(labels).ToArray());
  // Cancel throws, so Action ends the whole edit with a "Canceled" status after the input page was
  // already filled in.
  if(value=="Cancel"||value is null)throw new OperationCanceledException();
  // The chosen label is mapped back to its group by position, and "Root" maps to no parent.
  return value=="Root"?null:groups[Array.IndexOf(labels,value)].Id;
 }
 async Task EditGroupAsync(HostGroup? group)
 {
  RequireUnlocked();var values=await new InputPage("Group",new InputField("Name",group?.Name??"")).ShowAsync(Navigation);if(values is null)return;
  var parent=await ChooseGroupAsync(group?.Id);var next=new HostGroup(group?.Id??Guid.NewGuid(),values[0],parent);
  // Replaces the item with the same id, or appends a new one, and saves the whole workspace.
  await SaveAsync(workspace with{Groups=workspace.Groups.Where(x=>x.Id!=next.Id).Append(next).ToArray()});
 }
 async Task EditHostAsync(Host? host)
 {
  // The protocol is asked first because it decides which fields the form shows.
  RequireUnlocked();var protocol=await DisplayActionSheetAsync("Protocol","Cancel",null,"SSH","RDP");if(protocol is not ("SSH" or "RDP"))return;
  var proto=protocol=="SSH"?ConnectionProtocol.Ssh:ConnectionProtocol.Rdp;
  var credential=workspace.Credentials.FirstOrDefault(x=>x.Id==host?.CredentialId);
  // The current port is kept only when the protocol is unchanged; otherwise the default is used.
  // For example, an RDP host on 3390 switched to SSH starts at 22.
  var fields=new InputField[] { new("Name",host?.Name??""),new("Address",host?.Address??""),new("Port",(host?.Protocol==proto?host.Port:proto==ConnectionProtocol.Ssh?22:3389).ToString()),new("Username",host?.Username??"")};
  // SSH adds the password at index 4 and the fingerprint at index 5; RDP forms have only four
  // values.
  if(proto==ConnectionProtocol.Ssh) fields=[.. fields,new("Password",credential?.Password??"",true),new("Verified SHA256 SSH host-key fingerprint",host?.HostKeySha256??"")];
  var values=await new InputPage(proto==ConnectionProtocol.Ssh?"SSH host":"RDP host · Windows prompts for credentials",fields).ShowAsync(Navigation);if(values is null)return;
  // Non-numeric ports are rejected; the value is not range-checked here.
  if(!int.TryParse(values[2],out var port))throw new ArgumentException("Port must be a number.");
  // An SSH host reuses its credential id or gets a new one. An RDP host stores no credential. A key
  // credential left without a password is kept as it is.
  var keep=credential?.Kind==CredentialKind.PrivateKey&&values.Length>4&&values[4]=="";
  // The parent group is asked on every edit with no preselection, so editing a host always sets
  // its group again.
  var parent=await ChooseGroupAsync();var credentialId=proto==ConnectionProtocol.Ssh?credential?.Id??Guid.NewGuid():null as Guid?;
  // RDP hosts get no fingerprint and no jump host; SSH hosts keep their existing jump host.
  var next=new Host(host?.Id??Guid.NewGuid(),values[0],values[1],port,values[3],proto,parent,credentialId,proto==ConnectionProtocol.Ssh?values[5]:null,proto==ConnectionProtocol.Ssh?host?.JumpHostId:null);
  // The old credential is dropped unless some host in the new list still points at it. For
  // example, switching a host from SSH to RDP removes its credential if no other host uses it.
  var hosts=workspace.Hosts.Where(x=>x.Id!=next.Id).Append(next).ToArray(); var credentials=workspace.Credentials.Where(x=>x.Id!=credential?.Id||hosts.Any(h=>h.CredentialId==x.Id)).ToArray();
  // The credential is rewritten as a password credential with the host's name, replacing any entry
  // with the same id.
  if(credentialId is {} id&&!keep){credentials=credentials.Where(x=>x.Id!=id).Append(new Credential(id,next.Name,values[4])).ToArray();}
  await SaveAsync(workspace with { Hosts=hosts,Credentials=credentials});
 }
 async Task EditMacroAsync(Macro? macro)
 {
  RequireUnlocked();var values=await new InputPage("Macro · shell command",new InputField("Name",macro?.Name??""),new InputField("Command",macro?.Command??"",false,true)).ShowAsync(Navigation);if(values is null)return;
  // Editing uses with, so macro properties other than name and command are kept.
  var next=macro is null?new Macro(Guid.NewGuid(),values[0],values[1]):macro with{Name=values[0],Command=values[1]};await SaveAsync(workspace with{Macros=workspace.Macros.Where(x=>x.Id!=next.Id).Append(next).ToArray()});
 }
 async Task RunAsync()
 {
  RequireUnlocked();
  // Targets keep workspace order, not the order in which they were ticked.
  var targets=workspace.Hosts.Where(x=>selected.Contains(x.Id)).ToArray();
  var value=command.Text;
  if(targets.Length==0||string.IsNullOrWhiteSpace(value))throw new ArgumentException("Select SSH hosts and enter a command.");
  // The confirmation shows every target and the exact command before anything is sent.
  if(!await DisplayAlertAsync("Execute on these hosts?",string.Join("\n",targets.Select(x=>x.Name+" ("+x.Address+")"))+"\n\n"+value,"Run command","Cancel"))return;
  // Publishing the token source lets Cancel execution and Lock stop the batch.
  using var cts=new CancellationTokenSource();execution=cts;
  try
  {
   status.Text=$"Running on {targets.Length} hosts…";
   var runner=new BatchExecutor(new SshCommandRunner());var results=await runner.RunAsync(workspace,targets.Select(x=>x.Id),value,4,cts.Token);
   // Each result is matched to its target by HostId. A null exit code is shown as "failed".
   output.Text=string.Join("\n\n",results.Select(result=>$"{targets.Single(x=>x.Id==result.HostId).Name} · exit {result.ExitCode?.ToString()??"failed"}\n{result.Output}\n{result.Error}"));
   // Only exit code 0 counts as success.
   status.Text=$"Finished · {results.Count(x=>x.ExitCode==0)}/{results.Length} succeeded";
  }
  finally { execution=null; }
 }
}
