/*
 * Shows a modal form of labeled text inputs and lets a caller await what was typed. ShowAsync
 * pushes the page and awaits a TaskCompletionSource. Continue completes it with every input's
 * text. Cancel, the back button or the page disappearing complete it with null. TrySetResult lets
 * these paths race without throwing, and the first to complete wins.
 */
namespace Dravonor.App;

public sealed class InputPage : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// RunContinuationsAsynchronously stops ShowAsync's caller from resuming inline inside a click
    /// handler or OnDisappearing when the result is set.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource<string[]?> completion = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// CloseAsync sets this before popping, so the OnDisappearing raised by the pop does not set
    /// null before the button's result lands in the finally block.
    /// </summary>
    private bool closing;

    public InputPage(string title, params InputField[] fields)
    {
        Title = title;
        var stack = new Microsoft.Maui.Controls.VerticalStackLayout { Padding = 24, Spacing = 12 };
        var entries = fields.Select(field =>
        {
            // A multiline field marked Secret still becomes a single-line Entry, so IsPassword can
            // mask it.
            if (field.Multiline && !field.Secret)
            {
                return (Microsoft.Maui.Controls.InputView)new Microsoft.Maui.Controls.Editor
                {
                    Text = field.Value,
                    Placeholder = field.Label,
                    MinimumHeightRequest = 140,
                    AutoSize = Microsoft.Maui.Controls.EditorAutoSizeOption.TextChanges
                };
            }
            return new Microsoft.Maui.Controls.Entry
            {
                Text = field.Value,
                IsPassword = field.Secret,
                Placeholder = field.Label
            };
        }).ToArray();
        for (var index = 0; index < fields.Length; index++)
        {
            stack.Add(new Microsoft.Maui.Controls.Label { Text = fields[index].Label });
            stack.Add(entries[index]);
        }
        var ok = new Microsoft.Maui.Controls.Button { Text = "Continue" };
        // Texts are read when the button is clicked, in field order, and a null Text becomes an
        // empty string, so the array holds no nulls.
        ok.Clicked += async (_, _) => await CloseAsync(entries.Select(x => x.Text ?? "").ToArray());
        var cancel = new Microsoft.Maui.Controls.Button { Text = "Cancel" };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        stack.Add(ok); stack.Add(cancel);
        Content = new Microsoft.Maui.Controls.ScrollView { Content = stack };
    }

    protected override bool OnBackButtonPressed() { completion.TrySetResult(null); return base.OnBackButtonPressed(); }
    protected override void OnDisappearing() { base.OnDisappearing(); if (!closing) completion.TrySetResult(null); }
    public async System.Threading.Tasks.Task<string[]?> ShowAsync(Microsoft.Maui.Controls.INavigation navigation)
    { await navigation.PushModalAsync(this); return await completion.Task; }

    private async System.Threading.Tasks.Task CloseAsync(string[]? result)
    {
        // Repeated clicks during the pop are ignored, so PopModalAsync runs only once.
        if (closing) return;
        closing = true;
        try { await Navigation.PopModalAsync(); }
        finally { completion.TrySetResult(result); }
    }
}
