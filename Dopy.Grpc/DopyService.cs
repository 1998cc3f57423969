/*
 * Implements each RPC of the Dopy API on top of the PetController. Every call that touches the
 * controller goes through _dispatcher.Invoke, and the command RPCs copy request fields into locals
 * before making that call. Most commands answer with an ActionReply built by Ok. StreamState
 * bridges controller change callbacks to a server stream through a channel and removes its
 * subscription when the client leaves.
 */
using Dopy.Api;
using Dopy.Core;
using Dopy.Core.Platform;
using Grpc.Core;
using System.Threading.Channels;
using Task = System.Threading.Tasks.Task;

namespace Dopy.Grpc;

public sealed class DopyService : Dopy.Api.Dopy.DopyBase
{
    private readonly PetController _controller;
    private readonly IDispatcher _dispatcher;

    public DopyService(PetController controller, IDispatcher dispatcher)
    {
        _controller = controller;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Shared success reply: the command RPCs that use it report Ok true regardless of what the
    /// controller did.
    /// </summary>
    private static ActionReply Ok(string message = "ok") => new() { Ok = true, Message = message };

    /// <summary>
    /// Echoes the client's message, or "pong" when the message is empty or null.
    /// </summary>
    public override Task<PingReply> Ping(PingRequest request, ServerCallContext context)
    {
        return Task.FromResult(new PingReply
        {
            Message = string.IsNullOrEmpty(request.Message) ? "pong" : request.Message
        });
    }

    public override Task<Snapshot> GetState(GetStateRequest request, ServerCallContext context)
    {
        // Both reading Snapshot and mapping it happen inside the dispatcher call, and the RPC
        // completes synchronously with the result.
        return Task.FromResult(_dispatcher.Invoke(() => DopyMapping.ToProtoSnapshot(_controller.Snapshot)));
    }

    public override async Task StreamState(
        StreamStateRequest request,
        IServerStreamWriter<Snapshot> responseStream,
        ServerCallContext context)
    {
        Log.Info("streamState client subscribed");
        // The channel is unbounded so the subscription callback's TryWrite never waits or drops a
        // snapshot. Its single reader is the loop below.
        var channel = Channel.CreateUnbounded<PetSnapshot>(
            new UnboundedChannelOptions { SingleReader = true });

        // The callback only enqueues snapshots; the stream loop does the mapping and the network
        // writes.
        var sub = _dispatcher.Invoke(() => _controller.Subscribe(snap => channel.Writer.TryWrite(snap)));
        try
        {
            // The loop ends when the client cancels, which surfaces as OperationCanceledException.
            // Other write failures propagate once the finally block has run.
            await foreach (var snap in channel.Reader.ReadAllAsync(context.CancellationToken))
            {
                await responseStream.WriteAsync(DopyMapping.ToProtoSnapshot(snap));
            }
        }
        catch (OperationCanceledException)
        {
            // client disconnected - normal
        }
        finally
        {
            // Unsubscribes before completing the writer. If a callback arrives late, TryWrite on
            // the completed channel simply returns false.
            _dispatcher.Invoke(() => sub.Dispose());
            channel.Writer.TryComplete();
            Log.Info("streamState client unsubscribed");
        }
    }

    public override Task<ListActionsReply> ListActions(ListActionsRequest request, ServerCallContext context)
    {
        return Task.FromResult(_dispatcher.Invoke(() =>
        {
            var reply = new ListActionsReply();
            // Copies only the Id and Title of each registered action, reading them inside the
            // dispatcher call.
            foreach (var action in _controller.Actions.All())
            {
                reply.Actions.Add(new ActionInfo { Id = action.Id, Title = action.Title });
            }
            return reply;
        }));
    }

    public override Task<ActionReply> TriggerAction(TriggerActionRequest request, ServerCallContext context)
    {
        var id = request.Id;
        // The result of Trigger decides the reply. For example, an id "foo" that is not found
        // gives Ok false with the message "unknown action foo".
        var ok = _dispatcher.Invoke(() => _controller.Actions.Trigger(id));
        return Task.FromResult(new ActionReply
        {
            Ok = ok,
            Message = ok ? "triggered " + id : "unknown action " + id
        });
    }

    public override Task<ActionReply> PlayAnimation(PlayAnimationRequest request, ServerCallContext context)
    {
        var name = request.Name;
        // Always replies Ok, whatever name was requested.
        _dispatcher.Invoke(() => _controller.PlayAnimation(name, false, true));
        return Task.FromResult(Ok("play " + name));
    }

    public override Task<ActionReply> Say(SayRequest request, ServerCallContext context)
    {
        var text = request.Text;
        // A zero or negative duration, including an unset field that reads as 0, becomes 3
        // seconds. A value of 1.5 stays 1.5.
        var dur = request.DurationSeconds > 0 ? request.DurationSeconds : 3.0;
        _dispatcher.Invoke(() => _controller.Say(text, dur));
        return Task.FromResult(Ok("say"));
    }

    public override Task<ActionReply> SetBehaviorMode(SetBehaviorModeRequest request, ServerCallContext context)
    {
        var mode = DopyMapping.FromProtoMode(request.Mode);
        _dispatcher.Invoke(() => _controller.SetMode(mode));
        // Reports the mode after mapping, so an unrecognized request mode shows up under the
        // Autonomous name.
        return Task.FromResult(Ok("mode " + mode.Raw()));
    }

    public override Task<ActionReply> SetVisible(SetVisibleRequest request, ServerCallContext context)
    {
        var visible = request.Visible;
        // Sets visibility and then triggers the "show" or "hide" action in the same dispatcher
        // call; the result of Trigger is ignored.
        _dispatcher.Invoke(() =>
        {
            _controller.SetVisible(visible);
            _controller.Actions.Trigger(visible ? "show" : "hide");
        });
        return Task.FromResult(Ok($"visible {visible}"));
    }

    public override Task<ActionReply> MoveTo(MoveToRequest request, ServerCallContext context)
    {
        var x = request.X;
        var y = request.Y;
        _dispatcher.Invoke(() => _controller.MoveTo(x, y));
        return Task.FromResult(Ok("move"));
    }

    public override Task<ActionReply> Recenter(RecenterRequest request, ServerCallContext context)
    {
        _dispatcher.Invoke(() => _controller.Recenter());
        return Task.FromResult(Ok("recenter"));
    }

    public override Task<ActionReply> SetAppearance(SetAppearanceRequest request, ServerCallContext context)
    {
        var name = request.Name;
        _dispatcher.Invoke(() => _controller.SetAppearance(name));
        return Task.FromResult(Ok("appearance " + name));
    }

    public override Task<ListAppearancesReply> ListAppearances(ListAppearancesRequest request, ServerCallContext context)
    {
        var reply = new ListAppearancesReply();
        // Served from PaletteLibrary directly, with no dispatcher call, since the controller is
        // not involved.
        reply.Names.AddRange(PaletteLibrary.Names);
        return Task.FromResult(reply);
    }

    public override Task<ActionReply> StartTask(StartTaskRequest request, ServerCallContext context)
    {
        var name = request.Name;
        var progress = request.Progress;
        // Progress is passed on exactly as sent, with no range check here.
        _dispatcher.Invoke(() => _controller.StartTask(name, progress));
        return Task.FromResult(Ok("task started " + name));
    }

    public override Task<ActionReply> UpdateTask(UpdateTaskRequest request, ServerCallContext context)
    {
        var progress = request.Progress;
        _dispatcher.Invoke(() => _controller.UpdateTask(progress));
        return Task.FromResult(Ok("task updated"));
    }

    /// <summary>
    /// Like the other task calls, this replies Ok unconditionally.
    /// </summary>
    public override Task<ActionReply> CompleteTask(CompleteTaskRequest request, ServerCallContext context)
    {
        _dispatcher.Invoke(() => _controller.CompleteTask());
        return Task.FromResult(Ok("task completed"));
    }
}
