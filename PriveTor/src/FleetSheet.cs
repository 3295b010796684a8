/*
 * Draws a custom-painted sheet of live or archived performance readings for a set of machines. It
 * lays them out as groups, either one group per machine or, in comparison mode, one group per
 * metric listing every machine. Readings flattens a machine's vitals into uniform rows that are
 * used for painting, accessibility text and gauge scaling. SetData must be called before painting
 * shows anything. MeasureHeight and OnPaint share the same column, row and group heights, so a
 * change to one must be copied to the other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PriveTor;

/// <summary>
/// Gap is the horizontal gutter between columns. MeasureHeight and OnPaint also add an 18-pixel gap
/// below each band of groups.
/// </summary>
sealed class FleetSheet:Control{static readonly Color Ink=PerformanceChart.Ink,Muted=PerformanceChart.Muted,Brown=PerformanceChart.Brown,Rule=PerformanceChart.Rule;const int Gap=24;
/// <summary>
/// Metric indexes FleetPerformanceView.Metrics, and Key is the name passed to frame Get for history
/// lookups. A null Value renders as not reported, and a null Capacity marks an unbounded counter.
/// </summary>
internal sealed class Reading{internal FleetMachine Host;internal int Metric;internal string Key,Detail,Unit;internal double?Value,Capacity;}
/// <summary>
/// The empty defaults make painting before SetData fall through to the prompt text instead of
/// failing.
/// </summary>
List<FleetMachine> hosts=new List<FleetMachine>();int[] metrics=new int[0];long time;bool historical,compare;Dictionary<string,List<PerformanceFrame>>history=new Dictionary<string,List<PerformanceFrame>>();
/// <summary>
/// These fonts are owned by the control and released in Dispose.
/// </summary>
readonly Font headline=new Font("Microsoft YaHei UI",23,FontStyle.Bold,GraphicsUnit.Pixel),name=new Font("Microsoft YaHei UI",15,FontStyle.Bold,GraphicsUnit.Pixel),text=new Font("Microsoft YaHei UI",13,GraphicsUnit.Pixel),small=new Font("Microsoft YaHei UI",12,GraphicsUnit.Pixel),number=new Font("Segoe UI",27,FontStyle.Regular,GraphicsUnit.Pixel);
internal FleetSheet(){BackColor=PerformanceChart.Paper;AccessibleRole=AccessibleRole.Graphic;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
/// <summary>
/// A null name becomes an empty string, and only the two exact substrings shown are rewritten.
/// </summary>
static string GpuName(string raw){return(raw??"").Replace("NVIDIA GeForce ","").Replace("AMD Radeon(TM) Graphics","AMD Radeon Graphics");}
internal static IEnumerable<Reading> Readings(FleetMachine h){var v=h.Vitals;
 // The outer loop yields metric 0 (adapter busy percent, capacity 100) and metric 1 (dedicated
 // memory against total_gib). A machine with no adapters still gets one null-valued placeholder
 // per metric, so the metric shows as not reported. Identical adapter names get their array index
 // appended, for example two same-named cards become "… · GPU 0" and "… · GPU 1".
 for(var m=0;m<2;m++){if(v.adapters.Length==0)yield return new Reading{Host=h,Metric=m,Key=m==0?"gpu":"vram",Unit=m==0?"%":"GiB"};foreach(var adapter in v.adapters)yield return new Reading{Host=h,Metric=m,Key=adapter.key+(m==0?".busy":".ded"),Detail=GpuName(adapter.name)+(v.adapters.Count(x=>x.name==adapter.name)>1?" · GPU "+Array.IndexOf(v.adapters,adapter):""),Value=m==0?adapter.percent:adapter.used_gib,Capacity=m==0?(double?)100:adapter.total_gib,Unit=m==0?"%":"GiB"};}
 yield return new Reading{Host=h,Metric=2,Key="cpu",Value=v.cpu,Capacity=100,Unit="%"};yield return new Reading{Host=h,Metric=3,Key="ram",Value=v.ram_used,Capacity=v.ram_total,Unit="GiB"};
 // Metrics 4 and 5 each yield a pair of rows with no capacity. Their gauges therefore scale from
 // observed peaks, and compact rows draw both members of a pair together.
 yield return new Reading{Host=h,Metric=4,Key="read",Detail="读取",Value=v.disk_read,Unit="MiB/s"};yield return new Reading{Host=h,Metric=4,Key="write",Detail="写入",Value=v.disk_write,Unit="MiB/s"};yield return new Reading{Host=h,Metric=5,Key="rx",Detail="接收",Value=v.net_rx,Unit="Mb/s"};yield return new Reading{Host=h,Metric=5,Key="tx",Detail="发送",Value=v.net_tx,Unit="Mb/s"};}
/// <summary>
/// Stores the caller's collections as given. It then rebuilds the accessibility description from
/// every machine's readings, filtered to the selected metrics.
/// </summary>
internal void SetData(List<FleetMachine> list,int[] selected,Dictionary<string,List<PerformanceFrame>> series,long at,bool archived,bool byMetric){hosts=list;metrics=selected;history=series;time=at;historical=archived;compare=byMetric;AccessibleName=byMetric?"按指标对照":"按设备并排";AccessibleDescription=string.Join("；",hosts.Select(h=>h.Title+"，"+h.State+"，"+string.Join("，",Readings(h).Where(r=>metrics.Contains(r.Metric)).Select(r=>FleetPerformanceView.Metrics[r.Metric]+" "+r.Detail+" "+Display(r)))));}
/// <summary>
/// In comparison mode, non-compact layouts never exceed two columns. Per-machine layouts are capped
/// at the machine count. For example, width 800 with four machines and few metrics fails the 960
/// test, passes 570, and gives 2 columns.
/// </summary>
bool Compact=>metrics.Length>=5;int Cols(int width){var wide=Compact?width>=715:width>=960;return compare?(Compact?(wide?3:width>=660?2:1):(width<660?1:2)):Math.Min(Math.Max(1,hosts.Count),wide?3:(width>=570?2:1));}
/// <summary>
/// Index i means a position in metrics when comparing and a position in hosts otherwise.
/// </summary>
List<Reading> Rows(int i){return compare?hosts.SelectMany(Readings).Where(r=>r.Metric==metrics[i]).ToList():Readings(hosts[i]).Where(r=>metrics.Contains(r.Metric)).ToList();}
/// <summary>
/// Compact mode drops write and tx because CompactRow paints them beside read and rx. For example,
/// a per-machine group with CPU and RAM measures 75 + 2×108 + 12 = 303.
/// </summary>
IEnumerable<Reading> LayoutRows(int i)=>Rows(i).Where(r=>!Compact||(r.Key!="write"&&r.Key!="tx"));int RowHeight=>Compact?(compare?70:78):(compare?65:108);int GroupHeight(int i)=>(compare?48:75)+LayoutRows(i).Count()*RowHeight+12;
/// <summary>
/// Returns 86 for the single-line prompt. Otherwise each band contributes its tallest group plus
/// 18, matching the y advance in OnPaint.
/// </summary>
internal int MeasureHeight(int width){var y=0;int count=compare?metrics.Length:hosts.Count,cols=Cols(width);if(hosts.Count==0||metrics.Length==0)return 86;for(var start=0;start<count;start+=cols)y+=Enumerable.Range(start,Math.Min(cols,count-start)).Max(GroupHeight)+18;return y;}
static void DrawText(Graphics g,string s,Font f,Color c,int x,int y,int w,int h,bool right=false)=>PerformanceChart.Label(g,s,f,c,x,y,w,h,right);
/// <summary>
/// Invariant culture keeps the decimal separator a period regardless of system locale.
/// </summary>
static string Format(double val,string format)=>val.ToString(format,CultureInfo.InvariantCulture);
/// <summary>
/// For example, 5.4 used of 16 total formats as "5.4 / 16 GiB", and 12.25 MiB/s keeps at most one
/// decimal.
/// </summary>
static string Display(Reading r){if(r.Value==null)return"未上报";if(r.Unit=="%")return Format(r.Value.Value,"0")+"%";if(r.Unit=="GiB")return Format(r.Value.Value,"0.0")+(r.Capacity!=null?" / "+Format(r.Capacity.Value,"0.#"):"")+" GiB";return Format(r.Value.Value,"0.#")+" "+r.Unit;}
// Capacity gauges stay on their 0-100%/total scale, not the recent peak that trace headroom on counters.
bool CanPlot(Reading r)=>!historical&&history.TryGetValue(r.Host.Id,out var values)&&values.Count(f=>f.Time>=time-60000L&&f.Get(r.Key)!=null)>1;
/// <summary>
/// Counters share one scale across all machines reporting the same key, so their traces are
/// comparable. For example, a historical peak of 50 yields a maximum of 54, and the result is never
/// below 1.
/// </summary>
double Scale(Reading r){if(r.Capacity!=null&&r.Capacity.Value>0)return r.Capacity.Value;var peak=r.Value??0;foreach(var x in hosts.SelectMany(Readings).Where(x=>x.Key==r.Key)){if(history.TryGetValue(x.Host.Id,out var values))foreach(var f in values)peak=Math.Max(peak,f.Get(r.Key)??0);}return Math.Max(1,peak*1.08);}
/// <summary>
/// Live mode with at least two frames for this key in the last 60 seconds draws a trace. Otherwise
/// only capacity readings get a 4-pixel bar, filled to value/max clamped at full, so 75% on a
/// 200-pixel bar fills 150. Counters without history draw nothing.
/// </summary>
void Plot(Graphics g,Reading r,int x,int y,int w,int h){if(r.Value==null){using(var line=new Pen(Rule))g.DrawLine(line,x,y+h/2,x+w,y+h/2);return;}var max=Scale(r);if(CanPlot(r)){PerformanceChart.Trace(g,new RectangleF(x,y,w,h),history[r.Host.Id],r.Key,max,true,time,13500);return;}if(r.Capacity==null||r.Capacity<=0)return;using(var rail=new SolidBrush(PerformanceChart.Sand))g.FillRectangle(rail,x,y+h/2-2,w,4);using(var mark=new SolidBrush(Brown))g.FillRectangle(mark,x,y+h/2-2,(float)(w*Math.Min(1,r.Value.Value/max)),4);}
/// <summary>
/// Offline machines show "离线 · 上次" as the second line. Values use the larger font unless missing or
/// the column is 320 pixels or narrower. The divider sits five pixels above the RowHeight boundary.
/// </summary>
void CompactRow(Graphics g,Reading r,int x,int y,int w,Pen divider){var label=compare?r.Host.Title:FleetPerformanceView.Metrics[r.Metric];if(!compare&&r.Metric<2&&r.Host.Vitals.adapters.Length>1)label+=" · "+r.Detail;DrawText(g,label,compare?name:text,compare?Ink:Muted,x,y,w,23);if(r.Metric>=4){var values=Readings(r.Host).Where(p=>p.Metric==r.Metric).ToArray();for(int i=0;i<values.Length;i++){var column=(w-14)/2;int cx=x+i*(column+14);DrawText(g,values[i].Detail+" "+Display(values[i]),small,Ink,cx,y+23,column,20);Plot(g,values[i],cx+1,y+46,column-3,15);}}else if(compare){string line2=r.Host.State.StartsWith("离线")?"离线 · 上次":r.Detail??r.Host.Assignment,shown=Display(r);DrawText(g,shown,text,r.Value==null?Muted:Ink,x+w/2,y,w/2-1,23,true);DrawText(g,line2??"",small,Muted,x,y+29,w/2,23);Plot(g,r,x+w/2,y+29,w/2-2,22);}else{var shown=Display(r);int left=w*53/100;DrawText(g,shown,r.Value==null||w<=320?text:name,r.Value==null?Muted:Ink,x,y+25,left,31);Plot(g,r,x+left+3,y+26,w-left-5,27);}g.DrawLine(divider,x,y+RowHeight-5,x+w-1,y+RowHeight-5);}
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
 // Column width splits the width after gutters, for example 1000 pixels in 3 columns gives (1000 −
 // 48) / 3 = 317.
 if(hosts.Count==0||metrics.Length==0){DrawText(g,hosts.Count==0?"勾选左侧计算设备，即可同时查看其性能。":"勾选左侧监看指标。",text,Muted,0,14,Width,35);return;}var c=Cols(Width);int count=compare?metrics.Length:hosts.Count;int w=(Width-(c-1)*Gap)/c;using(var rule=new Pen(Rule)){int y=0;for(var start=0;start<count;start+=c){int n=Math.Min(c,count-start);for(int col=0;col<n;col++){int index=start+col,x=col*(w+Gap);g.DrawLine(rule,x,y+1,x+w-1,y+1);
  // Row content starts at 48 or 75 pixels, the same header heights that GroupHeight adds.
  if(compare){DrawText(g,FleetPerformanceView.Metrics[metrics[index]],name,Ink,x,y+8,w-85,32);DrawText(g,hosts.Count+" 台设备",small,Muted,x+w-82,y+8,80,32,true);}else{var h=hosts[index];DrawText(g,h.Title,headline,Ink,x,y+6,w-80,37);var s=h.State=="在线"?h.Role+" · 在线":h.State;DrawText(g,s,small,Muted,x+w-100,y+12,98,26,true);var types=string.Join("  /  ",h.Vitals.adapters.Select(a=>GpuName(a.name)));if(types.Length==0)types="GPU 型号未上报";DrawText(g,types+(string.IsNullOrEmpty(h.Assignment)?"":"　·　"+h.Assignment),text,Muted,x,y+42,w,22);}var iy=y+(compare?48:75);
  foreach(var r in LayoutRows(index)){
   // Non-compact comparison rows advance 65 pixels, equal to RowHeight. When the detail line is
   // blank on a machine that is not online, the state text fills it. Per-machine rows add detail
   // only for multi-adapter GPU metrics and disk or network pairs.
   if(Compact){CompactRow(g,r,x,iy,w,rule);iy+=RowHeight;continue;}if(compare){var detail=r.Host.State.StartsWith("离线")?"离线 · 上次":r.Detail??r.Host.Assignment;int left=(int)(w*.56);DrawText(g,r.Host.Title,name,Ink,x,iy,left,20);DrawText(g,detail??"",small,Muted,x,iy+20,left,20);DrawText(g,Display(r),text,r.Value==null?Muted:Ink,x+left,iy,w-left-2,22,true);Plot(g,r,x+left,iy+27,w-left-2,21);if(string.IsNullOrWhiteSpace(detail)&&r.Host.State!="在线")DrawText(g,r.Host.State,small,Muted,x,iy+20,left,20);g.DrawLine(rule,x,iy+57,x+w-1,iy+57);iy+=65;continue;}var extra=(r.Metric<2&&r.Host.Vitals.adapters.Length>1||r.Metric>=4)?r.Detail:"";var label=FleetPerformanceView.Metrics[r.Metric]+(string.IsNullOrWhiteSpace(extra)?"":" · "+extra);DrawText(g,label,text,Muted,x,iy,w,22);DrawText(g,Display(r),r.Value==null?name:number,r.Value==null?Muted:Ink,x,iy+23,w,35);
   // Advances 108 pixels per row, matching the non-compact per-machine RowHeight.
   Plot(g,r,x+1,iy+65,w-3,31);iy+=108;}
  }y+=Enumerable.Range(start,n).Max(GroupHeight)+18;}}
 }protected override void Dispose(bool disposing){if(disposing){headline.Dispose();name.Dispose();text.Dispose();small.Dispose();number.Dispose();}base.Dispose(disposing);}
}
