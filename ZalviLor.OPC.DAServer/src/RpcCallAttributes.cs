/*
 * A mutable record of what was learned about one incoming COM call. It holds where and when the
 * call was captured, the HRESULT from CoGetCallContext, the negotiated security settings, the
 * caller's identity as seen through impersonation, and error text for each step that failed. It
 * has no behavior, and every property keeps its default until set.
 */
using System;

namespace ZalviLor.OPC.DAServer
{
    internal sealed class RpcCallAttributes
    {
        public string Source { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public int CoGetCallContextHResult { get; set; }

        // 协商出的安全参数
        public bool HasServerSecurity { get; set; }
        public int AuthenticationService { get; set; }
        public int AuthorizationService { get; set; }
        public int AuthenticationLevel { get; set; }
        public int ImpersonationLevel { get; set; }
        public int Capabilities { get; set; }
        /// <summary>
        /// Holds the raw privileges pointer as given; this class does not manage its ownership or
        /// lifetime.
        /// </summary>
        public IntPtr PrivilegesPointer { get; set; }
        public string ServerPrincipalName { get; set; }

        // 模拟调用方得到的身份信息
        public bool ImpersonationAttempted { get; set; }
        public bool ImpersonationSucceeded { get; set; }
        public string ClientIdentityName { get; set; }
        public string ClientIdentityDisplayName { get; set; }
        public string ClientSid { get; set; }
        public string ClientHostCandidate { get; set; }
        public string ClientIpAddress { get; set; }

        public string SecurityQueryError { get; set; }
        public string IdentityQueryError { get; set; }
        public string RevertToSelfError { get; set; }
        public string FailureReason { get; set; }
    }
}
