/*
 * Classifies local query failure codes into those that leave the outcome unconfirmed and those
 * that also require suspension; ReadOnlyQueryException carries one such code.
 */
using System;
namespace Engineering.PersonalVpn { internal sealed class ReadOnlyQueryException : Exception { internal readonly string Code; internal ReadOnlyQueryException(string code):base(code){Code=code;} }
/// <summary>
/// Both checks are exact, case-sensitive string matches, so any other code (including empty) is
/// neither unconfirmed nor suspending. Cleanup-unconfirmed is the one code in both sets.
/// </summary>
internal static class LocalQueryFaultPolicy { internal static bool IsUnconfirmed(string code) { return code=="LOCAL_QUERY_TIMEOUT" || code=="LOCAL_QUERY_OUTPUT_LIMIT" || code=="LOCAL_QUERY_FAILED" || code=="LOCAL_QUERY_INVALID" || code=="LOCAL_QUERY_CLEANUP_UNCONFIRMED"; } internal static bool MustSuspend(string code){return code=="LOCAL_QUERY_CLEANUP_UNCONFIRMED";} } }
