/*
 * Records captured game traffic, decoded messages and logical events into three files in a folder
 * named on the command line, and updates a status file as it goes. Callers feed observations that
 * pass through a bounded channel to a single background drain task, which writes them in order.
 * Frames from connections not yet confirmed as game traffic wait in a keyed buffer and are
 * released only on confirmation. A one-second timer stops recording on a stop-recording file or
 * after 30 minutes, and it queues empty items that make the drain flush its writers.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace AionDropTracker.Services.Packets;

/// Passive, opt-in comparison capture.  It writes capture data to a fresh
/// folder requested on the command line; nothing is uploaded.
internal sealed class ComparisonCapture:IDisposable
{
	/// <summary>
	/// Returns null when the flag is missing, when no value follows it, or when the constructor
	/// throws, for example because the folder cannot be created.
	/// </summary>
	internal static ComparisonCapture? FromCommandLine()
	{
		var args=Environment.GetCommandLineArgs();
		int index=Array.IndexOf(args,"--compare-dir");
		if(index<0||index+1>=args.Length)return null;
		try{return new ComparisonCapture(args[index+1]);}catch{return null;}
	}

	private readonly string _folder;
	/// <summary>
	/// With FullMode Wait, TryWrite returns false on a full queue instead of blocking, so Enqueue
	/// counts the item as dropped.
	/// </summary>
	private readonly Channel<Observation> _queue=Channel.CreateBounded<Observation>(
		new BoundedChannelOptions(16384){SingleReader=true,FullMode=BoundedChannelFullMode.Wait});
	private readonly DateTime _started=DateTime.UtcNow;
	private readonly Task _drain;
	private readonly Timer _timer;
	/// <summary>
	/// Stop sets this, and only the first call to Stop sets it. The status file reports it once
	/// recording has stopped.
	/// </summary>
	private string _reason="user-or-app-stop";
	private int _stopped;
	/// <summary>
	/// _bytes is the combined size of all three output files and is checked against MaximumBytes.
	/// _pendingBytes counts only the packet bytes held in _pending.
	/// </summary>
	private long _dropped,_packets,_messages,_bytes,_pendingBytes;
	// Game packets are observed before the owning connection is confirmed.
	// Keep at most 128 connection buffers / 16 MB, each for up to 2 seconds,
	// while awaiting confirmation.
	private readonly object _pendingGate=new();
	private readonly Dictionary<string,(DateTime First,List<Observation> Frames)> _pending=new();
	private const long MaximumBytes=512L*1024*1024;
	private ComparisonCapture(string folder)
	{
		_folder=Path.GetFullPath(folder);Directory.CreateDirectory(_folder);
		_drain=Task.Run(Drain);
		_timer=new Timer(_=>{
			if(File.Exists(Path.Combine(_folder,"stop-recording"))){Stop("user-stop");return;}
			if(DateTime.UtcNow-_started>=TimeSpan.FromMinutes(30)){Stop("30-minute-limit");return;}
			Enqueue(new Observation(0,DateTime.UtcNow,null,null,null,null));// idle flush
		},null,1000,1000);
	}
	/// <summary>
	/// Sends the frame straight to the queue without the confirmation buffer.
	/// </summary>
	internal void Packet(SharpPcap.RawCapture raw)=>Enqueue(new Observation((int)raw.LinkLayerType,raw.Timeval.Date.ToUniversalTime(),raw.Data.ToArray()));
	internal void Observe(SharpPcap.RawCapture raw,string from,string to,bool confirmedGame)
	{
		if(Volatile.Read(ref _stopped)!=0)return;
		// Both endpoints are ordered so that the two directions share one key: from "b" to "a" on
		// link 1 gives "1:a|b", and so does from "a" to "b".
		var key=((int)raw.LinkLayerType).ToString()+":"+(StringComparer.Ordinal.Compare(from,to)<=0?from+"|"+to:to+"|"+from);
		Observe(new Observation((int)raw.LinkLayerType,raw.Timeval.Date.ToUniversalTime(),raw.Data.ToArray()),key,confirmedGame);
	}
	private void Observe(Observation frame,string key,bool confirmedGame)
	{
		lock(_pendingGate)
		{
			var now=DateTime.UtcNow;
			// Expired buffers are purged on every call, so unconfirmed frames never outlive two
			// seconds plus the gap until the next observation.
			foreach(var old in _pending.Where(x=>now-x.Value.First>=TimeSpan.FromSeconds(2)).Select(x=>x.Key).ToArray())
			{_pendingBytes-=_pending[old].Frames.Sum(x=>x.Packet?.Length??0);_pending.Remove(old);}
			if(confirmedGame)
			{
				// A confirmed frame first releases its buffered predecessors, which keeps the file
				// in arrival order.
				if(_pending.Remove(key,out var buffered))
				{
					foreach(var old in buffered.Frames)Enqueue(old);
					_pendingBytes-=buffered.Frames.Sum(x=>x.Packet?.Length??0);
				}
				Enqueue(frame);
			}
			else
			{
				// Over-limit frames are discarded silently and are not added to _dropped. A new
				// key is refused once 128 keys exist, but an existing key may still grow.
				if(_pendingBytes+(frame.Packet?.Length??0)>16*1024*1024||(!_pending.ContainsKey(key)&&_pending.Count>=128))return;
				if(!_pending.TryGetValue(key,out var buffer))_pending[key]=buffer=(now,new List<Observation>());
				buffer.Frames.Add(frame);_pendingBytes+=frame.Packet?.Length??0;
			}
		}
	}
	internal void Message(byte high,byte low,byte[] body,string direction,DateTime at)
	{
		// Prefixes the two header bytes to the body. The drain writes those first two bytes as the
		// Event hex string.
		var bytes=new byte[body.Length+2];bytes[0]=high;bytes[1]=low;
		body.CopyTo(bytes,2);Enqueue(new Observation(0,at.ToUniversalTime(),Message:bytes,Direction:direction));
	}
	internal void Event(object value)=>Enqueue(new Observation(0,DateTime.UtcNow,Event:value));
	private void Enqueue(Observation item)
	{
		// Items that arrive after Stop are ignored, so once the writer completes only the
		// already-queued items get written.
		if(Volatile.Read(ref _stopped)==0&&!_queue.Writer.TryWrite(item))Interlocked.Increment(ref _dropped);
	}
	/// <summary>
	/// The exchange lets only the first caller set the reason and complete the writer. ReadAllAsync
	/// then drains the remaining items and ends.
	/// </summary>
	private void Stop(string reason){if(Interlocked.Exchange(ref _stopped,1)!=0)return;_reason=reason;_queue.Writer.TryComplete();}
	private async Task Drain()
	{
		try{
			// CreateNew makes the drain fail with a write error if any output file already exists
			// in the folder.
			using var stream=new FileStream(Path.Combine(_folder,"game-traffic.pcapng"),FileMode.CreateNew,FileAccess.Write,FileShare.Read,65536);
			using var w=new BinaryWriter(stream,Encoding.UTF8,true);
			using var decoded=new StreamWriter(new FileStream(Path.Combine(_folder,"teammate-decoded.jsonl"),FileMode.CreateNew,FileAccess.Write,FileShare.Read,65536),new UTF8Encoding(false));
			using var events=new StreamWriter(new FileStream(Path.Combine(_folder,"teammate-events.jsonl"),FileMode.CreateNew,FileAccess.Write,FileShare.Read,65536),new UTF8Encoding(false));
			// The section header is 28 bytes, so the byte count starts there.
			var interfaces=new Dictionary<int,uint>();WriteSection(w);_bytes=28;
			await foreach(var item in _queue.Reader.ReadAllAsync())
			{
				if(item.Packet is{} bytes)
				{
					// An example: a 5-byte packet pads to 8 and takes 32+8=40 bytes, plus 20 more
					// if its link type has not been seen yet and an interface block is needed.
					long packetBytes=32+((bytes.Length+3L)&~3)+(interfaces.ContainsKey(item.Link)?0:20);
					if(_bytes+packetBytes>MaximumBytes){Stop("512-MB-limit");break;}
					// Interface ids follow the order in which link types first appear, which is
					// how the pcapng packet blocks refer to them.
					if(!interfaces.TryGetValue(item.Link,out uint id)){interfaces[item.Link]=id=(uint)interfaces.Count;WriteInterface(w,item.Link);}
					WritePacket(w,id,item.At,bytes);_packets++;_bytes+=packetBytes;
				}
				else if(item.Message is{} message)
				{
					var line=JsonSerializer.Serialize(new{At=item.At,Direction=item.Direction,Event=Convert.ToHexString(message.AsSpan(0,2)),Length=message.Length,Hex=Convert.ToHexString(message)});
					long lineBytes=Encoding.UTF8.GetByteCount(line)+Encoding.UTF8.GetByteCount(Environment.NewLine);
					if(_bytes+lineBytes>MaximumBytes){Stop("512-MB-limit");break;}
					decoded.WriteLine(line);_messages++;_bytes+=lineBytes;
				}
				else if(item.Event is{} logicalEvent)
				{
					var line=JsonSerializer.Serialize(logicalEvent);
					long lineBytes=Encoding.UTF8.GetByteCount(line)+Encoding.UTF8.GetByteCount(Environment.NewLine);
					if(_bytes+lineBytes>MaximumBytes){Stop("512-MB-limit");break;}
					events.WriteLine(line);_bytes+=lineBytes;
				}
				else{w.Flush();decoded.Flush();events.Flush();Status("recording");}
			}
		}catch(Exception ex){_reason="write-error-"+ex.GetType().Name;Stop(_reason);}
		finally{Status("stopped");}
	}
	private void Status(string state)
	{
		// Writing to a temp file and then moving it over the old one means readers see a whole
		// file. Failures are ignored.
		try{var path=Path.Combine(_folder,"recording-status.json");File.WriteAllText(path+".tmp",JsonSerializer.Serialize(new{status=state,startedUtc=_started,updatedUtc=DateTime.UtcNow,packets=_packets,messages=_messages,bytes=_bytes,dropped=Interlocked.Read(ref _dropped),reason=state=="stopped"?_reason:null}));File.Move(path+".tmp",path,true);}catch{}
	}
	private static void WriteSection(BinaryWriter w){w.Write(0x0A0D0D0A);w.Write(28);w.Write(0x1A2B3C4D);w.Write((ushort)1);w.Write((ushort)0);w.Write(-1L);w.Write(28);}
	private static void WriteInterface(BinaryWriter w,int link){w.Write(1);w.Write(20);w.Write((ushort)link);w.Write((ushort)0);w.Write(1048576);w.Write(20);}
	private static void WritePacket(BinaryWriter w,uint id,DateTime at,byte[] bytes)
	{
		uint padded=(uint)((bytes.Length+3)&~3),length=32+padded;
		// Converts to microseconds since the Unix epoch and clamps earlier times to zero. One
		// second gives 10,000,000 ticks / 10 = 1,000,000.
		ulong units=(ulong)Math.Max(0,(at.ToUniversalTime().Ticks-DateTime.UnixEpoch.Ticks)/10);
		w.Write(6);w.Write(length);w.Write(id);w.Write((uint)(units>>32));w.Write((uint)units);
		w.Write((uint)bytes.Length);w.Write((uint)bytes.Length);w.Write(bytes);
		// The padding keeps blocks 4-byte aligned, and the trailing length repeats the block size
		// as pcapng requires.
		for(int i=bytes.Length;i<padded;i++)w.Write((byte)0);w.Write(length);
	}
	internal static void SelfTest()
	{
		using var ms=new MemoryStream();using var w=new BinaryWriter(ms,Encoding.UTF8,true);
		WriteSection(w);WriteInterface(w,0);WritePacket(w,0,DateTime.UnixEpoch.AddSeconds(1),new byte[]{1,2,3,4,5});w.Flush();
		var b=ms.ToArray();
		// Expects 28+20+40=88 bytes. The packet block starts at 48, so its length is at 52, the
		// low timestamp word at 64, and the trailing length at 84.
		if(b.Length!=88||BitConverter.ToUInt32(b,4)!=28||BitConverter.ToUInt32(b,52)!=40||BitConverter.ToUInt32(b,64)!=1_000_000||BitConverter.ToUInt32(b,84)!=40)
			throw new Exception("Comparison PCAPng block length/timestamp/padding regression");
		Console.WriteLine("Comparison capture PCAPng format PASSED");
		string folder=Path.Combine(Path.GetTempPath(),"TeamMate-comparison-test-"+Guid.NewGuid().ToString("N"));
		var capture=new ComparisonCapture(folder);
		capture.Observe(new Observation(0,DateTime.UtcNow,new byte[]{1,2,3}),"game",false);
		// This frame is never confirmed, so it stays pending and is never written. That leaves 2
		// packets in the file.
		capture.Observe(new Observation(0,DateTime.UtcNow,new byte[]{9,9,9}),"other-app",false);
		capture.Observe(new Observation(0,DateTime.UtcNow,new byte[]{4,5,6}),"game",true);
		capture.Message(4,56,new byte[]{1,2,3},"incoming",DateTime.UtcNow);
		capture.Event(new{Kind="selftest"});
		// The timer notices this file within about a second and stops, which lets the drain task
		// finish.
		File.WriteAllText(Path.Combine(folder,"stop-recording"),"stop");
		if(!capture._drain.Wait(TimeSpan.FromSeconds(4)))throw new Exception("Comparison capture stop did not drain queued game packets");
		capture.Dispose();
		using var status=JsonDocument.Parse(File.ReadAllText(Path.Combine(folder,"recording-status.json")));
		long actual=new FileInfo(Path.Combine(folder,"game-traffic.pcapng")).Length+new FileInfo(Path.Combine(folder,"teammate-decoded.jsonl")).Length+new FileInfo(Path.Combine(folder,"teammate-events.jsonl")).Length;
		if(status.RootElement.GetProperty("status").GetString()!="stopped"
			||status.RootElement.GetProperty("packets").GetInt64()!=2
			||status.RootElement.GetProperty("bytes").GetInt64()!=actual
			||File.ReadAllLines(Path.Combine(folder,"teammate-decoded.jsonl")).Length!=1)
			throw new Exception("Comparison capture owner-confirmed buffer/flush/byte accounting regression");
		Console.WriteLine("Comparison recording PASSED: delayed game frames retained, other app discarded, stop fully drains, byte count exact");
	}
	/// <summary>
	/// The timer is disposed first so that no more ticks enqueue or stop. The wait for the drain is
	/// capped at five seconds.
	/// </summary>
	public void Dispose(){_timer.Dispose();Stop("app-stop");try{_drain.Wait(TimeSpan.FromSeconds(5));}catch{}}
	private sealed record Observation(int Link,DateTime At,byte[]? Packet=null,byte[]? Message=null,string? Direction=null,object? Event=null);
}
