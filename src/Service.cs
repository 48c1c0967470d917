/*
 * A Windows service that, while the desktop monitor process is running, polls hardware sensors and
 * writes them every two seconds to one JSON snapshot under the common application data folder.
 * Three background threads each own a LibreHardwareMonitor Computer for one group (CPU,
 * motherboard or storage). A fourth thread reads an Intel graphics temperature through the PawnIO
 * native library. The reader threads publish their results into shared state under one lock. The
 * writer thread merges that state into the snapshot. When the process is absent, every loop
 * releases its hardware and the snapshot is deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace Midarix.Hardware {
public sealed class SensorService : ServiceBase {
	const string ServiceId="MidarixHardwareSensors";
	static readonly string DataDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"MIDARIX Hardware Monitor");
	static readonly string DataFile=Path.Combine(DataDir,"sensors.json");
	/// <summary>
	/// One event both signals shutdown and serves as every loop's interruptible sleep: WaitOne(n)
	/// returns true as soon as it is set, so stopping never waits out a full delay.
	/// </summary>
	readonly ManualResetEvent stopping=new ManualResetEvent(false);
	readonly object sync=new object();
	/// <summary>
	/// Keyed by group name; a reader replaces its entry whole and never mutates it after
	/// publishing, so the writer can copy sensor lists under the lock.
	/// </summary>
	readonly Dictionary<string,Group> groups=new Dictionary<string,Group>();
	IntelGtReading gtReading;
	Thread writer;
	public SensorService(){ServiceName=ServiceId;CanStop=true;AutoLog=false;}
	protected override void OnStart(string[] args){
		Directory.CreateDirectory(DataDir);
		StartWorker("cpu");StartWorker("board");StartWorker("storage");
		new Thread(ReadGtLoop){IsBackground=true,Name="MIDARIX Intel GT"}.Start();
		(writer=new Thread(WriteLoop){IsBackground=true,Name="MIDARIX snapshots"}).Start();
	}
	/// <summary>
	/// Removing the snapshot keeps consumers from reading stale values after the service stops. The
	/// writer is joined first, so a write already under way cannot bring the snapshot back.
	/// </summary>
	protected override void OnStop(){stopping.Set();if(writer!=null)writer.Join();try{File.Delete(DataFile);}catch{}}
	/// <summary>
	/// Any failure to query processes counts as "not open", which makes every loop release hardware
	/// and the snapshot get deleted.
	/// </summary>
	static bool AppOpen(){
		try{var processes=Process.GetProcessesByName("MIDARIX Hardware Monitor");var open=processes.Length>0;foreach(var p in processes)p.Dispose();return open;}catch{return false;}
	}
	sealed class Group { public DateTime time; public string error; public List<object> sensors=new List<object>(); }
	void StartWorker(string name){new Thread(()=>ReadLoop(name)){IsBackground=true,Name="MIDARIX "+name}.Start();}
	static Computer CreateComputer(string group){
		return new Computer{IsCpuEnabled=group=="cpu",IsMotherboardEnabled=group=="board",IsStorageEnabled=group=="storage"};
	}
	/// <summary>
	/// Recurses into sub-hardware and appends to the shared list, skipping sensors whose value is
	/// missing, NaN or infinite so the JSON holds only finite numbers.
	/// </summary>
	static void ReadHardware(IHardware hardware,List<object> result){
		hardware.Update();
		foreach(var sensor in hardware.Sensors){
			if(sensor.Value==null)continue;
			double value=sensor.Value.Value;
			if(double.IsNaN(value)||double.IsInfinity(value))continue;
			result.Add(new{
				name=sensor.Name,
				type=sensor.SensorType.ToString(),
				value,
				hardware=hardware.Identifier.ToString(),
				hardwareName=hardware.Name,
				sensorId=sensor.Identifier.ToString()
			});
		}
		foreach(var child in hardware.SubHardware)ReadHardware(child,result);
	}
	/// <summary>
	/// Opens the Computer lazily and keeps it across cycles. A failure inside one piece of hardware
	/// only sets the group's error and keeps the other sensors. A failure opening or enumerating
	/// publishes an empty error entry, closes the Computer and backs off 10 s plus the usual 2 s,
	/// so 12 s before retrying.
	/// </summary>
	void ReadLoop(string name){
		Computer computer=null;
		try{
			while(!stopping.WaitOne(0)){
				if(!AppOpen()){
					if(computer!=null){try{computer.Close();}catch{}computer=null;}
					lock(sync)groups.Remove(name);
					stopping.WaitOne(2000);continue;
				}
				try{
					if(computer==null){computer=CreateComputer(name);computer.Open();}
					// Filled completely before the swap at the end, so readers of groups never see
					// a half-built list.
					var group=new Group{time=DateTime.UtcNow};
					foreach(var hardware in computer.Hardware){
						try{ReadHardware(hardware,group.sensors);}catch(Exception e){group.error=e.GetType().Name;}
					}
					lock(sync)groups[name]=group;
				}catch(Exception e){
					lock(sync)groups[name]=new Group{time=DateTime.UtcNow,error=e.GetType().Name};
					if(computer!=null){try{computer.Close();}catch{}computer=null;}
					if(stopping.WaitOne(10000))break;
				}
				if(stopping.WaitOne(2000))break;
			}
		}finally{
			if(computer!=null)try{computer.Close();}catch{}
		}
	}
	/// <summary>
	/// Read handles its own errors, so only exceptions such as one from the reader's constructor
	/// end this thread; the error reading it publishes then stays until the service stops.
	/// </summary>
	void ReadGtLoop(){
		try{
			using(var reader=new IntelGtReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","IntelGt","IntelMCHBAR.bin"))){
				while(!stopping.WaitOne(0)){
					// Reset also clears the reader's retry back-off, so reading resumes at once
					// when the application reopens.
					if(!AppOpen()){reader.Reset();lock(sync)gtReading=null;stopping.WaitOne(2000);continue;}
					var reading=reader.Read();
					lock(sync)gtReading=reading;
					if(stopping.WaitOne(2000))break;
				}
			}
		}catch(Exception e){lock(sync)gtReading=new IntelGtReading{status="error",errorCode=e.GetType().Name};}
	}
	/// <summary>
	/// Groups whose last update is 20 s old or more contribute no sensors but still appear in the
	/// diagnostic section. For example, a group stamped 12:00:00 is dropped from the 12:00:21
	/// snapshot. Any failure skips that cycle, and the next tick retries.
	/// </summary>
	void WriteLoop(){
		var serializer=new JavaScriptSerializer{MaxJsonLength=4*1024*1024};
		while(!stopping.WaitOne(0)){
			try{
				if(!AppOpen()){try{File.Delete(DataFile);}catch{}stopping.WaitOne(2000);continue;}
				var all=new List<object>();
				var diagnostic=new Dictionary<string,object>();
				var now=DateTime.UtcNow;
				IntelGtReading gt;
				lock(sync)gt=gtReading;
				lock(sync){
					foreach(var item in groups){
						var g=item.Value;
						// Entries published in a failing catch have empty sensor lists, so they
						// add nothing here but report their error below.
						if((now-g.time).TotalSeconds<20)all.AddRange(g.sensors);
						diagnostic[item.Key]=new{time=g.time.ToString("o"),sensors=g.sensors.Count,error=g.error};
					}
				}
				string json=serializer.Serialize(new{
					updated=now.ToString("o"),
					source="Libre Hardware Monitor 0.9.6 / MIDARIX Windows service",
					complete=true,
					sensors=all,
					diagnostic,
					intelGt=gt
				});
				WriteAtomic(DataFile,json);
			}catch{}
			stopping.WaitOne(2000);
		}
	}
	/// <summary>
	/// Writing a temporary file and then replacing or moving it means readers see either the
	/// previous snapshot or the new one in full, never a partial write.
	/// </summary>
	static void WriteAtomic(string file,string json){
		string temporary=file+".tmp";
		File.WriteAllText(temporary,json,new System.Text.UTF8Encoding(false));
		if(File.Exists(file))File.Replace(temporary,file,null);else File.Move(temporary,file);
	}
	/// <summary>
	/// One-shot CPU read for the --diagnose-cpu mode. It waits 1.2 s after opening before the
	/// single read and returns a process exit code, 0 with the sensors or 1 with the full exception
	/// text.
	/// </summary>
	static int Diagnose(string output){
		var sensors=new List<object>();
		Computer computer=null;
		try{
			computer=CreateComputer("cpu");
			computer.Open();
			Thread.Sleep(1200);
			foreach(var hardware in computer.Hardware)ReadHardware(hardware,sensors);
			File.WriteAllText(output,new JavaScriptSerializer().Serialize(new{
				updated=DateTime.UtcNow.ToString("o"),
				sensors
			}),new System.Text.UTF8Encoding(false));
			return 0;
		}catch(Exception e){
			File.WriteAllText(output,new JavaScriptSerializer().Serialize(new{error=e.ToString()}));
			return 1;
		}finally{if(computer!=null)try{computer.Close();}catch{}}
	}
	/// <summary>
	/// With exactly two arguments, a --diagnose-gt or --diagnose-cpu flag writes a one-shot JSON
	/// result to the given path, resolved against the current directory. Any other arguments start
	/// the service.
	/// </summary>
	public static int Main(string[] args){
		if(args.Length==2&&args[0]=="--diagnose-gt"){
			using(var reader=new IntelGtReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","IntelGt","IntelMCHBAR.bin")))
				File.WriteAllText(Path.GetFullPath(args[1]),new JavaScriptSerializer().Serialize(reader.Read()));
			return 0;
		}
		if(args.Length==2&&args[0]=="--diagnose-cpu")return Diagnose(Path.GetFullPath(args[1]));
		ServiceBase.Run(new SensorService());
		return 0;
	}
}
/// <summary>
/// The timestamp is taken when the object is constructed, so a cached failure returned during
/// back-off still carries the time of that call.
/// </summary>
public sealed class IntelGtReading {
	public string status;
	public double? temperature;
	public string errorCode;
	public string updated=DateTime.UtcNow.ToString("o");
	public string source="Intel GT / MCHBAR 0x5980";
}
public static class IntelGtDecoder {
	/// <summary>
	/// All three registry values must match, and a null counts as empty and fails. For example,
	/// "Intel64 Family 6 Model 142 Stepping 9" matches, while "Model 1420" does not, because the
	/// model number must end at whitespace or the end of the text.
	/// </summary>
	public static bool Supported(string vendor,string identifier,string processor){
		return vendor=="GenuineIntel" && Regex.IsMatch(identifier??"",@"\bFamily\s+6\s+Model\s+142(?:\s|$)",RegexOptions.CultureInvariant) &&
			Regex.IsMatch(processor??"","\\bi7-7500U\\b",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
	}
	/// <summary>
	/// Any set bit above the low byte rejects the value. Otherwise the low byte is the result when
	/// it is 1–125. For example, 0x3A gives 58, while 0x13A and 0 give null.
	/// </summary>
	public static double? Decode(uint raw){
		if((raw&0xffffff00U)!=0)return null;
		uint value=raw&0xffU;return value<=0U||value>125U?null:(double?)value;
	}
}
public sealed class IntelGtReader : IDisposable {
	const ulong ReadGtAddress=0x5980ul;
	/// <summary>
	/// Loads PawnIOLib.dll from Program Files and binds its four exports to delegates. If any
	/// export is missing, the constructor frees the library before rethrowing.
	/// </summary>
	sealed class NativePawn : IDisposable {
		[DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr LoadLibraryExW(string file,IntPtr reserved,uint flags);
		[DllImport("kernel32.dll",CharSet=CharSet.Ansi,ExactSpelling=true)] static extern IntPtr GetProcAddress(IntPtr library,string name);
		[DllImport("kernel32.dll",ExactSpelling=true)] static extern bool FreeLibrary(IntPtr library);
		[UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int OpenFn(out IntPtr handle);
		[UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int LoadFn(IntPtr handle,[In] byte[] bytes,UIntPtr size);
		[UnmanagedFunctionPointer(CallingConvention.Winapi,CharSet=CharSet.Ansi)] delegate int ExecuteFn(IntPtr handle,[MarshalAs(UnmanagedType.LPStr)] string name,[In] ulong[] input,UIntPtr inputCount,[Out] ulong[] output,UIntPtr outputCount,out UIntPtr count);
		[UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int CloseFn(IntPtr handle);
		IntPtr library,handle;OpenFn open;LoadFn load;ExecuteFn execute;CloseFn close;
		public NativePawn(){
			string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"PawnIO","PawnIOLib.dll");
			if(!File.Exists(file))throw new FileNotFoundException("PawnIO library not found");
			library=LoadLibraryExW(file,IntPtr.Zero,0x00000100|0x00000800);
			if(library==IntPtr.Zero)throw new InvalidOperationException("PawnIO library unavailable");
			try{
				open=Resolve<OpenFn>("pawnio_open");
				load=Resolve<LoadFn>("pawnio_load");
				execute=Resolve<ExecuteFn>("pawnio_execute");
				close=Resolve<CloseFn>("pawnio_close");
			}catch{FreeLibrary(library);library=IntPtr.Zero;throw;}
		}
		T Resolve<T>(string name) where T:class{
			IntPtr address=GetProcAddress(library,name);
			if(address==IntPtr.Zero)throw new MissingMethodException(name);
			return Marshal.GetDelegateForFunctionPointer(address,typeof(T)) as T;
		}
		public int Open(){return open(out handle);}
		public int Load(byte[] blob){return load(handle,blob,(UIntPtr)(uint)blob.Length);}
		/// <summary>
		/// Success needs a non-negative code and exactly one returned value. Otherwise a negative
		/// code comes back, the native one or a fixed one.
		/// </summary>
		public int ReadGt(out ulong value){
			ulong[] input={ReadGtAddress};ulong[] output={0};UIntPtr count;
			int code=execute(handle,"ioctl_read_dword",input,(UIntPtr)1,output,(UIntPtr)1,out count);
			value=output[0];return code<0?code:count.ToUInt64()==1?0:unchecked((int)0x8007000D);
		}
		public void Dispose(){
			// The handle is closed through a delegate into the library, so it must go before the
			// library is freed.
			if(handle!=IntPtr.Zero){close(handle);handle=IntPtr.Zero;}
			if(library!=IntPtr.Zero){FreeLibrary(library);library=IntPtr.Zero;}
		}
	}
	readonly string modulePath;
	readonly bool supported;
	NativePawn client;
	/// <summary>
	/// After a failure, Read returns the cached status and code until this time, 30 s later,
	/// without touching the driver.
	/// </summary>
	DateTime retryAfter=DateTime.MinValue;
	string lastStatus,lastCode;
	public IntelGtReader(string path){
		modulePath=Path.GetFullPath(path);
		using(var key=Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
			supported=IntelGtDecoder.Supported(key==null?null:key.GetValue("VendorIdentifier") as string,key==null?null:key.GetValue("Identifier") as string,key==null?null:key.GetValue("ProcessorNameString") as string);
	}
	/// <summary>
	/// Creates and loads the native client lazily and reuses it across calls. Each failure goes
	/// through Failure, or the catch, which disposes the client so the next attempt starts fresh. A
	/// raw value of 0 reports "not-reported". Any other value rejected by Decode reports
	/// "invalid-value".
	/// </summary>
	public IntelGtReading Read(){
		var result=new IntelGtReading();
		if(!supported){result.status="not-applicable";return result;}
		if(DateTime.UtcNow<retryAfter){result.status=lastStatus;result.errorCode=lastCode;return result;}
		try{
			if(!File.Exists(modulePath)){result.status="module-missing";return result;}
			if(client==null){
				client=new NativePawn();int open=client.Open();if(open<0)return Failure(result,"access-denied",open);
				int load=client.Load(File.ReadAllBytes(modulePath));if(load<0)return Failure(result,"module-rejected",load);
			}
			ulong raw;int status=client.ReadGt(out raw);
			if(status<0)return Failure(result,"read-failed",status);
			if(raw>uint.MaxValue){result.status="invalid-value";return result;}
			result.temperature=IntelGtDecoder.Decode((uint)raw);result.status=result.temperature.HasValue?"available":raw==0?"not-reported":"invalid-value";
			return result;
		}catch(Exception e){
			// A FileNotFoundException, like the one NativePawn throws when its library is absent,
			// is reported as "driver-unavailable". Anything else is reported as "error".
			Reset();lastStatus=e is FileNotFoundException?"driver-unavailable":"error";lastCode=e.GetType().Name;retryAfter=DateTime.UtcNow.AddSeconds(30);
			result.status=lastStatus;result.errorCode=lastCode;return result;
		}
	}
	IntelGtReading Failure(IntelGtReading result,string status,int code){
		// Reset clears retryAfter, so it has to run before the new back-off time is set.
		Reset();lastStatus=status;lastCode=code.ToString("X8");retryAfter=DateTime.UtcNow.AddSeconds(30);
		result.status=status;result.errorCode=lastCode;return result;
	}
	public void Reset(){if(client!=null){client.Dispose();client=null;}retryAfter=DateTime.MinValue;}
	public void Dispose(){Reset();}
}
}
