/*
 * Keeps a form alive behind a tray icon. Window closes are routed through CloseFlow, which can
 * hide the window, close it or run an exit request. A pipe listener restores the window when
 * another instance sends SHOW. Listen starts when the form is first shown, and Dispose runs on
 * FormClosed. The listener and Dispose share the disposed flag and the pipe field.
 */
using System;
using System.Drawing;
using System.IO.Pipes;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Engineering.ClientUi {
 internal sealed class ClientTray:IDisposable {
  readonly Form window;readonly Action<string> status;readonly Func<bool> blocked;readonly Func<Task<bool>> exit;readonly NotifyIcon tray;readonly ContextMenuStrip menu;readonly string pipeName;NamedPipeServerStream pipe;bool disposed;Rectangle bounds;readonly CloseFlow flow;
  internal ClientTray(Form window,string title,string pipeName,Func<bool> blocked,Func<Task<bool>> exit,Action<string> status,string exitHint){this.window=window;this.status=status;this.blocked=blocked;this.exit=exit;this.pipeName=pipeName;bounds=window.Bounds;flow=new CloseFlow(blocked,Hide,()=>window.Close(),exit);menu=new ContextMenuStrip();menu.Items.Add("打开"+title,null,(s,e)=>RestoreSafely());menu.Items.Add("收起到托盘",null,async (s,e)=>await Request(CloseChoice.Hide));menu.Items.Add(new ToolStripSeparator());menu.Items.Add("直接退出"+title,null,async (s,e)=>await Request(CloseChoice.Exit));
   // Every close is cancelled unless CloseFlow has confirmed exit. e.Cancel must be set before the
   // handler's first await, because the form reads it as soon as the handler returns.
   tray=new NotifyIcon{Icon=window.Icon,Text="工程协同 · "+title,ContextMenuStrip=menu,Visible=true};tray.DoubleClick+=(s,e)=>RestoreSafely();window.FormClosing+=async (s,e)=>{if(flow.ExitConfirmed)return;e.Cancel=true;
    if(flow.RequestPending){status("正在等待正常退出结果，请勿重复退出；窗口和连接保持不变。");return;}
    if(blocked()){status("操作或编辑尚未完成，请先保存或取消当前编辑；窗口和连接保持不变。");return;}
    // Closes not started by the user are refused rather than turned into an exit request.
    if(e.CloseReason!=CloseReason.UserClosing){status("请先使用正常退出操作；未确认的操作不会被强行中断。");return;}
    await Request(ClientDialogs.Close(window,"关闭工程协同 · "+title,exitHint));};
   window.FormClosed+=(s,e)=>Dispose();
   window.Shown+=(s,e)=>Listen();
  }
  /// <summary>
  /// An exit chosen while the window is hidden first restores the window. If the restore fails, the
  /// request is dropped.
  /// </summary>
  internal async Task Request(CloseChoice choice){try{if(choice==CloseChoice.Cancel)return;if(choice==CloseChoice.Exit&&!window.Visible&&!RestoreSafely())return;if(flow.RequestPending){status("正在等待正常退出结果，请勿重复退出；窗口和连接保持不变。");return;}
    if(blocked()){status("操作或编辑尚未完成，请先保存或取消当前编辑；窗口和连接保持不变。");return;}
    if(choice==CloseChoice.Exit)status("正在正常退出，等待主机确认；网络不通时会保留窗口，不会自动重复注销。");
    await flow.Request(choice);
    // On failure, the exception message is flattened to one line and cut to 300 characters before
    // it is shown.
    if(choice==CloseChoice.Exit&&!flow.ExitConfirmed)status("正常退出尚未完成或已取消；窗口和会话已保留，未强制退出。");}catch(Exception ex){RestoreSafely();string message=(ex.Message??"原因未确认").Replace("\r"," ").Replace("\n"," ");if(message.Length>300)message=message.Substring(0,300);status("正常退出未确认："+message+" 窗口和托盘已保留，未强制退出或自动重试。");}}
  /// <summary>
  /// Bounds are saved only while the window is normal-sized and on screen, so Restore has a usable
  /// fallback.
  /// </summary>
  void Hide(){if(window.WindowState==FormWindowState.Normal&&OnScreen(window.Bounds))bounds=window.Bounds;window.Hide();window.ShowInTaskbar=false;}
  /// <summary>
  /// If the window is off screen, it moves to the saved bounds, or else it is centred on the
  /// primary working area and clipped to it. For example, a 1200x900 window on a 1024x768 area
  /// becomes 1024x768 at the area's corner.
  /// </summary>
  internal bool Restore(){if(disposed||window.IsDisposed||flow.ExitConfirmed)return false;window.ShowInTaskbar=true;window.Show();window.WindowState=FormWindowState.Normal;if(!OnScreen(window.Bounds)){if(OnScreen(bounds))window.Bounds=bounds;else{var a=Screen.PrimaryScreen.WorkingArea;int width=Math.Min(window.Width,a.Width),height=Math.Min(window.Height,a.Height);window.Bounds=new Rectangle(a.Left+Math.Max(0,(a.Width-width)/2),a.Top+Math.Max(0,(a.Height-height)/2),width,height);}}
   window.Activate();return window.Visible&&window.WindowState!=FormWindowState.Minimized&&OnScreen(window.Bounds);}
  bool RestoreSafely(){try{if(Restore())return true;}catch{}status("原窗口恢复未确认，请使用托盘重试；未新建窗口或修改连接。");return false;}
  /// <summary>
  /// At least 160x80 pixels must be visible on some screen's working area.
  /// </summary>
  static bool OnScreen(Rectangle rectangle){foreach(var screen in Screen.AllScreens){var visible=Rectangle.Intersect(rectangle,screen.WorkingArea);if(visible.Width>=160&&visible.Height>=80)return true;}return false;}
  /// <summary>
  /// Only one pipe server instance exists at a time, and a new one is created after each client. It
  /// replies 1 only if restore succeeded. After a failure it waits 250 ms so errors do not spin.
  /// </summary>
  async void Listen(){while(!disposed){bool failed=false;try{using(pipe=new NamedPipeServerStream(pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,256,256,ClientInstance.UserSecurity())){await pipe.WaitForConnectionAsync();if(await ClientInstance.ReadShow(pipe,1500)&&RestoreSafely()){pipe.WriteByte(1);pipe.Flush();}}}catch{if(!disposed)failed=true;}finally{pipe=null;}if(failed)await Task.Delay(250);}}
  /// <summary>
  /// Disposing the pipe ends a pending WaitForConnectionAsync. Repeated calls return early.
  /// </summary>
  public void Dispose(){if(disposed)return;disposed=true;if(pipe!=null)pipe.Dispose();tray.Visible=false;tray.Dispose();menu.Dispose();}
 }
}
