/*
 * Builds a readable preview of pasted text, showing line breaks, tabs and other control characters
 * as bracketed markers. It also counts the characters and line breaks.
 */
using System.Text;
using System.Runtime.CompilerServices;

namespace Dravonor.Core;

public sealed record TerminalPastePreview(string Text,int Characters,int LineBreaks,bool EndsWithLineBreak)
{
    public static TerminalPastePreview Create(string text)
    {
        _=TerminalInputEncoder.GetMaximumEncodedLength(new TerminalInput.Paste(text));
        var displayed=new StringBuilder();
        var lineBreaks=0;
        for(var index=0;index<text.Length;index++)
        {
            var character=text[index];
            // A CR LF pair counts as one line break and gets one marker; for example, "a\r\nb"
            // gives LineBreaks 1 and Characters 4.
            if(character=='\r'&&index+1<text.Length&&text[index+1]=='\n')
            {
                displayed.Append("⟦CRLF⟧\n");
                lineBreaks++;
                index++;
            }
            else if(character is'\n'or'\r')
            {
                displayed.Append(character=='\r'?"⟦CR⟧\n":"⟦LF⟧\n");
                lineBreaks++;
            }
            else if(character=='\t')displayed.Append("⟦TAB⟧");
            else if(char.IsControl(character))displayed.Append($"⟦U+{(int)character:X4}⟧");
            else displayed.Append(character);
        }
        // Characters is the raw UTF-16 length of the input, not the length of the displayed text.
        return new(displayed.ToString(),text.Length,lineBreaks,text.EndsWith('\r')||text.EndsWith('\n'));
    }
}
