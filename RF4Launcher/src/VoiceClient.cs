/*
 * Runs voice chat for one game process until it exits. Run waits until receiving is enabled and a
 * position is known, resolves a route, opens an authenticated WebSocket, and runs Session and
 * Receive side by side until one of them ends. Receive places each binary message on the shared
 * incoming queue. Session polls controls and position, opens or closes the microphone and speaker,
 * sends a JSON state on change or every 100 ms, sends speech frames, and plays up to three mixed
 * packets per pass. The epoch rises on every scene or mode change, and packets tagged with an
 * older epoch are not played.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class VoiceClient{
    private readonly Func<bool,IVoiceAudio> audioFactory;
    private readonly GameLaunch game;
    private readonly String token;
    private readonly String instance;
    private readonly PresenceControls controls;
    private Int64 selfSeq;
    /// <summary>
    /// Clock time of the last self record read; Position stops returning the cached position 1000
    /// ms after it.
    /// </summary>
    private Int64 selfAt;
    private Int64 positionPollAt;
    private PresenceState cachedPosition;
    private UInt32 sequence;
    /// <summary>
    /// Latches true once the mic control has been seen off, and nothing here clears it, so the
    /// microphone stays closed until that has happened at least once.
    /// </summary>
    private Boolean armed;
    private UInt64 statusAt;
    private VoiceState previous;
    private String lastError;
    private String lastErrorUtc;
    private readonly VoiceQueue incoming=new VoiceQueue();
    private readonly VoiceActivity activity=new VoiceActivity();
    /// <summary>
    /// Pre-incremented on each change, so the first state sent carries epoch 2.
    /// </summary>
    private UInt64 epoch=1;
    private readonly Stopwatch clock=Stopwatch.StartNew();
    internal VoiceClient(GameLaunch g,String t,String id,Func<Boolean,IVoiceAudio> audio=null){
        audioFactory=audio??delegate(Boolean capture){return new VoiceAudio(capture);};
        game=g;token=t;instance=id;controls=new PresenceControls(g.PresenceDirectory,false);
    }
    /// <summary>
    /// -1 matches no real status, so the first Status call always counts as a change.
    /// </summary>
    private Int32 status=-1;
    private void Status(Int32 value,String error=null){
        if(error!=null){
            lastError=error;
            lastErrorUtc=DateTime.UtcNow.ToString("o");
        }
        var now=PeerMemory.GetTickCount64();
        var changed=value!=status;
        // An unchanged status is rewritten at most every 500 ms, so the tick count in the file
        // serves as a heartbeat; within that window even a call carrying an error is skipped,
        // although lastError still records it.
        if(!changed && now-statusAt<500)return;
        try{Program.Save(Path.Combine(game.PresenceDirectory,"voice-status.txt"),
            value+" "+now.ToString(CultureInfo.InvariantCulture)+"\n");
            // status and statusAt advance only after the write succeeds, so a failed write is
            // tried again on the next call.
            statusAt=now;
            status=value;
            if(changed || error!=null)Program.Save(Path.Combine(game.PresenceDirectory,"voice-diagnostics.json"),
                Program.Json.Serialize(new{status=value,error=error,lastError=lastError,lastErrorAt=lastErrorUtc,updatedAt=DateTime.UtcNow.ToString("o")}));
        }catch(IOException){
        }catch(UnauthorizedAccessException){
        }
    }
    private PresenceState Position(){
        var now=clock.ElapsedMilliseconds;
        // Between 50 ms polls the cached position is reused, but only while the last read is under
        // 1000 ms old.
        if(now<positionPollAt)
            return now-selfAt<1000?cachedPosition:null;
        positionPollAt=now+50;
        try{
            String text=null;
            if(game.PeerMemory!=null){
                var bytes=game.PeerMemory.ReadSelf(ref selfSeq);
                if(bytes!=null)text=Encoding.UTF8.GetString(bytes);
            }else{
                var path=Path.Combine(game.PresenceDirectory,"self.txt");
                if(File.Exists(path) && DateTime.UtcNow-File.GetLastWriteTimeUtc(path)<TimeSpan.FromMilliseconds(1000))
                    text=File.ReadAllText(path);
            }
            if(text!=null){
                // Any fresh record clears the cache first, so a record that is not a valid level
                // line makes Position return null rather than the old position.
                cachedPosition=null;
                selfAt=now;
                var first=text.IndexOf('\n');var parts=(first<0?text:text.Substring(0,first)).Trim().Split(' ');
                // Only the first line counts: it needs exactly 10 space-separated fields, with the
                // one at index 1 starting with level_; indices 3 to 5 hold x, y and z, so "1.5",
                // "0" and "-40" give p = {1.5, 0, -40}.
                if(parts.Length==10 && parts[1].StartsWith("level_",StringComparison.Ordinal)){
                    var position=new Single[3];
                    for(var i=0;i<3;i++){
                        position[i]=Single.Parse(parts[i+3],CultureInfo.InvariantCulture);
                        // One non-finite coordinate, or one beyond 100000 in magnitude, rejects
                        // the whole record.
                        if(Single.IsNaN(position[i])||Single.IsInfinity(position[i])||Math.Abs(position[i])>100000)return null;
                    }
                    cachedPosition=new PresenceState{scene=parts[1],p=position};
                }
            }
            return now-selfAt<1000?cachedPosition:null;
        }catch(IOException){
        }catch(FormatException){
        }catch(OverflowException){
        }
        return null;
    }
    internal static async Task Send(ClientWebSocket socket,byte[] data,WebSocketMessageType type,CancellationToken stop){
        using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop)){
            // When the 1 s limit cancels the send, the resulting OperationCanceledException is
            // what AwaitConnection reports as a send timeout.
            timeout.CancelAfter(1000);
            await socket.SendAsync(new ArraySegment<byte>(data),type,true,timeout.Token);
        }
    }
    internal async Task Receive(ClientWebSocket socket,CancellationToken stop){
        var buffer=new Byte[2048];
        while(!stop.IsCancellationRequested){
            var used=0;
            using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop)){
            // A fresh 10 s limit covers each whole message, so a silent channel ends the
            // connection with a receive timeout.
            timeout.CancelAfter(10000);
            WebSocketReceiveResult result;
            do{
                result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer,used,buffer.Length-used),timeout.Token);
                if(result.MessageType!=WebSocketMessageType.Binary)
                    throw new IOException("语音通道已关闭："+result.CloseStatus+" "+result.CloseStatusDescription);
                used+=result.Count;
                // A message of exactly 2048 bytes is accepted; only one that goes beyond the
                // buffer is rejected.
                if(used==buffer.Length && !result.EndOfMessage)throw new InvalidDataException("语音消息过大");
            }while(!result.EndOfMessage);
            }
            // Copied out because the same buffer is reused for the next message.
            var packet=new Byte[used];Buffer.BlockCopy(buffer,0,packet,0,used);
            incoming.Add(packet);
        }
    }
    internal async Task Session(ClientWebSocket socket,CancellationToken stop){
        IVoiceAudio capture=null,playback=null;
        Int64 nextState=0,inputRetry=0,outputRetry=0,nextControls=0,lastCapture=0;
        Boolean deviceError=false;
        // Clearing previous makes the first pass count as a change, so each connection starts with
        // a new epoch and an immediate state message.
        previous=null;
        incoming.Clear();
        var speaking=new List<VoiceSpeaker>();
        activity.Clear(game.PresenceDirectory);
        try{
            while(!game.Process.HasExited && !stop.IsCancellationRequested){
                var now=clock.ElapsedMilliseconds;
                if(now>=nextControls){controls.Refresh();nextControls=now+100;}
                if(!controls.VoiceMic)armed=true;
                var position=Position();
                var receive=controls.VoiceReceive && position!=null;
                // Receiving needs the control and a known position; the microphone also needs the
                // mic control and armed.
                var mic=receive && controls.VoiceMic && armed;
                if(previous!=null && position!=null && previous.scene!=position.scene && capture!=null){
                    capture.Dispose();capture=null; // Never leak speech from the previous area during the transition.
                }
                if(!mic && capture!=null){capture.Dispose();capture=null;}
                if(!receive && playback!=null){playback.Dispose();playback=null;incoming.Clear();}
                // Recomputed on every pass from the open attempts below.
                deviceError=false;
                if(mic && capture==null){
                    if(now>=inputRetry){
                        try{capture=audioFactory(true);lastCapture=now;}
                        catch(IOException exception){inputRetry=now+5000;Status(4,exception.Message);} // Do not retry the device every frame.
                    }
                    // Until inputRetry passes, the device stays closed and each pass reports a
                    // device error.
                    if(capture==null)deviceError=true;
                }
                if(receive && playback==null){
                    if(now>=outputRetry){
                        try{playback=audioFactory(false);}
                        catch(IOException exception){outputRetry=now+5000;Status(4,exception.Message);}
                    }
                    if(playback==null)deviceError=true;
                }
                var state=new VoiceState{instance=instance,epoch=epoch,stamp=(UInt64)now,
                    scene=position==null?"offline":position.scene,p=position==null?new Single[3]:position.p,
                    receive=receive,mic=mic && capture!=null};
                var changed=previous==null || previous.scene!=state.scene || previous.receive!=state.receive || previous.mic!=state.mic;
                if(changed){
                    // The new epoch, together with clearing the queue, the activity and any queued
                    // playback, keeps audio meant for the old scene or mode from being heard after
                    // the change.
                    state.epoch=++epoch;
                    incoming.Clear();activity.Clear(game.PresenceDirectory);
                    if(playback!=null){
                        try{playback.Clear();}
                        catch(IOException exception){playback.Dispose();playback=null;outputRetry=now+5000;deviceError=true;Status(4,exception.Message);}
                    }
                }
                if(changed || now>=nextState){
                    await Send(socket,Encoding.UTF8.GetBytes(Program.Json.Serialize(state)),WebSocketMessageType.Text,stop);
                    nextState=now+100;
                }
                previous=state;
                if(capture!=null){
                    try{
                        var pcm=capture.Capture();
                        // Capture returns null whenever no full buffer is ready; 1500 ms with no
                        // frame is treated as a dead device, and the catch closes it and retries
                        // after 5 s.
                        if(pcm==null && now-lastCapture>1500)throw new IOException("麦克风未返回音频，请检查设备");
                        if(pcm!=null){
                        lastCapture=now;
                        if(VoiceCodec.HasSpeech(pcm)){
                            // Layout: byte 0 is type 1, bytes 1 to 4 hold the sequence, then the
                            // 164-byte block, 169 bytes in all; frames without speech are never
                            // sent.
                            var packet=new Byte[5+VoiceCodec.Bytes];packet[0]=1;
                            BitConverter.GetBytes(++sequence).CopyTo(packet,1);
                            VoiceCodec.Encode(pcm).CopyTo(packet,5);
                            await Send(socket,packet,WebSocketMessageType.Binary,stop);
                        }}
                    }catch(IOException exception){
                        capture.Dispose();capture=null;inputRetry=now+5000;deviceError=true;Status(4,exception.Message);
                    }
                }
                // Keeps a backlog of old packets from blocking the listening loop indefinitely.
                for(var produced=0;produced<3;produced++){
                    var packet=incoming.Take();
                    if(packet==null)break;
                    if(receive && playback!=null){
                        // Uses the clock at play time, so the 500 ms age check in MixPacket sees
                        // current time rather than the start of the pass.
                        var mixed=VoiceCodec.MixPacket(packet,state.epoch,state.p,clock.ElapsedMilliseconds,speaking);
                        try{if(mixed!=null && playback.Play(mixed))activity.Pulse(state.scene,speaking,PeerMemory.GetTickCount64());}
                        catch(IOException exception){playback.Dispose();playback=null;outputRetry=now+5000;deviceError=true;incoming.Clear();activity.Clear(game.PresenceDirectory);Status(4,exception.Message);}
                    }
                }
                activity.Publish(game.PresenceDirectory,state.scene,state.p,receive && playback!=null,false);
                // 0 when not receiving, 4 on a device error, 3 with the microphone live, otherwise
                // 2.
                Status(!receive?0:deviceError?4:state.mic?3:2);
                // Polling every 5 ms while the microphone is on collects each 20 ms capture buffer
                // soon after it fills.
                await Task.Delay(mic?5:20,stop);
            }
        }finally{
            if(capture!=null)capture.Dispose();
            if(playback!=null)playback.Dispose();
            incoming.Clear();activity.Clear(game.PresenceDirectory);
        }
    }
    internal static async Task AwaitConnection(Task send,Task receive,Action stop){
        // The task that ends first decides the error; a cancellation is reported as a timeout on
        // that side.
        var ended=await Task.WhenAny(send,receive);
        Exception failure=null;
        try{await ended;}
        catch(OperationCanceledException){failure=new IOException(ended==receive?"语音接收超时（10秒）":"语音发送超时（1秒）");}
        catch(Exception exception){failure=exception;}
        // Cancels the token and aborts the socket so that the other task also ends.
        stop();
        // Retrieve both tasks; otherwise the second cancellation becomes an unobserved exception.
        try{await Task.WhenAll(send,receive);}
        catch{}
        if(failure!=null)throw failure;
    }
    internal async Task Run(){
        var retryDelay=1000;
        activity.Clear(game.PresenceDirectory);
        while(!game.Process.HasExited){
            controls.Refresh();
            if(!controls.VoiceMic)armed=true;
            // Nothing connects until receiving is enabled and a position is known; meanwhile
            // status 0 is refreshed every 200 ms.
            if(!controls.VoiceReceive || Position()==null){
                Status(0);await Task.Delay(200);continue;
            }
            Status(1);
            var attemptAt=clock.ElapsedMilliseconds;
            String routed=null;var connected=false;
            try{
                using(var socket=new ClientWebSocket()){
                    socket.Options.Proxy=null; // Do not traverse a system proxy.
                    socket.Options.AddSubProtocol("rf4-voice-v1");
                    socket.Options.SetRequestHeader("Authorization","Bearer "+token);
                    socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(10);
                    // The 5 s token covers only ConnectAsync; Resolve is awaited without it.
                    using(var connect=new CancellationTokenSource(5000)){
                        routed=await EndpointRoutes.Resolve("https://203.0.113.5:8445/launcher/api/voice",8445);
                        // The resolved https address becomes a wss address on the same host and
                        // port.
                        await socket.ConnectAsync(new Uri(routed.Replace("https://","wss://")),connect.Token);connected=true;
                    }
                    using(var stop=new CancellationTokenSource()){
                        var send=Session(socket,stop.Token);
                        var receive=Receive(socket,stop.Token);
                        await AwaitConnection(send,receive,delegate{stop.Cancel();socket.Abort();});
                    }
                }
            }catch(Exception exception){
                // A route that did not connect, even when the 5 s limit cancelled it, is penalized. Do
                // not penalize a route that already connected and was merely recycled by the platform.
                if(routed!=null && (!connected || clock.ElapsedMilliseconds-attemptAt<5000))EndpointRoutes.Failure(routed,8445);
                Status(5,exception.GetType().Name+": "+exception.Message);
            }
            if(game.Process.HasExited)break;
            // An attempt that lasted over 30 s resets the backoff, so delays grow 1, 2, 4, 5, 5 s
            // only across quick repeated failures.
            if(clock.ElapsedMilliseconds-attemptAt>30000)retryDelay=1000;
            await Task.Delay(retryDelay);retryDelay=Math.Min(5000,retryDelay*2);
            routed=null;
        }
        Status(0);
    }
}
