/*
 * Encodes and decodes 20 ms voice frames with IMA ADPCM and mixes server packets that carry
 * several speakers. A 320-sample frame becomes a 164-byte block: the first sample as a
 * little-endian 16-bit value, the starting step index, a byte that must be zero, then 160 bytes of
 * 4-bit codes for the other 319 samples, low nibble first. Encode and Decode both step through
 * Apply, so the encoder's predictor follows exactly what the decoder rebuilds. MixPacket checks a
 * packet's epoch and age, then decodes and sums the nearby speakers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;

internal static class VoiceCodec{
    internal const Int32 Samples=320;
    internal const Int32 Bytes=164;
    private const Int32 Range=15;
    private static readonly Int32[] Steps={7,8,9,10,11,12,13,14,16,17,19,21,23,25,28,31,34,37,
        41,45,50,55,60,66,73,80,88,97,107,118,130,143,157,173,190,209,230,253,279,307,337,371,
        408,449,494,544,598,658,724,796,876,963,1060,1166,1282,1411,1552,1707,1878,2066,2272,
        2499,2749,3024,3327,3660,4026,4428,4871,5358,5894,6484,7132,7845,8630,9493,10442,11487,
        12635,13899,15289,16818,18500,20350,22385,24623,27086,29794,32767};
    private static readonly Int32[] Index={-1,-1,-1,-1,2,4,6,8};

    private static void Apply(Int32 code,ref Int32 predictor,ref Int32 index){
        // The difference is step/8 plus step, step/2 and step/4 for code bits 4, 2 and 1, with bit
        // 8 as the sign; step 16 with code 6 adds 2 + 16 + 8 = 26 and raises the index by 6.
        var step=Steps[index];var delta=step>>3;
        if((code&4)!=0)delta+=step;if((code&2)!=0)delta+=step>>1;if((code&1)!=0)delta+=step>>2;
        predictor=Math.Max(-32768,Math.Min(32767,predictor+((code&8)!=0?-delta:delta)));
        index=Math.Max(0,Math.Min(88,index+Index[code&7]));
    }

    internal static Byte[] Encode(Int16[] pcm){
        if(pcm==null || pcm.Length!=Samples)throw new InvalidDataException("语音采样长度错误");
        Int32 predictor=pcm[0],index=0;
        // Starts at the first step not below the opening difference; a difference of 20 stops at
        // index 11, step 21.
        for(var difference=Math.Abs(pcm[1]-pcm[0]);index<88 && Steps[index]<difference;index++){}
        var packet=new Byte[Bytes];
        packet[0]=(Byte)predictor;packet[1]=(Byte)(predictor>>8);packet[2]=(Byte)index;
        for(var i=1;i<Samples;i++){
            var delta=pcm[i]-predictor;
            var code=delta<0?8:0;var step=Steps[index];delta=Math.Abs(delta);
            if(delta>=step){code|=4;delta-=step;}
            if(delta>=step>>1){code|=2;delta-=step>>1;}
            if(delta>=step>>2)code|=1;
            Apply(code,ref predictor,ref index);
            // Samples 1 and 2 share byte 4, low nibble first; the array starts zeroed, so OR is
            // enough and byte 3 stays zero.
            var n=i-1;packet[4+n/2]|=(Byte)(code<<((n&1)*4));
        }
        return packet;
    }

    internal static Int16[] Decode(Byte[] b,Int32 offset=0){
        if(b==null || offset<0 || offset>b.Length-Bytes || b[offset+2]>88 || b[offset+3]!=0)
            throw new InvalidDataException("语音块格式错误");
        Int32 predictor=(Int16)(b[offset]|(b[offset+1]<<8)),index=b[offset+2];
        var pcm=new Int16[Samples];pcm[0]=(Int16)predictor;
        for(var i=1;i<Samples;i++){
            var n=i-1;
            Apply((b[offset+4+n/2]>>((n&1)*4))&15,ref predictor,ref index);
            pcm[i]=(Int16)predictor;
        }
        return pcm;
    }

    internal static Boolean HasSpeech(Int16[] pcm){
        Int64 power=0;foreach(var sample in pcm)power+=(Int64)sample*sample;
        // Speech means a mean square above 70², which for 320 samples is power over 1,568,000; an
        // empty frame gives 0 and counts as silence.
        return power>(Int64)pcm.Length*70*70;
    }

    internal static Int16[] MixPacket(Byte[] b,UInt64 epoch,Single[] position,Int64 now=-1,List<VoiceSpeaker> active=null){
        if(active!=null)active.Clear();
        // The header is 18 bytes: type 1, epoch at 1, stamp at 9, and a speaker count of at most 8
        // at 17. Each speaker then takes 188 bytes (id within 12 bytes, three floats, one block),
        // so 2 speakers need exactly 394 bytes.
        if(b==null || b.Length<18 || b[0]!=1 || b[17]>8 || b.Length!=18+b[17]*(12+12+Bytes))
            throw new InvalidDataException("语音包格式错误");
        if(BitConverter.ToUInt64(b,1)!=epoch || position==null || position.Length!=3)return null;
        if(now>=0){
            var stampedAt=BitConverter.ToUInt64(b,9);
            // A stamp ahead of now, or more than 500 ms behind it, drops the packet.
            if(stampedAt>(UInt64)now || (UInt64)(now-(Int64)stampedAt)>500)return null;
        }

        if(b[17]==0)return null;
        var sum=new Int32[Samples];var audible=0;
        for(var i=0;i<b[17];i++){
            var o=18+i*(12+12+Bytes);var distance=0.0;
            for(var j=0;j<3;j++){
                var source=BitConverter.ToSingle(b,o+12+j*4);
                if(Single.IsNaN(source)||Single.IsInfinity(source)||Single.IsNaN(position[j])||Single.IsInfinity(position[j]))
                    throw new InvalidDataException("语音坐标错误");
                Double axis=source-position[j];
                distance+=axis*axis;
            }
            // Speakers farther than 15 units (squared distance over 225), and silent ones, are
            // left out of the mix.
            if(distance>Range*Range)continue;
            var pcm=Decode(b,o+24);
            if(!HasSpeech(pcm))continue;
            for(var j=0;j<Samples;j++)sum[j]+=pcm[j];
            audible++;
            if(active!=null){
                var uid=BitConverter.ToInt64(b,o);
                if(uid<=0)throw new InvalidDataException("语音玩家编号错误");
                active.Add(new VoiceSpeaker{Uid=uid,Position=new Single[]{
                    BitConverter.ToSingle(b,o+12),BitConverter.ToSingle(b,o+16),BitConverter.ToSingle(b,o+20)}});
            }
        }
        if(audible==0)return null;
        // With 4 audible speakers the sum is scaled by 1/√4, i.e. halved, and then clamped to 16
        // bits.
        var output=new Int16[Samples];var scale=1/Math.Sqrt(audible);
        for(var i=0;i<Samples;i++)output[i]=(Int16)Math.Max(-32768,Math.Min(32767,(Int32)(sum[i]*scale)));
        return output;
    }
}
