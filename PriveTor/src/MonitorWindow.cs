/*
 * Holds the state of the main monitoring window as a Windows Forms form: its controls, workspace
 * pages and tab bars, hardware and telemetry helpers, and the schedule and busy flags for
 * background polls. The page and tab fields feed the read-only properties below, which report the
 * current view by identity comparison and the selected page's caption.
 */
#pragma warning disable CS0162, CS0414
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using PriveTor;
internal sealed partial class MonitorWindow:Form
{
/// <summary>
/// Standard Win32 message ids for a system color change and a system setting change.
/// </summary>
const int WmSystemColorChange=0x15,WmSettingChange=0x1A;
/// <summary>
/// DropDownList lets the user pick only from the listed entries, never type free text.
/// </summary>
readonly ComboBox jobs=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
readonly ComboBox logs=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};readonly Label logHint,status,phaseBadge;readonly RowStyle taskSummaryRow;
readonly Label projectValue,pluginValue,cudaValue,performanceValue,gpuPowerValue,systemValue,cpuPowerValue,diskValue,hardwareHealthValue,sequenceValue,shotValue,cameraValue,outputValue,folderValue,frameValue,renderSettingValue,antiAliasingValue,gameOverridesValue,highResolutionValue,estimatedValue,idleRenderHint;readonly LinkLabel pluginUpdateLink;
readonly TableLayoutPanel renderFields;readonly TextBox log;
readonly Button open,pick,openProject,openOutput,openEditor,showMrq,showFailure,cancel;
readonly WorkspaceButton reviewTask,settingsButton,deviceRoles,updateButton;
readonly Timer timer;readonly ToolTip details;readonly HardwareProbe hardware;readonly AmdCpuTelemetry cpuTelemetry;
readonly RenderEstimate estimate;readonly WorkspaceNavigation pages;readonly WorkspacePanels panels;readonly DesktopUpdatePush desktopUpdates;
readonly Panel homePage,renderPage,interconnectPage,outputPage,aiPage;readonly WorkspaceNavigation renderTabs,interconnectTabs;readonly Panel taskPage,performancePage,dispatchPage,fleetPage,connectionPage;
readonly PerformanceWorkspace performanceWorkspace;readonly FleetPerformanceView fleetPerformance;readonly LocalRenderPage home;readonly LocalOutputPage outputs;readonly DispatchPage dispatch;readonly string installDirectory;readonly int standardLogCount;
/// <summary>
/// The next-poll times start at DateTime.MinValue, so any comparison against the current clock
/// treats each poll as already due on the first check.
/// </summary>
DateTime nextProjectPoll=DateTime.MinValue,nextCudaPoll=DateTime.MinValue,nextDiskPoll=DateTime.MinValue;bool readingProject,readingCuda,readingHardware,readingDisk,updatingPlugin,openingProject,updatingLogList,updatingJobs;string[] paths;OutputFolder[] outputFolders;string project,requestedJob,diskPath,failureKey,failureText,renderSettingsKey,renderSettingsText;RenderFailure selectedFailure;MrqSettingsView mrqView;ProjectStatus.PluginUpdate pluginUpdate;
InterconnectView interconnect;AccountSyncView accountSync;LocalAiChat aiChat;
/// <summary>
/// Left at its default of DateTime.MinValue until assigned, so it too reads as due on the first
/// comparison with the clock.
/// </summary>
OnlineUpdateView visibleUpdate;DateTime nextRequiredUpdateCheck;
/// <summary>
/// launchJob is the job named on the command line, opened once the window shows; pollRunning
/// keeps timer polls from overlapping, and the version numbers drop CUDA and hardware reads that
/// a newer read has overtaken.
/// </summary>
string launchJob;List<Process> unrealLaunches=new List<Process>();readonly StringBuilder unrealLaunchMessage=new StringBuilder();int pollRunning,cudaVersion,hardwareVersion;Task<bool> unrealPathCheck;
readonly LaunchHandlers launch;readonly IDisposable commandBar;
/// <summary>
/// True while the render page shows its local performance tab rather than the task tab.
/// </summary>
bool ViewingLocalPerformance{get{return ReferenceEquals(pages.SelectedPage,renderPage)&&ReferenceEquals(renderTabs.SelectedPage,performancePage);}}

internal WorkspacePanels Panels{get{return panels;}}
/// <summary>
/// Yields the caption of the selected top-level page, or null when no page is selected.
/// </summary>
internal string DesktopUiPage{get{return pages.SelectedPage==null?null:pages.SelectedPage.Text;}}
/// <summary>
/// Only the render and interconnect pages have their own tab bars; for example, with the
/// interconnect page selected this returns the caption of the interconnect tab in front, and on any
/// other page, or when that tab bar has no selection, it returns null.
/// </summary>
internal string DesktopUiSubpage{get{WorkspaceNavigation tabs=ReferenceEquals(pages.SelectedPage,renderPage)?renderTabs:ReferenceEquals(pages.SelectedPage,interconnectPage)?interconnectTabs:null;return tabs==null||tabs.SelectedPage==null?null:tabs.SelectedPage.Text;}}
}
