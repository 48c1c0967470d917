// Stands in for the LibreHardwareMonitorLib package, which no registry here serves: it reads the
// Linux kernel's files below HARDWARE_ROOT (default /) instead of the hardware itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware {
public enum SensorType { Voltage, Load, Temperature, Fan, Data }
public sealed class Sensor { public string Name,Identifier; public SensorType SensorType; public float? Value; }
public interface IHardware { string Name{get;} string Identifier{get;} Sensor[] Sensors{get;} IHardware[] SubHardware{get;} void Update(); }
sealed class Hardware : IHardware {
	public string Name{get;set;}
	public string Identifier{get;set;}
	public Sensor[] Sensors{get;set;}=new Sensor[0];
	public IHardware[] SubHardware{get;set;}=new IHardware[0];
	public Action<Sensor[]> Read;
	public void Update(){if(Read!=null)Read(Sensors);}
}
public sealed class Computer {
	public bool IsCpuEnabled{get;set;}
	public bool IsMotherboardEnabled{get;set;}
	public bool IsStorageEnabled{get;set;}
	public List<IHardware> Hardware{get;}=new List<IHardware>();
	public void Open(){
		string root=Environment.GetEnvironmentVariable("HARDWARE_ROOT")??"/";
		if(IsCpuEnabled)Hardware.Add(Cpu(root));
		if(IsMotherboardEnabled){
			string dir=Path.Combine(root,"sys/class/hwmon");
			var chips=Directory.Exists(dir)?Directory.GetDirectories(dir,"hwmon*").Select(Chip).ToArray():new IHardware[0];
			Hardware.Add(new Hardware{Name="Motherboard",Identifier="/motherboard",SubHardware=chips});
		}
		if(IsStorageEnabled){
			var disks=Directory.GetDirectories(Path.Combine(root,"sys/block")).Where(d=>Directory.Exists(Path.Combine(d,"device"))).OrderBy(d=>d);
			Hardware.AddRange(disks.Select((d,i)=>Disk(d,"/storage/"+i)));
		}
	}
	public void Close(){Hardware.Clear();}
	static IHardware Cpu(string root){
		string stat=Path.Combine(root,"proc/stat");
		var name=File.ReadAllLines(Path.Combine(root,"proc/cpuinfo")).FirstOrDefault(l=>l.StartsWith("model name"));
		// Each line of /proc/stat that starts with "cpu" holds the ticks spent in each state since
		// boot: the first is the total, the others one core each. Load is measured between samples.
		Func<long[][]> sample=()=>File.ReadAllLines(stat).Where(l=>l.StartsWith("cpu")).Select(l=>l.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray()).ToArray();
		var previous=sample();
		return new Hardware{Name=name==null?"CPU":name.Substring(name.IndexOf(':')+1).Trim(),Identifier="/cpu/0",
			Sensors=previous.Select((t,i)=>new Sensor{Name=i==0?"CPU Total":"CPU Core #"+i,Identifier="/cpu/0/load/"+i,SensorType=SensorType.Load}).ToArray(),
			Read=sensors=>{
				var now=sample();
				for(int i=0;i<sensors.Length&&i<now.Length;i++){
					// Idle and I/O wait (the fourth and fifth values) are the time not spent working.
					long total=now[i].Sum()-previous[i].Sum(),idle=now[i][3]+now[i][4]-previous[i][3]-previous[i][4];
					sensors[i].Value=total>0?100f*(total-idle)/total:(float?)null;
				}
				previous=now;
			}};
	}
	static IHardware Chip(string dir){
		// hwmon gives millidegrees, RPM and millivolts.
		var kinds=new[]{Tuple.Create("temp",SensorType.Temperature,1000f,"Temperature"),Tuple.Create("fan",SensorType.Fan,1f,"Fan"),Tuple.Create("in",SensorType.Voltage,1000f,"Voltage")};
		string id="/lpc/"+Path.GetFileName(dir);
		var files=new List<Tuple<string,float>>();var sensors=new List<Sensor>();
		foreach(var kind in kinds)foreach(var file in Directory.GetFiles(dir,kind.Item1+"*_input").OrderBy(f=>f)){
			string number=Path.GetFileName(file).Substring(kind.Item1.Length).Replace("_input","");
			files.Add(Tuple.Create(file,kind.Item3));
			sensors.Add(new Sensor{Name=kind.Item4+" #"+number,Identifier=id+"/"+kind.Item2.ToString().ToLowerInvariant()+"/"+number,SensorType=kind.Item2});
		}
		return new Hardware{Name=File.ReadAllText(Path.Combine(dir,"name")).Trim(),Identifier=id,Sensors=sensors.ToArray(),
			Read=s=>{for(int i=0;i<s.Length;i++)s[i].Value=float.Parse(File.ReadAllText(files[i].Item1).Trim(),CultureInfo.InvariantCulture)/files[i].Item2;}};
	}
	static IHardware Disk(string dir,string id){
		// The block layer counts 512-byte sectors: the third value is read, the seventh written.
		return new Hardware{Name=Path.GetFileName(dir),Identifier=id,
			Sensors=new[]{new Sensor{Name="Data Read",Identifier=id+"/data/0",SensorType=SensorType.Data},new Sensor{Name="Data Written",Identifier=id+"/data/1",SensorType=SensorType.Data}},
			Read=s=>{
				var values=File.ReadAllText(Path.Combine(dir,"stat")).Split(new[]{' ','\n'},StringSplitOptions.RemoveEmptyEntries);
				s[0].Value=long.Parse(values[2])*512f/(1<<30);s[1].Value=long.Parse(values[6])*512f/(1<<30);
			}};
	}
}
}
