/*
 * Runs the sensor service in three ways and checks what it writes. The CPU diagnosis calls
 * SensorService.Main in this process. The full run starts the monitor app, then the service under
 * mono-service, against a fake hardware root made in a temp folder. The GPU diagnosis runs
 * Service.exe with stub registry and register files. The decoder test calls IntelGtDecoder
 * directly. HARDWARE_ROOT in this process's environment is the state the tests share, so it is
 * cleared after use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Midarix.Hardware;
using Xunit;

// One class, so that no two tests run at once: one of them changes this process's environment.
public class ServiceTests {
	/// <summary>
	/// The folder above the test binaries, which holds the monitor app and its Service folder.
	/// </summary>
	static readonly string Out=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".."));
	static readonly string Repo=Path.GetDirectoryName(Out);
	static Dictionary<string,object> Json(string file){return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(file));}
	static IEnumerable<Dictionary<string,object>> Sensors(Dictionary<string,object> json){return ((System.Collections.IEnumerable)json["sensors"]).Cast<Dictionary<string,object>>();}
	static string Temp(){var dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);return dir;}
	static Process Start(string file,string args,string dir,params string[] env){
		var info=new ProcessStartInfo(file,args){UseShellExecute=false,WorkingDirectory=dir};
		// The env array holds name and value pairs in turn, so an odd count throws at env[i+1].
		for(int i=0;i<env.Length;i+=2)info.EnvironmentVariables[env[i]]=env[i+1];
		return Process.Start(info);
	}
	/// <summary>
	/// Polls up to 300 times at 100 ms, about 30 seconds, and returns false on timeout so the
	/// caller's assertion fails.
	/// </summary>
	static bool WaitFor(Func<bool> done){for(int i=0;i<300;i++){if(done())return true;Thread.Sleep(100);}return false;}

	[Fact]
	public void DiagnoseCpuWritesLiveLoadsOrTheError(){
		string file=Path.Combine(Temp(),"cpu.json");
		Assert.Equal(0,SensorService.Main(new[]{"--diagnose-cpu",file}));
		var loads=Sensors(Json(file)).Where(s=>(string)s["type"]=="Load").ToList();
		// There is one Load sensor per "cpu" line of the real /proc/stat, since HARDWARE_ROOT is
		// unset here: the total plus one per core.
		Assert.Equal(File.ReadAllLines("/proc/stat").Count(l=>l.StartsWith("cpu")),loads.Count);
		Assert.Contains(loads,s=>(string)s["sensorId"]=="/cpu/0/load/0");
		Assert.All(loads,s=>{Assert.InRange(Convert.ToDouble(s["value"]),0,100);Assert.False(string.IsNullOrEmpty((string)s["hardwareName"]));});
		// With an empty folder as the root, reading proc/cpuinfo throws
		// DirectoryNotFoundException. Main must return 1 and write that error. The finally block
		// clears the variable so later tests read the real root.
		Environment.SetEnvironmentVariable("HARDWARE_ROOT",Temp());
		try{Assert.Equal(1,SensorService.Main(new[]{"--diagnose-cpu",file}));}finally{Environment.SetEnvironmentVariable("HARDWARE_ROOT",null);}
		Assert.Contains("DirectoryNotFoundException",(string)Json(file)["error"]);
	}

	[Fact]
	public void ServiceKeepsSnapshotWhileMonitorRuns(){
		string root=Temp(),chip=Path.Combine(root,"sys","class","hwmon","hwmon0");
		Directory.CreateDirectory(chip);
		// hwmon units: 42000 millidegrees is expected as 42, 1200 RPM as 1200, and 1100 mV as 1.1
		// V.
		File.WriteAllText(Path.Combine(chip,"name"),"testchip\n");File.WriteAllText(Path.Combine(chip,"temp1_input"),"42000\n");
		File.WriteAllText(Path.Combine(chip,"fan1_input"),"1200\n");File.WriteAllText(Path.Combine(chip,"in0_input"),"1100\n");
		// Links the real proc and sys/block into the fake root, so CPU load and disk data stay
		// live while the board reads only the fake chip.
		Start("ln","-s /proc proc",root).WaitForExit();Start("ln","-s /sys/block sys/block",root).WaitForExit();
		string snapshot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"MIDARIX Hardware Monitor","sensors.json");
		string lockFile=Path.Combine(root,"service.lock");
		var monitor=Start(Path.Combine(Out,"MIDARIX Hardware Monitor"),"",Out);
		// The lock file receives the service's process id, which the finally block passes to kill.
		Start("mono-service","-l:"+lockFile+" -d:"+Path.Combine(Out,"Service")+" "+Path.Combine(Out,"Service","Service.exe"),Out,"HARDWARE_ROOT",root,
			"MONO_REGISTRY_PATH",Path.Combine(Repo,"stubs","registry"),"PAWNIO_MCHBAR",Path.Combine(Repo,"stubs","PawnIO","mchbar.txt")).WaitForExit();
		try{
			Dictionary<string,object> json=null;
			// Reading fails with IOException while the snapshot file does not exist yet.
			Assert.True(WaitFor(()=>{try{json=Json(snapshot);return Sensors(json).Any(s=>(string)s["hardwareName"]=="testchip")&&json["intelGt"]!=null;}catch(IOException){return false;}}));
			var sensors=Sensors(json).ToList();
			Assert.Contains(sensors,s=>(string)s["type"]=="Load"&&(string)s["hardware"]=="/cpu/0");
			foreach(var expected in new[]{Tuple.Create("Temperature",42.0),Tuple.Create("Fan",1200.0),Tuple.Create("Voltage",1.1)})
				Assert.Contains(sensors,s=>(string)s["hardwareName"]=="testchip"&&(string)s["type"]==expected.Item1&&Math.Abs(Convert.ToDouble(s["value"])-expected.Item2)<1e-4);
			Assert.Contains(sensors,s=>(string)s["type"]=="Data");
			var diagnostic=(Dictionary<string,object>)json["diagnostic"];
			foreach(var group in new[]{"cpu","board","storage"})Assert.Null(((Dictionary<string,object>)diagnostic[group])["error"]);
			var gt=(Dictionary<string,object>)json["intelGt"];
			Assert.Equal("available",gt["status"]);Assert.Equal(60,Convert.ToInt32(gt["temperature"]));
			monitor.Kill();
			// The snapshot file must be removed once the monitor stops.
			Assert.True(WaitFor(()=>!File.Exists(snapshot)));
		}finally{
			if(!monitor.HasExited)monitor.Kill();
			if(File.Exists(lockFile))Start("kill",File.ReadAllText(lockFile).Trim(),Out).WaitForExit();
		}
	}

	static Dictionary<string,object> DiagnoseGt(string registry,string registers){
		string dir=Temp(),file=Path.Combine(dir,"gt.json"),mchbar=Path.Combine(dir,"mchbar.txt");
		// With registers null no file is written, so the register read fails.
		if(registers!=null)File.WriteAllText(mchbar,"5980 "+registers+"\n");
		var run=Start("mono",Path.Combine(Out,"Service","Service.exe")+" --diagnose-gt "+file,Path.Combine(Out,"Service"),"MONO_REGISTRY_PATH",registry,"PAWNIO_MCHBAR",mchbar);
		run.WaitForExit();Assert.Equal(0,run.ExitCode);
		return Json(file);
	}

	[Fact]
	public void DiagnoseGtReportsEachStatus(){
		string registry=Path.Combine(Repo,"stubs","registry");
		var available=DiagnoseGt(registry,"3C");
		// Hex 3C is 60.
		Assert.Equal("available",available["status"]);Assert.Equal(60,Convert.ToInt32(available["temperature"]));
		Assert.Equal("not-reported",DiagnoseGt(registry,"0")["status"]);
		// Hex 13C has bits above the low byte set, so it is rejected.
		Assert.Equal("invalid-value",DiagnoseGt(registry,"13C")["status"]);
		var failed=DiagnoseGt(registry,null);
		Assert.Equal("read-failed",failed["status"]);Assert.Equal("80070002",failed["errorCode"]);
		// An empty folder as the registry yields not-applicable.
		Assert.Equal("not-applicable",DiagnoseGt(Temp(),"3C")["status"]);
	}

	[Fact]
	public void DecoderAcceptsOnlyTheSupportedCpuAndLowByteTemperatures(){
		const string model="Intel64 Family 6 Model 142 Stepping 9",name="Intel(R) Core(TM) i7-7500U CPU @ 2.70GHz";
		Assert.True(IntelGtDecoder.Supported("GenuineIntel",model,name));
		Assert.False(IntelGtDecoder.Supported("AuthenticAMD",model,name));
		// The model number must match exactly: 1420 fails even though it begins with 142.
		Assert.False(IntelGtDecoder.Supported("GenuineIntel","Intel64 Family 6 Model 1420 Stepping 9",name));
		Assert.False(IntelGtDecoder.Supported("GenuineIntel",model,"Intel(R) Core(TM) i7-7500UX"));
		Assert.False(IntelGtDecoder.Supported("GenuineIntel",null,name));
		Assert.Null(IntelGtDecoder.Decode(0));Assert.Equal(1,IntelGtDecoder.Decode(1));Assert.Equal(125,IntelGtDecoder.Decode(125));
		// Only 1 to 125 decode. 0x13C fails even though its low byte alone would read 60.
		Assert.Null(IntelGtDecoder.Decode(126));Assert.Null(IntelGtDecoder.Decode(0x13C));
	}
}
