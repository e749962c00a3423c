/*
 * Immutable value-equal records for one terminal cell's text and display style; a cell's Width
 * defaults to 1 and its HyperlinkId to 0.
 */
namespace Dravonor.Core;

public sealed record TerminalStyle(int? Foreground=null,int? Background=null,bool Bold=false,bool Underline=false,bool Inverse=false){public bool Faint{get;init;}public bool Italic{get;init;}public bool StrikeThrough{get;init;}}
public sealed record TerminalCell(string Text,TerminalStyle Style){public int Width{get;init;}=1;public long HyperlinkId{get;init;}}
