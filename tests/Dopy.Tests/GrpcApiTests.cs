using System.Net;
using System.Net.Sockets;
using Dopy.Api;
using Dopy.Core;
using Dopy.Grpc;
using Grpc.Core;
using Grpc.Net.Client;
using Xunit;

namespace Dopy.Tests;

/// <summary>Every call of the control API, against DopyServer on a free loopback port.</summary>
public class GrpcApiTests : IDisposable
{
    readonly PetHarness _h = new();
    readonly DopyServer _server;
    readonly GrpcChannel _channel;
    readonly Api.Dopy.DopyClient _client;

    public GrpcApiTests()
    {
        // Port 0 makes the OS pick a free loopback port; the probe is stopped so the server can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new DopyServer(_h.Pet, _h.Loop, "127.0.0.1", port);
        _server.Start();
        _channel = GrpcChannel.ForAddress($"http://127.0.0.1:{port}");
        _client = new Api.Dopy.DopyClient(_channel);
        // The server starts in the background; wait until it answers.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // Retries every 50 ms; once the 10 seconds are up the filter no longer matches and the
            // RpcException fails the constructor.
            try { _client.Ping(new PingRequest()); break; }
            catch (RpcException) when (DateTime.UtcNow < end) { Thread.Sleep(50); }
        }
    }

    /// <summary>
    /// The channel closes first, then the server, and the pet loop the server dispatches onto stops
    /// last.
    /// </summary>
    public void Dispose()
    {
        _channel.Dispose();
        _server.Stop();
        _h.Dispose();
    }

    [Fact]
    public void PingEchoesOrPongs()
    {
        // An empty message answers "pong"; any other text is echoed back.
        Assert.Equal("pong", _client.Ping(new PingRequest()).Message);
        Assert.Equal("hi", _client.Ping(new PingRequest { Message = "hi" }).Message);
    }

    [Fact]
    public void GetStateMapsTheSnapshot()
    {
        _h.Trigger("sleep");
        _h.Do(c => c.SetMode(BehaviorMode.Focused));
        var s = _client.GetState(new GetStateRequest());
        Assert.Equal((State.Sleeping, Mode.Focused, "mycat", true), (s.State, s.Mode, s.Appearance, s.Visible));
        // No running task leaves the Task field unset.
        Assert.Null(s.Task);
    }

    [Fact]
    public async System.Threading.Tasks.Task StreamStateSendsCurrentThenChanges()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var call = _client.StreamState(new StreamStateRequest(), cancellationToken: cts.Token);
        // The first message carries the current state, before any change is made.
        Assert.True(await call.ResponseStream.MoveNext(cts.Token));
        Assert.Equal(State.Idle, call.ResponseStream.Current.State);
        _client.Say(new SayRequest { Text = "hey" });
        // Intermediate snapshots are skipped until the bubble text arrives; the token bounds the
        // wait at 10 seconds.
        while (await call.ResponseStream.MoveNext(cts.Token) && call.ResponseStream.Current.BubbleText != "hey") { }
        Assert.Equal(State.Emoting, call.ResponseStream.Current.State);
    }

    [Fact]
    public void ListActionsGivesTheRegisteredIds()
    {
        var ids = _client.ListActions(new ListActionsRequest()).Actions.Select(a => a.Id).ToList();
        Assert.Equal(_h.Get(c => c.Actions.All().Select(a => a.Id).ToList()), ids);
        Assert.Contains("ctx-stop", ids);
    }

    [Fact]
    public void TriggerActionKnownAndUnknown()
    {
        var ok = _client.TriggerAction(new TriggerActionRequest { Id = "fish" });
        Assert.Equal((true, "triggered fish"), (ok.Ok, ok.Message));
        Assert.Equal(Core.Behavior.BehaviorEngine.ActivityState.Fish, _h.Get(c => c.ActivityState));
        var bad = _client.TriggerAction(new TriggerActionRequest { Id = "fly" });
        // An unknown id comes back as Ok false with a message, not as an RPC error.
        Assert.Equal((false, "unknown action fly"), (bad.Ok, bad.Message));
    }

    [Fact]
    public void PlayAnimationPlaysTheClip()
    {
        Assert.True(_client.PlayAnimation(new PlayAnimationRequest { Name = "happy2" }).Ok);
        Assert.Equal("happy2", _h.Get(c => c.Snapshot.ActiveAnimation));
    }

    [Fact]
    public void SayWithoutDurationHoldsThreeSeconds()
    {
        _client.Say(new SayRequest { Text = "meow" });
        Assert.Equal("meow", _client.GetState(new GetStateRequest()).BubbleText);
        // Still shown after 1.2 seconds; WaitUntil then allows up to 6 seconds for it to clear.
        Thread.Sleep(1200);
        Assert.Equal("meow", _client.GetState(new GetStateRequest()).BubbleText);
        _h.WaitUntil(c => c.Snapshot.BubbleText == "", "bubble cleared");
    }

    [Fact]
    public void SetBehaviorModeSetsTheMode()
    {
        // The reply names the mode in camel case.
        Assert.Equal("mode doNotDisturb", _client.SetBehaviorMode(new SetBehaviorModeRequest { Mode = Mode.DoNotDisturb }).Message);
        Assert.Equal(BehaviorMode.DoNotDisturb, _h.Get(c => c.Snapshot.Mode));
    }

    [Fact]
    public void SetVisibleHidesAndShows()
    {
        _client.SetVisible(new SetVisibleRequest { Visible = false });
        Assert.False(_h.Get(c => c.Snapshot.Visible));
        _client.SetVisible(new SetVisibleRequest { Visible = true });
        Assert.True(_client.GetState(new GetStateRequest()).Visible);
    }

    [Fact]
    public void MoveToMovesThePet()
    {
        _client.MoveTo(new MoveToRequest { X = 12, Y = 34 });
        var s = _client.GetState(new GetStateRequest());
        // Walking is reported as soon as the move starts.
        Assert.Equal((12.0, 34.0, State.Walking), (s.X, s.Y, s.State));
    }

    [Fact]
    public void RecenterReachesTheWindow()
    {
        var calls = 0;
        _h.Do(c => c.RecenterHandler = () => calls++);
        Assert.True(_client.Recenter(new RecenterRequest()).Ok);
        Assert.Equal(1, calls);
    }

    [Fact]
    public void AppearancesListAndSet()
    {
        Assert.Equal(PaletteLibrary.Names, _client.ListAppearances(new ListAppearancesRequest()).Names);
        _client.SetAppearance(new SetAppearanceRequest { Name = "pink" });
        Assert.Equal("pink", _client.GetState(new GetStateRequest()).Appearance);
        // An unknown name falls back to "gray", not to the previous appearance.
        _client.SetAppearance(new SetAppearanceRequest { Name = "tabby" });
        Assert.Equal("gray", _client.GetState(new GetStateRequest()).Appearance);
    }

    [Fact]
    public void TaskStartUpdateComplete()
    {
        _client.StartTask(new StartTaskRequest { Name = "upload", Progress = 0.2 });
        var s = _client.GetState(new GetStateRequest());
        Assert.Equal((State.Busy, "upload", 0.2), (s.State, s.Task.Name, s.Task.Progress));
        _client.UpdateTask(new UpdateTaskRequest { Progress = 0.7 });
        Assert.Equal(0.7, _client.GetState(new GetStateRequest()).Task.Progress);
        _client.CompleteTask(new CompleteTaskRequest());
        Assert.Null(_client.GetState(new GetStateRequest()).Task);
    }

    [Fact]
    public void CallsAfterThePetLoopStopsFailInsteadOfHanging()
    {
        _h.Loop.Stop();
        // The deadline only bounds the wait; the call is expected to fail with Unknown rather than
        // hang until DeadlineExceeded.
        var e = Assert.Throws<RpcException>(() => _client.GetState(new GetStateRequest(), deadline: DateTime.UtcNow.AddSeconds(5)));
        Assert.Equal(StatusCode.Unknown, e.StatusCode);
    }
}
