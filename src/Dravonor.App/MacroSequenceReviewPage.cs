/*
 * Shows a modal review of a macro sequence and its recipient shells, and resolves to true only if
 * Run is chosen while the lifetime token is not cancelled. ShowAsync pushes the page and awaits a
 * completion source. Run, Cancel, back, window stop or destroy, cancellation and disappearance
 * each either route through CloseAsync or complete it with false. The closing, pushing and
 * finishing flags let the first Run or Cancel choice stand, defer popping until the push returns,
 * and let later paths only force false.
 */
using Dravonor.Core;

namespace Dravonor.App;

public sealed class MacroSequenceReviewPage : ContentPage
{
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Continuations run asynchronously, so ShowAsync's caller does not resume inline inside
    /// TrySetResult calls made from event handlers or OnDisappearing.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion=
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Editor details;
    private readonly Label recipients;
    private readonly Label heading;
    private bool result;
    private INavigation? navigation;
    private Window? observedWindow;
    private bool closing;
    private bool pushing;
    private bool finishing;
    private bool shown;

    public MacroSequenceReviewPage(
        string name, IReadOnlyList<TerminalBroadcastTarget> targets,
        IReadOnlyList<MacroStep> steps, CancellationToken lifetime)
    {
        this.lifetime=lifetime;
        Title="Review live-session sequence";
        BackgroundColor=Color.FromArgb("0B1423");
        heading=new Label{TextColor=Colors.White,FontSize=20,MaxLines=2,LineBreakMode=LineBreakMode.TailTruncation,
            Text=$"{name} · {steps.Count} steps · {targets.Count} recipients"};
        recipients=new Label{TextColor=Colors.White,
            Text=string.Join("\n",targets.Select(target=>target.Name+" ["+target.Id.ToString()[..6]+"]"))};
        details=new Editor
        {
            TextColor=Colors.White, BackgroundColor=Color.FromArgb("081321"), IsReadOnly=true,
            IsSpellCheckEnabled=false, IsTextPredictionEnabled=false,
            Text=MacroSequencePage.FormatSteps(steps)+"\n\n"+
                "Enter follows every command. Delays measure elapsed time, not remote completion or shell "+
                "readiness. Output waits observe fresh literal PTY text starting before the preceding "+
                "command is sent and require all targets to match. Echo or unrelated output may match; "+
                "this is not proof of command completion. ANSI escapes interrupt matching. Timeout stops "+
                "the sequence. Manual input is paused during execution. Cancel stops remaining steps; "+
                "delivered commands may continue remotely."
        };
        var actions=new Grid{ColumnDefinitions=new ColumnDefinitionCollection
        {
            new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)
        },ColumnSpacing=8};
        var run=new Button{Text="Run sequence in these shells",FontSize=13,Padding=new Thickness(10,6),
            BackgroundColor=Color.FromArgb("1E293B"),TextColor=Colors.White};
        run.Clicked+=async(_,_)=>await CloseAsync(true);
        var cancel=new Button{Text="Cancel",FontSize=13,Padding=new Thickness(10,6),
            BackgroundColor=Color.FromArgb("1E293B"),TextColor=Colors.White};
        cancel.Clicked+=async(_,_)=>await CloseAsync(false);
        actions.Add(run);
        actions.Add(cancel,1,0);
        var layout=new Grid{Padding=16,RowSpacing=10,RowDefinitions=new RowDefinitionCollection
        {
            new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star),new RowDefinition(GridLength.Auto)
        }};
        layout.Add(new VerticalStackLayout{Spacing=6,Children=
        {
            heading,
            new Label{Text="Exact recipient list · review every target before running",
                TextColor=Colors.LightSlateGray},
            new ScrollView{Content=recipients,HeightRequest=100}
        }});
        layout.Add(details,0,1);
        layout.Add(actions,0,2);
        Content=layout;
    }

    private void Clear()
    {
        details.Text="";
        recipients.Text="";
        heading.Text="";
    }
    private async Task CloseAsync(bool value)
    {
        // Only the first call records a choice: Run then Cancel before the pop still yields true
        // unless the token is cancelled.
        if (!closing)
        {
            closing=true;
            result=value;
        }
        if (lifetime.IsCancellationRequested)
            result=false;
        Clear();
        // A close during PushModalAsync only records the choice; ShowAsync sees closing once the
        // push returns and calls this again to pop.
        if (!pushing)
            await FinishCloseAsync();
    }
    private async Task FinishCloseAsync()
    {
        // Guards against overlapping pops. OnDisappearing, raised by the pop itself, checks this
        // flag so it does not complete with false first.
        if (finishing)
            return;
        finishing=true;
        try
        {
            // Pops only when this page is the top modal; otherwise it just completes.
            if (navigation?.ModalStack.LastOrDefault()==this)
                await navigation.PopModalAsync();
        }
        catch(Exception) { result=false; }
        finally
        {
            finishing=false;
            // True needs a Run choice, a pop that did not throw and an uncancelled token;
            // TrySetResult ignores every completion after the first.
            completion.TrySetResult(!lifetime.IsCancellationRequested && result);
            result=false;
        }
    }
    /// <summary>
    /// Returning true suppresses the default back navigation, so the page pops itself through
    /// CloseAsync with a false result.
    /// </summary>
    protected override bool OnBackButtonPressed() { _=CloseAsync(false); return true; }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Detaching first keeps repeated appearances from attaching the handlers twice or leaving
        // them on a previous window.
        Unsubscribe();
        observedWindow=Window;
        if (observedWindow!=null)
        {
            observedWindow.Stopped+=WindowStopped;
            observedWindow.Destroying+=WindowStopped;
        }
        // If a close or cancellation came before the page appeared, the close is dispatched so it
        // runs after appearing finishes.
        if (closing||lifetime.IsCancellationRequested)
            Dispatcher.Dispatch(async()=>await CloseAsync(false));
    }
    private async void WindowStopped(object? _, EventArgs __)
    {
        result=false;
        await CloseAsync(false);
    }
    private void Unsubscribe()
    {
        if (observedWindow!=null)
        {
            observedWindow.Stopped-=WindowStopped;
            observedWindow.Destroying-=WindowStopped;
        }
        observedWindow=null;
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Unsubscribe();
        Clear();
        // After disappearing, a late Run click can no longer record true. If no pop is in
        // progress, the page was removed some other way and completes false.
        closing=true;
        if (!finishing)
        {
            result=false;
            completion.TrySetResult(false);
        }
    }

    public async Task<bool> ShowAsync(INavigation owner)
    {
        // One use only, because the completion source can complete just once.
        if (shown) throw new InvalidOperationException("This sequence review was already shown.");
        shown=true;
        if (lifetime.IsCancellationRequested) { Clear(); return false; }
        navigation=owner;
        pushing=true;
        // Cancellation callbacks can run on any thread, so the close is dispatched to the page's
        // dispatcher; disposing the registration stops callbacks after ShowAsync returns.
        using var registration=lifetime.Register(() =>
        {
            Dispatcher.Dispatch(async () =>
            {
                result=false;
                await CloseAsync(false);
            });
        });
        try
        {
            await owner.PushModalAsync(this);
            pushing=false;
            if (closing||lifetime.IsCancellationRequested)
                await CloseAsync(false);
            return await completion.Task;
        }
        finally
        {
            // Leaves the page closed and empty so that any late event can only complete with
            // false.
            pushing=false; closing=true; result=false; Clear(); Unsubscribe();
        }
    }
}
