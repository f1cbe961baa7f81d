/*
 * Wraps one waveform-audio device, either the default capture or the default playback device,
 * opened as 16 kHz mono 16-bit PCM, and moves audio through three fixed 640-byte buffers of 320
 * samples (20 ms) each. The constructor opens the device and prepares all three headers; for
 * capture it also queues them and starts recording. Capture and Play poll each header's flags
 * rather than waiting for notifications, and both use cursor as a shared round-robin position. A
 * nonzero result code becomes an IOException, and Dispose, which the constructor also calls on
 * failure, resets the device before it unprepares and frees the buffers.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;

internal sealed class VoiceAudio:IVoiceAudio,IDisposable{
 private readonly Boolean input;
 /// <summary>
 /// True only when timeBeginPeriod(1) succeeded, so Dispose ends the 1 ms period at most once, and
 /// only if it was begun.
 /// </summary>
 private Boolean timer;
 private IntPtr device;
 /// <summary>
 /// Matches the WAVEFORMATEX layout with 2-byte packing; the constructor fills it for PCM (tag 1)
 /// with bytes = rate × align = 16000 × 2 = 32000 per second.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,Pack=2)]private struct Format{
 public UInt16 tag,channels;public UInt32 rate,bytes;public UInt16 align,bits,extra;
 }
 private struct Header{
 public IntPtr data;public UInt32 length,recorded;public UIntPtr user;public UInt32 flags,loops;
 public IntPtr next;public UIntPtr reserved;
 }
 [DllImport("winmm.dll")]static extern UInt32 waveInOpen(out IntPtr h,UInt32 device,ref Format f,IntPtr callback,IntPtr instance,UInt32 flags);
 [DllImport("winmm.dll")]static extern UInt32 waveOutOpen(out IntPtr h,UInt32 device,ref Format f,IntPtr callback,IntPtr instance,UInt32 flags);
 [DllImport("winmm.dll")]static extern UInt32 waveInPrepareHeader(IntPtr h,IntPtr b,UInt32 size);
 [DllImport("winmm.dll")]static extern UInt32 waveOutPrepareHeader(IntPtr h,IntPtr b,UInt32 size);
 [DllImport("winmm.dll")]static extern UInt32 waveInUnprepareHeader(IntPtr h,IntPtr b,UInt32 size);
 [DllImport("winmm.dll")]static extern UInt32 waveOutUnprepareHeader(IntPtr h,IntPtr b,UInt32 size);
 [DllImport("winmm.dll")]static extern UInt32 waveInAddBuffer(IntPtr h,IntPtr b,UInt32 size);
 [DllImport("winmm.dll")]static extern UInt32 waveOutWrite(IntPtr h,IntPtr b,UInt32 size);
 [DllImport("winmm.dll")]static extern UInt32 waveInStart(IntPtr h);
 [DllImport("winmm.dll")]static extern UInt32 waveInReset(IntPtr h);
 [DllImport("winmm.dll")]static extern UInt32 waveOutReset(IntPtr h);
 [DllImport("winmm.dll")]static extern UInt32 waveInClose(IntPtr h);
 [DllImport("winmm.dll")]static extern UInt32 waveOutClose(IntPtr h);
 [DllImport("winmm.dll")]static extern UInt32 timeBeginPeriod(UInt32 period);
 [DllImport("winmm.dll")]static extern UInt32 timeEndPeriod(UInt32 period);
 private static void Check(UInt32 code){if(code!=0)throw new IOException("音频设备错误 "+code);}
 private readonly IntPtr[] headers=new IntPtr[3];private readonly IntPtr[] data=new IntPtr[3];
 private readonly Boolean[] prepared=new Boolean[3];private Int32 cursor;
 internal VoiceAudio(Boolean capture){
  input=capture;timer=timeBeginPeriod(1)==0;Format format=new Format{tag=1,channels=1,rate=16000,bytes=32000,align=2,bits=16};
  try{
   // 0xFFFFFFFF selects the wave mapper; a zero callback and zero flags ask for no notifications,
   // which is why the other methods poll header flags.
   Check(input?waveInOpen(out device,0xFFFFFFFF,ref format,IntPtr.Zero,IntPtr.Zero,0):waveOutOpen(out device,0xFFFFFFFF,ref format,IntPtr.Zero,IntPtr.Zero,0));
   for(var i=0;i<3;i++){
    data[i]=Marshal.AllocHGlobal(640);headers[i]=Marshal.AllocHGlobal((Int32)Size);
    Marshal.StructureToPtr(new Header{data=data[i],length=640},headers[i],false);
    // prepared is set per buffer, so after a failure partway through the loop Dispose unprepares
    // only the headers that were actually prepared.
    Check(input?waveInPrepareHeader(device,headers[i],Size):waveOutPrepareHeader(device,headers[i],Size));prepared[i]=true;
    if(input)Check(waveInAddBuffer(device,headers[i],Size));
   }
   if(input)Check(waveInStart(device));
  }catch{Dispose();throw;}
 }
 public Int16[] Capture(){
  if(!input)throw new InvalidOperationException();Int16[] pcm=null;
  for(var drained=0;drained<3;drained++){
   var i=cursor;var header=(Header)Marshal.PtrToStructure(headers[i],typeof(Header));
   // Bit 1 is the done flag; the first buffer that is still recording stops the drain, so buffers
   // are consumed in the order they were queued.
   if((header.flags&1)==0)break;
   // Only a full 640-byte buffer is kept, and a later full one overwrites it, so after a stall
   // only the newest frame is returned; short buffers are dropped but still requeued.
   if(header.recorded==640){pcm=new Int16[VoiceCodec.Samples];Marshal.Copy(data[i],pcm,0,VoiceCodec.Samples);}
   Check(waveInAddBuffer(device,headers[i],Size));cursor=(cursor+1)%3;
  }
  return pcm;
 }
 public Boolean Play(Int16[] pcm){
  if(input || pcm==null || pcm.Length!=VoiceCodec.Samples)throw new InvalidOperationException();
  // Bit 16 is the in-queue flag; false means all three buffers are still queued and the frame is
  // dropped.
  for(var check=0;check<3;check++){
   var i=(cursor+check)%3;
   var header=(Header)Marshal.PtrToStructure(headers[i],typeof(Header));
   if((header.flags&16)==0){
    Marshal.Copy(pcm,0,data[i],VoiceCodec.Samples);Check(waveOutWrite(device,headers[i],Size));cursor=(i+1)%3;return true;
   }
  }
  return false;
 }
 // A reset also stops recording, so capture is started again; Capture requeues the buffers.
 public void Clear(){if(device!=IntPtr.Zero){Check(input?waveInReset(device):waveOutReset(device));if(input)Check(waveInStart(device));}}
 public void Dispose(){
  if(timer){timeEndPeriod(1);timer=false;}
  if(device==IntPtr.Zero)return;
  if(input)waveInReset(device);else waveOutReset(device);
  for(var i=0;i<3;i++){
   UInt32 code=0;
   if(prepared[i])code=input?waveInUnprepareHeader(device,headers[i],Size):waveOutUnprepareHeader(device,headers[i],Size);
   // Memory is freed only when unprepare succeeded or the header was never prepared; in every case
   // the references are cleared.
   if(code==0){
    if(headers[i]!=IntPtr.Zero)Marshal.FreeHGlobal(headers[i]);
    if(data[i]!=IntPtr.Zero)Marshal.FreeHGlobal(data[i]);
   }
   headers[i]=data[i]=IntPtr.Zero;
  }
  if(input)waveInClose(device);else waveOutClose(device);device=IntPtr.Zero;
 }
 private static readonly UInt32 Size=(UInt32)Marshal.SizeOf(typeof(Header));
}
