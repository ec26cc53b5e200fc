/*
 * Reports whether the machine is joined to a domain by reading the local LSA DNS domain policy
 * through advapi32 P/Invoke. Current runs Read once and caches the result. Read opens the policy,
 * queries DNS domain information and marshals it into POLICY_DNS_DOMAIN_INFO. A non-null SID
 * counts as joined. A failing status, null buffer, null SID or any exception yields NotJoined, and
 * the finally block releases whatever was acquired.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace TorbeNor.Services;

// 机器加入域状态（AD GPO 部署时判定域 OU 下机器的依据）。
//
// LSA DNS 域策略（带 SID）是域加入的权威判定：加入域时写入，退域时清零。
public sealed record MachineDomain(
    bool Joined,
    string? NetBiosName,
    string? DnsName,
    string? Sid)
{
    public static readonly MachineDomain NotJoined = new(false, null, null, null);
}

// 进程内缓存：域加入状态在进程生命周期内不会变化（整机改域要重启）。
public static class DomainMembership
{
    private static MachineDomain? _cached;

    /// <summary>
    /// The cache is not locked, so concurrent first calls may each run Read, and the last
    /// assignment wins.
    /// </summary>
    public static MachineDomain Current => _cached ??= Read();

    // ---------- P/Invoke（advapi32 DNS 域策略）----------

    private const uint POLICY_VIEW_LOCAL_INFORMATION = 0x00000001;
    private const int PolicyDnsDomainInformation = 12;

    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    // Name / DnsDomainName / DnsForestName / DomainGuid / Sid（按 SDK 原样排布）
    [StructLayout(LayoutKind.Sequential)]
    private struct POLICY_DNS_DOMAIN_INFO
    {
        public LSA_UNICODE_STRING Name;
        public LSA_UNICODE_STRING DnsDomainName;
        public LSA_UNICODE_STRING DnsForestName;
        public Guid DomainGuid;
        public IntPtr Sid;
    }

    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern uint LsaOpenPolicy(
        IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes,
        uint desiredAccess, out IntPtr policyHandle);

    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern uint LsaQueryInformationPolicy(
        IntPtr policyHandle, int informationClass, out IntPtr buffer);

    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern uint LsaFreeMemory(IntPtr buffer);

    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern uint LsaClose(IntPtr handle);

    // ---------- 读取 ----------

    private static MachineDomain Read()
    {
        var policy = IntPtr.Zero;
        var info = IntPtr.Zero;
        try
        {
            // Only Length is set, to the struct's marshalled size; the remaining fields stay zero.
            var attrs = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf<LSA_OBJECT_ATTRIBUTES>() };
            // A zero system name targets the local machine, and any nonzero NTSTATUS is treated as
            // not joined.
            if (LsaOpenPolicy(IntPtr.Zero, ref attrs, POLICY_VIEW_LOCAL_INFORMATION, out policy) != 0)
                return MachineDomain.NotJoined;

            if (LsaQueryInformationPolicy(policy, PolicyDnsDomainInformation, out info) != 0 || info == IntPtr.Zero)
                return MachineDomain.NotJoined;

            var dns = Marshal.PtrToStructure<POLICY_DNS_DOMAIN_INFO>(info);
            // A null SID is the join test, so a result with names but no SID still counts as not
            // joined.
            if (dns.Sid == IntPtr.Zero)
                return MachineDomain.NotJoined;

            // The SID is turned into its string form here, while info is still valid, because the
            // finally block frees that buffer.
            var sid = new SecurityIdentifier(dns.Sid).Value;
            return new MachineDomain(
                Joined: true,
                NetBiosName: ReadUnicode(dns.Name),
                DnsName: ReadUnicode(dns.DnsDomainName),
                Sid: sid);
        }
        catch
        {
            return MachineDomain.NotJoined;
        }
        finally
        {
            if (info != IntPtr.Zero) LsaFreeMemory(info);
            if (policy != IntPtr.Zero) LsaClose(policy);
        }
    }

    private static string? ReadUnicode(LSA_UNICODE_STRING s)
    {
        if (s.Buffer == IntPtr.Zero || s.Length == 0) return null;
        // Length counts bytes and the buffer need not be null-terminated, so it is halved to
        // UTF-16 characters; a Length of 10 reads 5 characters.
        return Marshal.PtrToStringUni(s.Buffer, s.Length / 2);
    }
}
