/*
 * Declares managed mirrors of DNS Service Discovery interop types: result codes, option bits, the
 * record class and record types. It also declares two callback signatures, one for a failed
 * operation and one for an answered record query. Each enum carries a Guid, which gives it a fixed
 * identity when seen through COM. The delegate parameters are marked with how each argument is
 * marshalled across the interop boundary. Callers compare against these numbers directly, so every
 * value has to stay exactly as written.
 */
using System;
using System.Runtime.InteropServices;

namespace Bonjour
{
	/// <summary>
	/// Zero means success, and every failure is negative, counting down by one from -65537. A
	/// caller can therefore detect any error with a less-than-zero check.
	/// </summary>
	[Guid("3B0059E7-5297-4301-9AAB-1522F31EC8A7")]
	public enum DNSSDError
	{
		kDNSSDError_NoError = 0,
		kDNSSDError_Unknown = -65537,
		kDNSSDError_NoSuchName = -65538,
		kDNSSDError_NoMemory = -65539,
		kDNSSDError_BadParam = -65540,
		kDNSSDError_BadReference = -65541,
		kDNSSDError_BadState = -65542,
		kDNSSDError_BadFlags = -65543,
		kDNSSDError_Unsupported = -65544,
		kDNSSDError_NotInitialized = -65545,
		/// <summary>
		/// No member has the value -65546, so casting that number gives an unnamed enum value.
		/// </summary>
		kDNSSDError_AlreadyRegistered = -65547,
		kDNSSDError_NameConflict = -65548,
		kDNSSDError_Invalid = -65549,
		kDNSSDError_Firewall = -65550,
		kDNSSDError_Incompatible = -65551,
		kDNSSDError_BadInterfaceIndex = -65552,
		kDNSSDError_Refused = -65553,
		kDNSSDError_NoSuchRecord = -65554,
		kDNSSDError_NoAuth = -65555,
		kDNSSDError_NoSuchKey = -65556,
		kDNSSDError_NATTraversal = -65557,
		kDNSSDError_DoubleNAT = -65558,
		kDNSSDError_BadTime = -65559,
		kDNSSDError_BadSig = -65560,
		kDNSSDError_BadKey = -65561,
		kDNSSDError_Transient = -65562,
		kDNSSDError_ServiceNotRunning = -65563,
		kDNSSDError_NATPortMappingUnsupported = -65564,
		kDNSSDError_NATPortMappingDisabled = -65565,
		kDNSSDError_NoRouter = -65566,
		kDNSSDError_PollingMode = -65567
	}

	/// <summary>
	/// Each member is a distinct power of two (2 is unused), so several can be combined with
	/// bitwise OR. The enum lacks the Flags attribute, so ToString on a combination such as
	/// NoAutoRename | Shared (8 | 16 = 24) prints 24 rather than member names.
	/// </summary>
	[Guid("4085DD59-D0E1-4EFE-B6EE-DDBF7631B9C0")]
	public enum DNSSDFlags
	{
		/// <summary>
		/// Other bits may be set alongside MoreComing, so test it with (flags &amp;
		/// kDNSSDFlagsMoreComing) != 0 rather than with equality.
		/// </summary>
		kDNSSDFlagsMoreComing = 1,
		kDNSSDFlagsDefault = 4,
		kDNSSDFlagsNoAutoRename = 8,
		kDNSSDFlagsShared = 16,
		kDNSSDFlagsUnique = 32,
		kDNSSDFlagsBrowseDomains = 64,
		kDNSSDFlagsRegistrationDomains = 128,
		kDNSSDFlagsLongLivedQuery = 256,
		kDNSSDFlagsAllowRemoteQuery = 512,
		kDNSSDFlagsForceMulticast = 1024,
		kDNSSDFlagsForce = 2048,
		kDNSSDFlagsReturnIntermediates = 4096,
		kDNSSDFlagsNonBrowsable = 8192
	}

	/// <summary>
	/// Holds a single member, so any other class number cast to this enum has no name.
	/// </summary>
	[Guid("72BF3EC3-19BC-47E5-8D95-3B73FF37D893")]
	public enum DNSSDRRClass
	{
		kDNSSDClass_IN = 1
	}

