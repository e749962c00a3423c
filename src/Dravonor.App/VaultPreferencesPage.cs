/*
 * Shows a modal page for editing vault settings on this device and returns the edited
 * VaultDeviceSettings, or null when cancelled. ShowAsync pushes the page once and awaits a
 * completion source. Save, Cancel, the back button, the window stopping or being destroyed, and
 * token cancellation all lead into CloseAsync. CloseAsync pops the page when it is topmost and
 * completes the source, and OnDisappearing completes it with null for any other dismissal.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Dravonor.App;

public sealed class VaultPreferencesPage : ContentPage
{
	private readonly CancellationToken lifetime;
	/// <summary>
	/// Continuations run asynchronously, so code awaiting ShowAsync does not run inside
	/// TrySetResult calls made from page events.
	/// </summary>
	private readonly TaskCompletionSource<VaultDeviceSettings?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private VaultDeviceSettings? result;
	private INavigation? navigation;
	private Window? observedWindow;
	private bool closing;
	private bool pushing;
	private bool finishing;
	private bool shown;
	public VaultPreferencesPage(VaultDeviceSettings settings, CancellationToken lifetime)
	{
		this.lifetime=lifetime; Title="Vault settings on this device"; BackgroundColor=Color.FromArgb("0B1423");
		var reconnect=new CheckBox{IsChecked=settings.Reconnect};
		var cache=new CheckBox{IsChecked=settings.OfflineCache};
		int[] minutes=[0,1,2,5,10,15]; var sync=new Picker{Title="Automatic sync",TextColor=Colors.White};
		foreach(var m in minutes) sync.Items.Add(m==0?"Manual only":$"Every {m} minutes when idle");
		// A stored interval that is not in the list maps to Manual only: 7 gives IndexOf -1, and
		// Max picks index 0.
		sync.SelectedIndex=Math.Max(0,Array.IndexOf(minutes,settings.SyncMinutes));
		// Clamp covers a SelectedIndex of -1 when nothing is selected, which saves 0 minutes.
		var save=new Button{Text="Save settings"}; save.Clicked+=async (_,_)=>await CloseAsync(new VaultDeviceSettings(reconnect.IsChecked,minutes[Math.Clamp(sync.SelectedIndex,0,minutes.Length-1)],cache.IsChecked));
		var cancel=new Button{Text="Cancel"}; cancel.Clicked+=async (_,_)=>await CloseAsync(null);
		Content=new ScrollView{Content=new VerticalStackLayout{Padding=24,Spacing=12,MaximumWidthRequest=720,Children={
			new Label{Text=Title,TextColor=Colors.White,FontSize=22},Row(reconnect,"Reconnect last vault at startup"),
			new Label{Text="PIN-protected vaults still require an explicit unlock. Reconnect never opens SSH sessions or runs macros.",TextColor=Colors.LightSlateGray},
			new Label{Text="Automatic sync",TextColor=Colors.White},sync,Row(cache,"Keep encrypted offline browse cache"),
			new Label{Text="Stores one read-only snapshot on this device. Turning this off deletes that cache. Online vault contents and saved keys remain available.",TextColor=Colors.LightSlateGray},save,cancel}}
		};
	}
	private static View Row(CheckBox toggle,string title)=>new HorizontalStackLayout{Spacing=8,Children={toggle,new Label{Text=title,TextColor=Colors.White,VerticalOptions=LayoutOptions.Center}}};
	private void Clear()
	{
	}
	private async Task CloseAsync(VaultDeviceSettings? value)
	{
		// Only the first close records a value, and later calls keep it.
		if(!closing){closing=true;result=value;}
		if(lifetime.IsCancellationRequested) result=null;
		Clear();
		// While PushModalAsync is running, the pop is deferred, and ShowAsync closes again once
		// the push returns.
		if(!pushing) await FinishCloseAsync();
	}
	private async Task FinishCloseAsync()
	{
		// Blocks re-entry and tells OnDisappearing, which fires during the pop, not to complete
		// early with null.
		if(finishing) return; finishing=true;
		// Pops only when this page is topmost in the modal stack, and a failed pop makes the
		// result null.
		try{if(ReferenceEquals(navigation?.ModalStack.LastOrDefault(),this)) await navigation!.PopModalAsync();}catch(Exception){result=null;}finally{finishing=false;completion.TrySetResult(lifetime.IsCancellationRequested?null:result);result=null;}
	}
	/// <summary>
	/// Returning true stops the default back navigation, so the page closes through CloseAsync as a
	/// cancel.
	/// </summary>
	protected override bool OnBackButtonPressed(){_=CloseAsync(null);return true;}
	protected override void OnAppearing()
	{
		// Unsubscribing first avoids duplicate handlers when the page appears more than once.
		base.OnAppearing(); Unsubscribe();
		observedWindow=Window;
		if(observedWindow is not null){observedWindow.Stopped+=WindowStopped;observedWindow.Destroying+=WindowStopped;}
		if(closing||lifetime.IsCancellationRequested)Dispatcher.Dispatch(async()=>await CloseAsync(null));
	}
	private async void WindowStopped(object? sender,EventArgs args){result=null;await CloseAsync(null);}
	private void Unsubscribe()
	{
		if(observedWindow is not null){observedWindow.Stopped-=WindowStopped;observedWindow.Destroying-=WindowStopped;}
		observedWindow=null;
	}
	protected override void OnDisappearing()
	{
		base.OnDisappearing();Unsubscribe();Clear();closing=true;
		// Any dismissal not driven by FinishCloseAsync completes with null.
		if(!finishing){result=null;completion.TrySetResult(null);}
	}
	public async Task<VaultDeviceSettings?> ShowAsync(INavigation owner)
	{
		if(shown) throw new InvalidOperationException("These vault settings were already shown.");
		shown=true; if(lifetime.IsCancellationRequested){Clear();return null;} navigation=owner;pushing=true;
		// The cancellation callback can run on any thread, so the close is dispatched through the
		// page's dispatcher.
		var cancellation=lifetime.Register(()=>Dispatcher.Dispatch(async()=>{result=null;await CloseAsync(null);}));
		try
		{
			await owner.PushModalAsync(this);
			pushing=false;
			if(closing||lifetime.IsCancellationRequested)await CloseAsync(null);
			return await completion.Task;
		}
		finally{pushing=false;closing=true;result=null;Clear();Unsubscribe();cancellation.Dispose();}
	}
}
