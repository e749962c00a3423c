using System;using System.Collections.ObjectModel;using System.ComponentModel;using Microsoft.Maui;using Microsoft.Maui.Controls;using Microsoft.Maui.Graphics;

namespace Dravonor.App {
/// <summary>Shared colours and control styles for the workspace; on Windows, controls get compact sizing.</summary>
static class WorkspaceAppearance {
 /// <summary>The darkest application surface (#171B21).</summary>
 public static Color Background => Color.FromArgb("#171B21");
 /// <summary>Navigation and content panels (#20252C).</summary>
 public static Color Surface => Color.FromArgb("#20252C");
 /// <summary>Buttons and inputs (#282F38).</summary>
 public static Color Raised => Color.FromArgb("#282F38");
 /// <summary>Selection (#33424C).</summary>
 public static Color Selected => Color.FromArgb("#33424C");
 /// <summary>Boundary lines and thin controls (#36404A).</summary>
 public static Color Border => Color.FromArgb("#36404A");
 /// <summary>Primary text (#E1E6EB).</summary>
 public static Color Text => Color.FromArgb("#E1E6EB");
 /// <summary>Secondary paths, status, details and placeholders (#A4AFBA).</summary>
 public static Color Muted => Color.FromArgb("#A4AFBA");
 /// <summary>Turquoise accent (#6BC8BA).</summary>
 public static Color Accent => Color.FromArgb("#6BC8BA");
 /// <summary>Styles quick actions with no fill, Text colour and no border; compact 30 DIP height on Windows.</summary>
 public static void Command(Button button) {
  button.BackgroundColor = Colors.Transparent; button.TextColor = Text; button.BorderWidth = 0; button.CornerRadius = 3;
  if (OperatingSystem.IsWindows()) { button.FontSize = 12; button.Padding = new Thickness(9, 2); button.MinimumHeightRequest = 30; button.HeightRequest = 30; }
 }
 /// <summary>Styles a tree row button: on Windows square corners, 26 DIP rows (42 with details) and left or centred content.</summary>
 public static void TreeButton(Button button, bool details = false, bool leading = true) {
  // Other platforms keep only the Command styling; the compact tree sizing below applies on
  // Windows alone.
  Command(button); if (!OperatingSystem.IsWindows()) return;
  button.FontSize = 13; button.Padding = new(4,0); button.MinimumHeightRequest = 26; button.HeightRequest = details ? 42 : 26; button.CornerRadius = 0;
#if WINDOWS
  // Reaches the WinUI button directly to set content alignment. Before a handler exists,
  // PlatformView is null and this does nothing.
  void Align() {if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button platform) platform.HorizontalContentAlignment = leading ? Microsoft.UI.Xaml.HorizontalAlignment.Left : Microsoft.UI.Xaml.HorizontalAlignment.Center;}
  // Runs now and again on every handler change, so a native button created or replaced later still
  // gets the alignment.
  button.HandlerChanged += (_, _) => Align(); Align();
#endif
  }
 /// <summary>Library row: name and dimmed metadata; side by side from 520 DIPs on Windows, otherwise stacked.</summary>
 public static Grid LibraryRow(Button name, string metadata) {
  // The name takes the plain 26 DIP tree row, and long names are cut at the end rather than
  // wrapped.
  TreeButton(name); name.LineBreakMode = LineBreakMode.TailTruncation;
  var detail = new Label { Text=metadata, FontSize=12, TextColor=Muted, VerticalOptions=LayoutOptions.Center, LineBreakMode=LineBreakMode.TailTruncation };
  var grid = new Grid { ColumnSpacing=12, RowSpacing=2, ColumnDefinitions={new(GridLength.Star)}, RowDefinitions={new(GridLength.Auto), new(GridLength.Auto)} };
  // A null previous state makes the first SizeChanged always apply a layout.
  grid.Add(name); grid.Add(detail,0,1); bool? previous = null;
  // Off Windows, wide is always false, so the row stays stacked. The early return skips rebuilding
  // columns unless the row crosses 520 DIPs.
  grid.SizeChanged += (_,_) => { bool wide=OperatingSystem.IsWindows() && grid.Width>=520; if (previous==wide) return; previous=wide;
   // When wide, column 0 is star and column 1 is a fixed 230 DIPs, and the detail moves beside the
   // name. For example, a 600 DIP row leaves 600 - 230 - 12 = 358 for the name.
   grid.ColumnDefinitions.Clear(); grid.ColumnDefinitions.Add(new(GridLength.Star)); if (wide) grid.ColumnDefinitions.Add(new(new GridLength(230))); Grid.SetColumn(detail, wide?1:0); Grid.SetRow(detail, wide?0:1); };
  // Both texts are built once from the current button text, so a later rename leaves them
  // unchanged.
  ToolTipProperties.SetText(name, name.Text + " · " + metadata); SemanticProperties.SetDescription(name, name.Text + " · " + metadata);
  return grid;}
}
}
