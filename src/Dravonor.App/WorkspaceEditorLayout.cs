using System;using System.ComponentModel;using Microsoft.Maui;using Microsoft.Maui.Controls;using Microsoft.Maui.Graphics;
namespace Dravonor.App {
/// <summary>Shared editor geometry: centered 780 DIP sheet content with an action footer.</summary>
static class WorkspaceEditorLayout {
 /// <summary>Creates a titled editor panel; the footer with the error label and actions stays outside the scrolling fields.</summary>
 public static View Create(string title, View fields, View actions, Label? error = null) {
  var header=new Label{ Text=title, FontSize=20, FontAttributes=FontAttributes.Bold, TextColor=WorkspaceAppearance.Text, Padding=new(16,12)};
  // Visibility is set once here because the handler only reacts to later Text changes. An empty or
  // null message hides the label.
  var footer=new VerticalStackLayout{Spacing=6,Padding=new(16,10),BackgroundColor=WorkspaceAppearance.Surface}; if (error is not null) { error.IsVisible=!string.IsNullOrEmpty(error.Text); error.PropertyChanged += (_,args)=>{if (args.PropertyName=="Text") error.IsVisible=!string.IsNullOrEmpty(error.Text);}; footer.Add(error);} footer.Add(actions);
  // Header and footer rows size to content and the scroll view takes the remaining height, so the
  // actions stay visible however long the fields are.
  var frame=new Grid {RowDefinitions={new(GridLength.Auto),new(GridLength.Star),new(GridLength.Auto)},BackgroundColor=WorkspaceAppearance.Surface,HorizontalOptions=LayoutOptions.Center,WidthRequest=780}; frame.Add(header); frame.Add(new ScrollView{Content=fields,Padding=new(16,8)},0,1); frame.Add(footer,0,2);
  // Width is clamped to 780 and to the space inside the padding. For example, a 600 DIP window on
  // Windows gives 600 - 32 = 568, and a 1000 DIP window gives 780. Widths of zero or less before
  // layout are ignored.
  var root=new Grid { Padding=OperatingSystem.IsWindows()?16:4,BackgroundColor=WorkspaceAppearance.Background}; root.Add(frame); root.SizeChanged += (_,_)=>{ if (root.Width>0) frame.WidthRequest=System.Math.Min(780, System.Math.Max(0, root.Width - root.Padding.HorizontalThickness)); };return root;}
 /// <summary>Shared responsive pair: first above second below 560 DIPs, side by side from 560 DIPs.</summary>
 public static View Pair(View first, View second, double secondWidth=180) { bool? wasWide=null; var grid=new Grid{RowDefinitions={new(GridLength.Auto),new(GridLength.Auto)},ColumnDefinitions={new(GridLength.Star),new(new GridLength(0))},RowSpacing=10,ColumnSpacing=12};grid.Add(first);grid.Add(second,0,1); grid.SizeChanged+= (_,_)=>{bool wide=grid.Width>=560; if (wide==wasWide) return; wasWide=wide; grid.ColumnDefinitions[1].Width=wide?new GridLength(secondWidth):new GridLength(0); Grid.SetColumn(second,wide?1:0); Grid.SetRow(second,wide?0:1);}; return grid; }
 /// <summary>Styles shared editor commands: Raised fill, or dark teal for the primary one, with Text colour.</summary>
 public static void Button(Button button, bool primary=false) {button.FontSize=13;button.Padding=new(12,5);button.MinimumHeightRequest=OperatingSystem.IsWindows()?34:44;button.CornerRadius=3;button.BackgroundColor=primary?Color.FromArgb("#276D65"):WorkspaceAppearance.Raised;button.TextColor=WorkspaceAppearance.Text;}
 /// <summary>Secondary command first, primary last, in a wrapping flex layout.</summary>
 public static View Actions(Button cancel, Button primary) { Button(cancel); Button(primary,true); cancel.Margin=new(0,0,8,4); primary.Margin=new(0,0,0,4); var row=new FlexLayout{Direction=Microsoft.Maui.Layouts.FlexDirection.Row,JustifyContent=Microsoft.Maui.Layouts.FlexJustify.SpaceBetween,Wrap=Microsoft.Maui.Layouts.FlexWrap.Wrap};row.Children.Add(cancel);row.Children.Add(primary);return row;}
}
}
