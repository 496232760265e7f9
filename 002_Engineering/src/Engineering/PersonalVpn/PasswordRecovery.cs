/*
 * Checks a VPN password-recovery form, then performs the recovery through injected storage, tunnel
 * and network callbacks. Execute marks any stored profile for logout before stopping the tunnel,
 * and clears it only after a plain success reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Engineering.PersonalVpn {
  internal static class PasswordRecovery {
    /// <summary>
    /// Returns the message for the first rule that fails, or null when every rule passes; a null
    /// username or code is matched as an empty string and so fails.
    /// </summary>
    internal static string Validate(string username, string code, string password, string repeated) {
      if (!System.Text.RegularExpressions.Regex.IsMatch(username ?? "", "^[a-z0-9._-]{3,64}$")) return "VPN 账号格式不正确。";
      if (!System.Text.RegularExpressions.Regex.IsMatch(code ?? "", "^[a-fA-F0-9]{32}$")) return "请输入管理员刚签发的完整恢复码（10 分钟内有效）。";
      if (password == null || password.Length < 12 || password.Length > 128) return "新的 VPN 密码须为 12 至 128 位，与业务密码分开设置。";
      if (password != repeated) return "两次新的 VPN 密码不一致。";
      return null;
    }
    internal static async Task Execute(string username, string code, string password, Func<Dictionary<string, object>> load, Action<Dictionary<string, object>> save, Action clear, Action pause, Func<Task> stop, Func<Dictionary<string, object>, Task<Dictionary<string, object>>> post) {
      Dictionary<string, object> original = load();
      // Recovery is refused when a stored profile belongs to a different account.
      if (original != null && !string.Equals(Protocol.Str(original, "username"), username, StringComparison.Ordinal)) throw new VpnError("LOCAL_OTHER_ACCOUNT", null);
      pause();
      // The flag is saved before the tunnel stops, so if the stop or the post throws, the stored
      // profile still carries logoutPending.
      if (original != null) { original["logoutPending"] = true; save(original); }
      await stop();
      Dictionary<string, object> response = await post(new Dictionary<string, object> { {"username", username}, {"code", code}, {"newPassword", password} });
      // A reply that includes a credential or refresh token is treated like a missing ok flag, and
      // both throw before clear runs.
      if (!Protocol.Flag(response, "ok") || response.ContainsKey("credential") || response.ContainsKey("refreshToken")) throw new VpnError("RECOVERY_RESULT_UNKNOWN", null);
      if (original != null) clear();
    }
  }
}