	/// <summary>
	/// Each value is a numeric DNS resource record type code. The ranges 52-54, 56-98 and 104-248
	/// have no member, and ANY is 255.
	/// </summary>
	[Guid("08E362DF-5468-4C9A-AC66-FD4747B917BD")]
	public enum DNSSDRRType
	{
		kDNSSDType_A = 1,
		kDNSSDType_NS = 2,
		kDNSSDType_MD = 3,
		kDNSSDType_MF = 4,
		kDNSSDType_CNAME = 5,
		kDNSSDType_SOA = 6,
		kDNSSDType_MB = 7,
		kDNSSDType_MG = 8,
		kDNSSDType_MR = 9,
		kDNSSDType_NULL = 10,
		kDNSSDType_WKS = 11,
		kDNSSDType_PTR = 12,
		kDNSSDType_HINFO = 13,
		kDNSSDType_MINFO = 14,
		kDNSSDType_MX = 15,
		kDNSSDType_TXT = 16,
		kDNSSDType_RP = 17,
		kDNSSDType_AFSDB = 18,
		kDNSSDType_X25 = 19,
		kDNSSDType_ISDN = 20,
		kDNSSDType_RT = 21,
		kDNSSDType_NSAP = 22,
		kDNSSDType_NSAP_PTR = 23,
		kDNSSDType_SIG = 24,
		kDNSSDType_KEY = 25,
		kDNSSDType_PX = 26,
		kDNSSDType_GPOS = 27,
		kDNSSDType_AAAA = 28,
		kDNSSDType_LOC = 29,
		kDNSSDType_NXT = 30,
		kDNSSDType_EID = 31,
		kDNSSDType_NIMLOC = 32,
		kDNSSDType_SRV = 33,
		kDNSSDType_ATMA = 34,
		kDNSSDType_NAPTR = 35,
		kDNSSDType_KX = 36,
		kDNSSDType_CERT = 37,
		kDNSSDType_A6 = 38,
		kDNSSDType_DNAME = 39,
		kDNSSDType_SINK = 40,
		kDNSSDType_OPT = 41,
		kDNSSDType_APL = 42,
		kDNSSDType_DS = 43,
		kDNSSDType_SSHFP = 44,
		kDNSSDType_IPSECKEY = 45,
		kDNSSDType_RRSIG = 46,
		kDNSSDType_NSEC = 47,
		kDNSSDType_DNSKEY = 48,
		kDNSSDType_DHCID = 49,
		kDNSSDType_NSEC3 = 50,
		kDNSSDType_NSEC3PARAM = 51,
		kDNSSDType_HIP = 55,
		kDNSSDType_SPF = 99,
		kDNSSDType_UINFO = 100,
		kDNSSDType_UID = 101,
		kDNSSDType_GID = 102,
		kDNSSDType_UNSPEC = 103,
		kDNSSDType_TKEY = 249,
		kDNSSDType_TSIG = 250,
		kDNSSDType_IXFR = 251,
		kDNSSDType_AXFR = 252,
		kDNSSDType_MAILB = 253,
		kDNSSDType_MAILA = 254,
		kDNSSDType_ANY = 255
	}

	/// <summary>
	/// The service arrives as a COM interface pointer and the failure as one of the DNSSDError
	/// codes.
	/// </summary>
	public delegate void _IDNSSDEvents_OperationFailedEventHandler([In][MarshalAs(UnmanagedType.Interface)] DNSSDService service, [In] DNSSDError error);

	/// <summary>
	/// fullname is marshalled as a BSTR, and rdata as a VARIANT boxed into object, so a handler
	/// must inspect or cast it. ifIndex and ttl are unsigned 32-bit values.
	/// </summary>
	public delegate void _IDNSSDEvents_QueryRecordAnsweredEventHandler([In][MarshalAs(UnmanagedType.Interface)] DNSSDService service, [In] DNSSDFlags flags, [In] uint ifIndex, [In][MarshalAs(UnmanagedType.BStr)] string fullname, [In] DNSSDRRType rrtype, [In] DNSSDRRClass rrclass, [In][MarshalAs(UnmanagedType.Struct)] object rdata, [In] uint ttl);
}
