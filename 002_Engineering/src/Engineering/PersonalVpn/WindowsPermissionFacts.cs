/*
 * Turns Windows permission failures into WindowsPermissionFact values: a stage, an evidence tag
 * and an optional native code, classified into an outcome. Each fact travels inside a
 * WindowsPermissionFailure exception. WindowsPermissionFacts wraps the owner-prompt launch and the
 * helper wait, and maps helper exceptions to facts. It also validates the helper's result
 * dictionary and its nested permission entry, throwing an unconfirmed-execution failure whenever
 * the shape or exit code does not match. WindowsPermissionProbe reads whether the process runs on
 * Windows with an administrator token. WindowsPermissionGuidance turns a fact into user text,
 * keeps the latest fact in static state, and repeats it in Recheck's report.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Security.Principal;

namespace Engineering.PersonalVpn {
// 仅构造经过来源与代码范围确认的授权事实；不把具体代码写成结论文案。
internal sealed class WindowsPermissionFact {
 internal readonly string Stage;
 internal readonly string Evidence;
 internal readonly int? NativeCode;
 internal readonly WindowsPermissionOutcome Outcome;
 internal WindowsPermissionFact(string stage,string evidence,int? nativeCode){
   Stage=stage;Evidence=evidence;NativeCode=nativeCode;
   // A win32 fact needs a code from 1 to 65535, or it is downgraded. For example,
   // ("helper_execute","win32",0) becomes native_unrecognized with no code, which Classify maps to
   // Failed.
   if(evidence=="win32" && (nativeCode==null || nativeCode.Value<1 || nativeCode.Value>65535)){Evidence="native_unrecognized";NativeCode=null;}
   Outcome=Classify(Stage,Evidence,NativeCode);
 }
 // 1223 专属于所有者启动阶段。
 private static WindowsPermissionOutcome Classify(string stage,string evidence,int? code){
    if(evidence=="administrator_required")return WindowsPermissionOutcome.Required;
    if(evidence=="platform_not_supported")return WindowsPermissionOutcome.Unsupported;
    // Any other non-win32 tag decides the outcome alone, so launch_failed, launch_result_missing,
    // execution_unconfirmed, legacy_service_failure and native_unrecognized all give Failed.
    if(evidence!="win32")return WindowsPermissionOutcome.Failed;
    // 1223 counts as OwnerCancelled only at owner_prompt. The same code at helper_execute falls
    // through to Failed.
    if(stage=="owner_prompt" && code==1223)return WindowsPermissionOutcome.OwnerCancelled;
    if(code==1260)return WindowsPermissionOutcome.PolicyBlocked;
    // Codes 50, 120 and 1150 give Unsupported and 740 gives Required. Every other code gives
    // Failed.
    if(code==50 || code==120 || code==1150)return WindowsPermissionOutcome.Unsupported;
    if(code==740)return WindowsPermissionOutcome.Required;
    return WindowsPermissionOutcome.Failed;
 }
 /// <summary>
 /// Uses the same keys Parse checks for, and adds nativeError only when a code survived the
 /// constructor.
 /// </summary>
 internal Dictionary<string,object> Payload(){
   var f=new Dictionary<string,object>{{"stage",Stage},{"evidence",Evidence}};
   if(NativeCode!=null)f["nativeError"]=NativeCode.Value;
   return f;
 }
 internal string ErrorCode{get{switch(Outcome){
   case WindowsPermissionOutcome.OwnerCancelled:return "WINDOWS_UAC_CANCELLED";
   case WindowsPermissionOutcome.PolicyBlocked:return "WINDOWS_POLICY_BLOCKED";
   case WindowsPermissionOutcome.Unsupported:return "WINDOWS_CAPABILITY_UNSUPPORTED";
   case WindowsPermissionOutcome.Required:return "WINDOWS_PERMISSION_REQUIRED";
   default:return "WINDOWS_PERMISSION_FAILED";}}}
 /// <summary>
 /// The exception's message is ErrorCode, so it names the outcome rather than the native code.
 /// </summary>
 internal WindowsPermissionFailure Error(){return new WindowsPermissionFailure(this);} 
}
internal sealed class WindowsPermissionFailure:Exception{
 internal readonly WindowsPermissionFact Fact;
 internal WindowsPermissionFailure(WindowsPermissionFact fact):base(fact.ErrorCode){Fact=fact;}
}
// 只在明确边界确认失败来源；未知异常默认保持未知结果。
internal static class WindowsPermissionFacts {
 // 仅所有者启动阶段确认过 1223；其他运行时异常不会误判为用户取消。
 internal static T OwnerPrompt<T>(Func<T> start) where T:class{
   // A null launch result counts as a failure, not a success. The WindowsPermissionFailure thrown
   // here is passed through unchanged by the rethrow clause below rather than rewrapped as
   // launch_failed.
   try{T value=start();if(value==null)throw new WindowsPermissionFact("owner_prompt","launch_result_missing",null).Error();return value;}
   catch(Win32Exception e){throw new WindowsPermissionFact("owner_prompt","win32",e.NativeErrorCode).Error();}
   catch(PlatformNotSupportedException){throw new WindowsPermissionFact("owner_prompt","platform_not_supported",null).Error();}
   catch(WindowsPermissionFailure){throw;}
   catch(Exception){throw new WindowsPermissionFact("owner_prompt","launch_failed",null).Error();}
 }
 // 与 VPN 自身写入的结构化错误分离；普通异常保持未知执行结果。
 internal static void WaitForHelper(Action wait){
   // Every exception from the wait becomes helper_result/execution_unconfirmed, which classifies
   // as Failed. That includes an existing WindowsPermissionFailure, whose fact is discarded.
   try{wait();}catch(Exception){throw new WindowsPermissionFact("helper_result","execution_unconfirmed",null).Error();}
 }
 internal static WindowsPermissionFact ExecutionFailure(Exception e){
   // Returns null for any exception type or VpnError code not listed, so callers can keep unknown
   // errors apart from permission facts.
   Win32Exception win=e as Win32Exception;if(win!=null)return new WindowsPermissionFact("helper_execute","win32",win.NativeErrorCode);
   if(e is PlatformNotSupportedException)return new WindowsPermissionFact("helper_execute","platform_not_supported",null);
   VpnError vpn=e as VpnError;if(vpn!=null){
     if(vpn.Code=="WINDOWS_PERMISSION_REQUIRED")return new WindowsPermissionFact("helper_execute","administrator_required",null);
     if(vpn.Code=="SERVICE_INSTALL_FAILED")return new WindowsPermissionFact("helper_execute","legacy_service_failure",null);
   }
   return null;
 }
 // 没有完成结果时只能保留为未知执行，不能当作成功、失败或策略结论。
 internal static WindowsPermissionFailure MissingResult(){
   return new WindowsPermissionFact("helper_result","execution_unconfirmed",null).Error();
 }
 /// <summary>
 /// Only boxed int values from 1 to 65535 pass. A long 5, a string "5", 0 or 65536 are rejected.
 /// </summary>
 private static bool Integer(object value,out int code){code=0;if(!(value is int))return false;code=(int)value;return code>=1 && code<=65535;}
 internal static WindowsPermissionFact Parse(object value,bool helperOnly){
   // The map must hold two or three keys, drawn only from stage, evidence and nativeError.
   var f=value as Dictionary<string,object>;if(f==null || f.Count<2 || f.Count>3)return null;
   foreach(string key in f.Keys)if(key!="stage" && key!="evidence" && key!="nativeError")return null;
   object rawStage,rawEvidence;if(!f.TryGetValue("stage",out rawStage) || !(rawStage is string) || !f.TryGetValue("evidence",out rawEvidence) || !(rawEvidence is string))return null;
   string stage=(string)rawStage,evidence=(string)rawEvidence;
   // helperOnly limits the stage to helper_execute, which CompleteResult uses for the helper's
   // permission entry.
   if(helperOnly?stage!="helper_execute":(stage!="owner_prompt" && stage!="helper_execute" && stage!="helper_result"))return null;
   if(evidence=="win32"){
     // win32 needs a valid nativeError and is refused at helper_result.
     object raw;int code;if(!f.TryGetValue("nativeError",out raw) || !Integer(raw,out code) || stage=="helper_result")return null;
     return new WindowsPermissionFact(stage,evidence,code);
   }
   // Non-win32 evidence must arrive without nativeError.
   if(f.ContainsKey("nativeError"))return null;
   // Each remaining tag is accepted only with the stages listed. For example,
   // administrator_required at owner_prompt returns null.
   if((evidence=="platform_not_supported"||evidence=="native_unrecognized") && stage!="helper_result")return new WindowsPermissionFact(stage,evidence,null);
   if(evidence=="administrator_required" && stage=="helper_execute")return new WindowsPermissionFact(stage,evidence,null);
   if(evidence=="legacy_service_failure" && stage=="helper_execute")return new WindowsPermissionFact(stage,evidence,null);
   if(evidence=="execution_unconfirmed" && stage=="helper_result")return new WindowsPermissionFact(stage,evidence,null);
   if((evidence=="launch_result_missing"||evidence=="launch_failed") && stage=="owner_prompt")return new WindowsPermissionFact(stage,evidence,null);
   return null;
 }
 // 解析具体文件退出码，避免退出码为零却没有写入结果文件时被当成成功。
 internal static void CompleteResult(int exitCode,Dictionary<string,object> result){
   // ok must be a bool, and the keys may only be ok, error and permission. Any other shape is
   // reported as unconfirmed execution.
   object raw;if(result==null || !result.TryGetValue("ok",out raw) || !(raw is bool))throw MissingResult();
   foreach(string key in result.Keys)if(key!="ok" && key!="error" && key!="permission")throw MissingResult();
   // Success needs exit code 0 and ok as the only key. For example, exit 0 with ok=false, or
   // ok=true plus an error key, throws MissingResult.
   if((bool)raw){if(exitCode!=0 || result.Count!=1)throw MissingResult();return;}
   if(exitCode!=1)throw MissingResult();
   // Failure needs exit code 1 and an error code of 1 to 64 uppercase letters or underscores, such
   // as SERVICE_INSTALL_FAILED. A lowercase or empty code is rejected.
   object rawCode;if(!result.TryGetValue("error",out rawCode) || !(rawCode is string) || !System.Text.RegularExpressions.Regex.IsMatch((string)rawCode,@"\A[A-Z_]{1,64}\z"))throw MissingResult();
   object rawPermission;
   // A permission entry takes precedence over the error code. If it parses as a helper_execute
   // fact, that fact's failure is thrown; otherwise the result counts as unconfirmed.
   if(result.TryGetValue("permission",out rawPermission)){var fact=Parse(rawPermission,true);if(fact==null)throw MissingResult();throw fact.Error();}
   // NETWORK_OPERATION_FAILED is turned into an unconfirmed result instead of being passed on as a
   // VpnError.
   if((string)rawCode=="NETWORK_OPERATION_FAILED")throw MissingResult();
   throw new VpnError((string)rawCode,null);
 }
 internal static WindowsPermissionFact ForError(Exception e){WindowsPermissionFailure f=e as WindowsPermissionFailure;return f==null?null:f.Fact;}
}
internal sealed class WindowsPermissionContext {
 internal readonly bool IsWindows;internal readonly bool CurrentTokenAdministrator;
 internal WindowsPermissionContext(bool windows,bool administrator){IsWindows=windows;CurrentTokenAdministrator=administrator;}
}
internal static class WindowsPermissionProbe {
 internal static WindowsPermissionContext ReadCurrent(){
   bool windows=Environment.OSVersion.Platform==PlatformID.Win32NT;
   if(!windows)return new WindowsPermissionContext(false,false);
   using(WindowsIdentity identity=WindowsIdentity.GetCurrent()){
     return new WindowsPermissionContext(true,new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator));
   }
 }
}
internal static class WindowsPermissionGuidance {
 /// <summary>
 /// Shared by every caller: Describe and Suspend set it, Recheck reads it, and nothing shown clears
 /// it.
 /// </summary>
 private static WindowsPermissionFact lastFact;
 internal static string Text(WindowsPermissionFact f){
   // Any stage other than owner_prompt and helper_execute gets the execution-result label. The
   // suffix lists a code only when present, so a 1260 fact at helper_execute ends with the
   // system-execution label and code 1260.
   string stage=f.Stage=="owner_prompt"?"Windows 授权":(f.Stage=="helper_execute"?"系统执行":"执行结果");
   string suffix="（阶段："+stage+(f.NativeCode==null?"":"；代码 "+f.NativeCode.Value)+"）";
   switch(f.Outcome){
     case WindowsPermissionOutcome.OwnerCancelled:return "你已取消本次 Windows 管理员授权（1223）。程序不会再次自动请求授权。需要继续时，请主动选择原来的连接或断开按钮，并由你本人决定是否允许。"+suffix;
     case WindowsPermissionOutcome.PolicyBlocked:return "Windows 返回已被组策略禁止（1260）。请联系本机管理员核对该应用的运行限制；程序不会修改或绕过策略。处理后可重新检测，再主动执行原操作。"+suffix;
     case WindowsPermissionOutcome.Unsupported:return "Windows 返回不支持本次系统操作。请管理员核对当前 Windows 与正式安装包是否兼容；程序不会替换驱动或新增服务。核对后可重新检测。"+suffix;
     case WindowsPermissionOutcome.Required:return "本次系统操作仍需要管理员授权。请使用当前客户端原来的连接或断开按钮，在 Windows 提示中由本人确认；程序不会代为授权。可先重新检测当前窗口权限。"+suffix;
     default:return "本次系统执行未完成，原因尚未确认；不能据此认定为策略禁止。请管理员核对当前安装包；按 Win+R，输入 services.msc，找到“工程协同个人 VPN”（服务名 EngineeringPersonalVPN），只查看现有状态。若找不到服务或无法读取状态，保留错误并由本机管理员核对安装；不要手动启动、停止、删除服务或放宽权限。随后返回本窗口点击“重新检测 Windows 权限”，再主动执行原操作；重新检测不能证明服务可用或 VPN 已连接。"+suffix;
   }
 }
 internal static string Describe(Exception e){WindowsPermissionFact f=WindowsPermissionFacts.ForError(e);if(f==null)return null;lastFact=f;return Text(f);}
 // 始终先停止重连和超时，再展示；不对超时条件做临时例外。
 internal static bool Suspend(Exception e,Action pauseIntentAndTimer,Action<string> show){
   // For non-permission errors this returns false without calling either callback, leaving the
   // caller to handle them.
   WindowsPermissionFact f=WindowsPermissionFacts.ForError(e);if(f==null)return false;lastFact=f;pauseIntentAndTimer();show(Text(f)+" 本次执行未确认网络是否变化；已暂停自动重试。需要退出时，请主动选择“断开并退出 VPN 账号”。");return true;
 }
 internal static string Recheck(Func<WindowsPermissionContext> read){
   WindowsPermissionContext context;
   // A throwing reader and a null context both give the not-completed message, with no earlier
   // result appended.
   try{context=read();if(context==null)throw new InvalidOperationException();}
   catch{return "重新检测未完成，未确认当前窗口权限；请管理员核对。未触发授权、连接或服务操作。";}
   if(!context.IsWindows)return "当前环境不支持 Windows 授权入口。请在受支持的 Windows 正式客户端上操作；未触发授权、连接或服务操作。";
   string access=context.CurrentTokenAdministrator?"当前窗口具有管理员令牌。":"当前窗口以普通权限运行；连接或断开时仍需本人处理 Windows 授权提示。";
   // The last recorded fact, if any, is appended so the earlier failure stays visible after a
   // recheck.
   return access+(lastFact==null?"":" 上次权限结果："+Text(lastFact))+" 本次仅重新检测窗口权限，不能证明策略已解除、服务可用或 VPN 已连接；未触发授权、连接或服务操作。";
 }
}
}
