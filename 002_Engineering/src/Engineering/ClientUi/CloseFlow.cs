/*
 * Coordinates how a client window closes. CloseFlow turns the user's close choice into hiding,
 * doing nothing, or an awaited exit attempt, and it closes the window only after that attempt
 * returns true. UnsavedCloseGuard compares a fresh snapshot string with the one taken at
 * construction to decide whether to prompt before closing. ClientDialogs builds the modal forms
 * that return those choices.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.ClientUi {
    internal sealed class CloseFlow {
        private readonly Func<bool> blocked; private readonly Action hide, close; private readonly Func<Task<bool>> exit;
        internal bool RequestPending { get; private set; } internal bool ExitConfirmed { get; private set; }
        internal CloseFlow(Func<bool>blocked,Action hide,Action close,Func<Task<bool>>exit){this.blocked=blocked;this.hide=hide;this.close=close;this.exit=exit;}
        internal async Task Request(CloseChoice choice) {
            // Any request that arrives while an exit attempt is pending, or after an exit has been
            // confirmed, is dropped, so repeated clicks start no second attempt.
            if (RequestPending || ExitConfirmed || blocked() || choice==CloseChoice.Cancel) return;
            if (choice==CloseChoice.Hide) { hide(); return; }
            // The flag is set before awaiting so that a re-entrant call returns early. The finally
            // block clears it when exit() returns false or throws, which lets the user retry.
            RequestPending=true;
            try { if (await exit()) { ExitConfirmed=true; close(); } }
            finally { RequestPending=false; }
        }
    }
    internal sealed class UnsavedCloseGuard {
        private readonly Func<string> snapshot; private readonly Func<UnsavedChoice> choice; private readonly Action save; private readonly string original;
        /// <summary>
        /// The baseline snapshot is taken here, so Dirty means changed since construction and not
        /// since the last save.
        /// </summary>
        internal UnsavedCloseGuard(Func<string>snapshot,Func<UnsavedChoice>choice,Action save){this.snapshot=snapshot;this.choice=choice;this.save=save;original=snapshot();}
        internal bool Dirty { get { return snapshot()!=original; } }
        internal bool MayClose(bool pending, bool uncertain, bool committed) {
            // The checks run in order: committed always allows closing, and a pending save always
            // blocks it. A clean, certain state closes without prompting.
            if (committed) return true; if (pending) return false; if (!Dirty && !uncertain) return true;
            var decision=choice();
            if (decision==UnsavedChoice.Discard) return true;
            // Every choice except Discard returns false, so the window stays open even after
            // save(). Save runs only when the outcome is certain.
            if (decision==UnsavedChoice.Save && !uncertain) save(); return false;
        }
    }
    internal static class ClientDialogs {
        internal static CloseChoice Close(IWin32Window owner,string title,string exitHint) {
            // Result starts as Cancel, so closing the dialog from its title bar yields Cancel.
            // Because the flow is right-to-left, the first button added appears rightmost.
            using (var f=New(title)) { var text=new Label{Text="请选择关闭方式。收起后双击托盘图标可恢复原窗口。\r\n"+exitHint,Dock=DockStyle.Fill,Padding=new Padding(16),AutoSize=false}; var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=70,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(12)}; var result=CloseChoice.Cancel; Add(bar,"取消",()=>{result=CloseChoice.Cancel;f.Close();}); Add(bar,"直接退出",()=>{result=CloseChoice.Exit;f.Close();}); Add(bar,"收起到托盘",()=>{result=CloseChoice.Hide;f.Close();}); f.Controls.Add(text);f.Controls.Add(bar); f.ShowDialog(owner); return result; }
        }
        internal static UnsavedChoice Unsaved(IWin32Window owner,bool uncertain,bool collectedOnly) {
            // When the outcome is uncertain, no Save button is added, so only Cancel or Discard
            // can come back.
            using (var f=New("尚有未保存内容")) { var text=new Label{Text=uncertain?"本次保存结果未确认，禁止重复提交。请先核对主机记录。放弃并关闭只丢弃本机编辑，不撤回可能已送达的操作。":collectedOnly?"填写内容尚未提交。请返回当前编辑窗口，使用原有的确认提交操作；只有主机确认才算保存成功。":"当前修改尚未保存。保存失败或结果未确认时，编辑窗口会保留。",Dock=DockStyle.Fill,Padding=new Padding(16)}; var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=70,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(12)}; var result=UnsavedChoice.Cancel; Add(bar,"取消",()=>{result=UnsavedChoice.Cancel;f.Close();}); Add(bar,"放弃并关闭",()=>{result=UnsavedChoice.Discard;f.Close();}); if(!uncertain)Add(bar,collectedOnly?"返回编辑并提交":"保存并关闭",()=>{result=UnsavedChoice.Save;f.Close();}); f.Controls.Add(text);f.Controls.Add(bar); f.ShowDialog(owner); return result; }
        }
        private static Form New(string title){return new Form{Text=title,ClientSize=new System.Drawing.Size(560,210),Font=new System.Drawing.Font("Microsoft YaHei UI",10),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false};}
        private static void Add(FlowLayoutPanel panel,string text,Action action) { var b=new Button{Text=text,AutoSize=true,MinimumSize=new System.Drawing.Size(100,38)}; b.Click+=(s,e)=>action(); panel.Controls.Add(b); }
    }
}
