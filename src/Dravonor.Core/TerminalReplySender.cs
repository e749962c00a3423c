/*
 * Sends short terminal status and cursor or window-size reports, one at a time, through a
 * caller-supplied delegate on a background task. TryEnqueue drops, and counts, any reply that has
 * an unsupported shape or arrives while the queue of 16 is full. Stop closes the queue and cancels
 * sending. DisposeAsync waits for the worker and the cancellation, then disposes the token source.
 * A throwing send ends the worker and sets Failed.
 */
using System.Buffers;
using System.Threading.Channels;

namespace Dravonor.Core;

public sealed class TerminalReplySender:IAsyncDisposable
{
    public const int MaximumPendingReplies=16;
    public const int MaximumReplyCharacters=32;
    private readonly CancellationTokenSource cancellation;
    private readonly Func<string,CancellationToken,Task> send;
    /// <summary>
    /// With FullMode Wait, TryWrite returns false rather than blocking when the queue is full, so a
    /// seventeenth pending reply is dropped.
    /// </summary>
    private readonly Channel<string> queue=Channel.CreateBounded<string>(new BoundedChannelOptions(MaximumPendingReplies)
    {
        SingleReader=true,
        SingleWriter=false,
        FullMode=BoundedChannelFullMode.Wait,
        AllowSynchronousContinuations=false
    });
    private readonly object lifecycleGate=new();
    private readonly Task worker;
    private Task cancellationTask=Task.CompletedTask;
    private bool stopRequested;
    private bool resourcesDisposed;
    private int stopped;
    private int failed;
    private long dropped;
    public TerminalReplySender(Func<string,CancellationToken,Task> send,CancellationToken lifetime=default)
    {
        ArgumentNullException.ThrowIfNull(send);
        this.send=send;
        cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        worker=Task.Run(RunAsync);
    }
    public bool Failed=>Volatile.Read(ref failed)!=0;
    public long DroppedCount=>Interlocked.Read(ref dropped);

    public bool TryEnqueue(string reply)
    {
        if(IsSupportedReply(reply)&&Volatile.Read(ref stopped)==0&&!cancellation.IsCancellationRequested&&queue.Writer.TryWrite(reply))return true;
        Interlocked.Increment(ref dropped);
        return false;
    }

    private async Task RunAsync()
    {
        // inFlight marks a reply that has been taken from the queue but not yet sent, so the
        // finally block counts it as dropped if sending is cancelled or throws.
        var inFlight=false;
        try
        {
            while(await queue.Reader.WaitToReadAsync(cancellation.Token).ConfigureAwait(false))while(queue.Reader.TryRead(out var reply))
            {
                inFlight=true;
                cancellation.Token.ThrowIfCancellationRequested();
                await send(reply,cancellation.Token).ConfigureAwait(false);
                inFlight=false;
            }
        }
        catch(OperationCanceledException) when(cancellation.IsCancellationRequested){}
        catch(Exception){Volatile.Write(ref failed,1);}
        finally
        {
            // Once the worker ends, TryEnqueue refuses new replies, and every reply still queued
            // is counted as dropped.
            Volatile.Write(ref stopped,1);
            queue.Writer.TryComplete();
            if(inFlight)Interlocked.Increment(ref dropped);
            while(queue.Reader.TryRead(out _))Interlocked.Increment(ref dropped);
        }
    }
    public void Stop()
    {
        lock(lifecycleGate)
        {
            if(stopRequested)return;
            stopRequested=true;
            Volatile.Write(ref stopped,1);
            queue.Writer.TryComplete();
            // CancelAsync avoids running cancellation callbacks inside the lock; DisposeAsync
            // awaits its task and records any exception as a failure.
            cancellationTask=cancellation.CancelAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        await worker.ConfigureAwait(false);
        try
        {
            await cancellationTask.ConfigureAwait(false);
        }
        catch(Exception)
        {
            Volatile.Write(ref failed,1);
        }
        lock(lifecycleGate)
        {
            // Prevents the token source from being disposed twice when DisposeAsync is called more
            // than once.
            if(resourcesDisposed)return;
            resourcesDisposed=true;
            cancellation.Dispose();
        }
    }

    private static bool IsSupportedReply(string? reply)
    {
        // Accepts only ESC[0n; ESC[row;colR or ESC[?row;colR with row 1–100 and column 1–300; and
        // ESC[8;rows;colst with rows 2–100 and columns 10–300.
        if(reply is null||reply.Length>MaximumReplyCharacters||!reply.StartsWith("\x1b[",StringComparison.Ordinal))return false;
        if(reply=="\x1b[0n")return true;
        var body=reply.AsSpan(2);
        if(body.Length<4)return false;
        if(body[^1]=='R')
        {
            body=body[..^1];
            if(body[0]=='?')body=body[1..];
            return IsDimensions(body,1,1);
        }
        if(body[^1]=='t'&&body.StartsWith("8;",StringComparison.Ordinal))return IsDimensions(body[2..^1],2,10);
        return false;
    }

    private static bool IsDimensions(ReadOnlySpan<char> value,int minimumRows,int minimumColumns)
    {
        var separator=value.IndexOf(';');
        return separator >0&&IsNumber(value[..separator],minimumRows,100)&&IsNumber(value[(separator+1)..],minimumColumns,300);
    }

    private static bool IsNumber(ReadOnlySpan<char> value,int minimum,int maximum)
    {
        // Allows one to three digits with no leading zero, so "24" passes and "024" fails.
        if(value.Length is<1 or>3||value[0] is<'1'or>'9')return false;
        var number=0;
        foreach(var digit in value)
        {
            if(digit is<'0'or>'9')return false;
            number=number*10+digit-'0';
        }
        return number>=minimum&&number<=maximum;
    }
}
