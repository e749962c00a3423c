/*
 * Shows a modal password prompt for a host and returns the outcome through one awaited task.
 * ShowAsync pushes the page and waits on the completion source. Connect, Cancel, the back button,
 * the window stopping or closing, the lifetime token and the page disappearing all end there, and
 * the closing flag lets only the first one count. A null result means the prompt was cancelled.
 */
using Dravonor.Core;

namespace Dravonor.App;
internal sealed class PasswordSignInPage:ContentPage{
/// <summary>
/// Continuations run asynchronously, so an awaiting ShowAsync never resumes inline inside a button
/// handler's TrySetResult call.
/// </summary>
private readonly TaskCompletionSource<PasswordSignInResult?> completion=new(TaskCreationOptions.RunContinuationsAsynchronously);
private readonly CancellationToken lifetime;
private readonly Entry password=new(){IsPassword=true,IsSpellCheckEnabled=false,IsTextPredictionEnabled=false};private readonly Entry name=new();
/// <summary>
/// pushing stays true while PushModalAsync is still running, when the page cannot yet be popped.
/// </summary>
private bool closing;private bool pushing;private INavigation?owner;private Window?observedWindow;
public PasswordSignInPage(Host host,CancellationToken lifetime){this.lifetime=lifetime;Title=host.Protocol==ConnectionProtocol.Ssh?"SSH sign-in":"RDP sign-in";BackgroundColor=WorkspaceAppearance.Background;name.Text=$"{host.Name} · {host.Username}";foreach(Entry e in new[]{name,password}){e.TextColor=WorkspaceAppearance.Text;e.BackgroundColor=WorkspaceAppearance.Raised;}SemanticProperties.SetDescription(password,host.Protocol==ConnectionProtocol.Ssh?"SSH password":"RDP password");SemanticProperties.SetDescription(name,"Saved credential name");
var remember=new CheckBox();var nameRow=new VerticalStackLayout{Spacing=4,IsVisible=false,Children={new Label{Text="Credential name",TextColor=WorkspaceAppearance.Muted},name}};
var notice=new Label{Text="Save a new encrypted credential and link it to this host. Other authorized vault members can use it. Requires permission to edit the vault. Manage it later in Credentials or Edit host.",TextColor=WorkspaceAppearance.Muted,IsVisible=false};var error=new Label{TextColor=Colors.OrangeRed};
var connect=new Button{Text="Connect",BackgroundColor=WorkspaceAppearance.Selected,TextColor=WorkspaceAppearance.Text};
remember.CheckedChanged+=(_,args)=>{nameRow.IsVisible=notice.IsVisible=args.Value;connect.Text=args.Value?"Save and connect":"Connect";};
// Without saving, the credential is named after the page title, for example "SSH sign-in". An
// ArgumentException from Validate is shown in the error label, and the page stays open.
connect.Clicked+=async(_,_)=>{if(closing||lifetime.IsCancellationRequested)return;try{Credential c=new(Guid.NewGuid(),remember.IsChecked?name.Text?.Trim()??"":Title,password.Text??"",CredentialKind.Password,null,null);c.Validate();await CloseAsync(new PasswordSignInResult(c,remember.IsChecked));}catch(ArgumentException ex){error.Text=ex.Message;}};
Button cancel=new Button{Text="Cancel"};cancel.Clicked+=async(_,_)=>await CloseAsync(null);Content=WorkspaceEditorLayout.Create(Title,new VerticalStackLayout{Spacing=10,Children={new Label{Text=$"{host.Username} · {host.Name}",TextColor=WorkspaceAppearance.Text},new Label{Text="Password",TextColor=WorkspaceAppearance.Muted},password,new HorizontalStackLayout{Spacing=8,Children={remember,new Label{Text="Save in vault for this host",TextColor=WorkspaceAppearance.Text,VerticalOptions=LayoutOptions.Center}}},nameRow,notice}},WorkspaceEditorLayout.Actions(cancel,connect),error);}

void Clear(){password.Text=name.Text="";}
/// <summary>
/// The entries are cleared first on every path. If popping the page fails, the result becomes null,
/// and a cancelled lifetime also overrides any result.
/// </summary>
async Task CloseAsync(PasswordSignInResult? result){if(closing)return;closing=true;Clear();if(pushing){completion.TrySetResult(null);return;}try{if(owner?.ModalStack.LastOrDefault()==this)await owner.PopModalAsync();}catch{result=null;}completion.TrySetResult(lifetime.IsCancellationRequested?null:result);}
/// <summary>
/// Returning true suppresses the default back navigation. Closing is dispatched because this
/// override cannot await.
/// </summary>
protected override bool OnBackButtonPressed(){Dispatcher.Dispatch(async()=>await CloseAsync(null));return true;}
protected override void OnAppearing(){base.OnAppearing();observedWindow=Window;if(observedWindow is not null){observedWindow.Stopped+=Stopped;observedWindow.Destroying+=Stopped;}}
async void Stopped(object? sender,EventArgs args){await CloseAsync(null);}
/// <summary>
/// Covers the page leaving without CloseAsync, so ShowAsync still completes with null.
/// </summary>
protected override void OnDisappearing(){base.OnDisappearing();Clear();if(observedWindow is not null){observedWindow.Stopped-=Stopped;observedWindow.Destroying-=Stopped;observedWindow=null;}if(!closing){closing=true;completion.TrySetResult(null);}}
/// <summary>
/// If the page closed while it was being pushed, CloseAsync only completed the task. Resetting
/// closing lets a second call pop the now-visible page, and that call's TrySetResult then does
/// nothing.
/// </summary>
public async Task<PasswordSignInResult?> ShowAsync(INavigation navigation){lifetime.ThrowIfCancellationRequested();owner=navigation;pushing=true;using var _=lifetime.Register(()=>Dispatcher.Dispatch(async()=>await CloseAsync(null)));try{await navigation.PushModalAsync(this);pushing=false;if(closing||lifetime.IsCancellationRequested){closing=false;await CloseAsync(null);}return await completion.Task;}finally{pushing=false;Clear();}}
}
