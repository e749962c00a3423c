/*
 * Completes a task once a fixed literal shows up in streamed text, even when the literal is split
 * across chunks, using Knuth–Morris–Pratt matching under a lock. Append feeds chunks. Dispose
 * cancels the task unless a match has already completed it.
 */
namespace Dravonor.Core;

public sealed class TerminalOutputWait : IDisposable
{
    private readonly object gate=new();
    private readonly TaskCompletionSource completion=new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly int[] prefix;
    private string pattern;
    private int matched;
    private bool stopped;

    public Task Completion=>completion.Task;

    public TerminalOutputWait(string literal)
    {
        if(string.IsNullOrEmpty(literal)||literal.Length>256||literal.Any(char.IsControl))throw new ArgumentException("Use 1–256 literal characters without control characters.",nameof(literal));
        pattern=literal;
        prefix=new int[literal.Length];
        // prefix[i] holds the length of the longest proper prefix of literal[0..i] that is also
        // its suffix; for example, "abab" gives 0,0,1,2.
        for(var index=1;index<literal.Length;index++){var length=prefix[index-1];while(length>0&&literal[index]!=literal[length])length=prefix[length-1];if(literal[index]==literal[length])length++;prefix[index]=length;}
    }

    public void Append(string chunk)
    {
        lock(gate)
        {
            if(stopped)return;
            foreach(var ch in chunk)
            {
                while(matched>0&&ch!=pattern[matched])matched=prefix[matched-1];
                if(ch==pattern[matched])matched++;
                if(matched!=pattern.Length)continue;
                stopped=true;
                pattern=string.Empty;
                matched=0;
                completion.TrySetResult();
                return;
            }
        }
    }

    public void Dispose()
    {
        lock(gate)
        {
            stopped=true;
            pattern=string.Empty;
            matched=0;
            Array.Clear(prefix);
            completion.TrySetCanceled();
        }
    }
}
