using System;

namespace Security.WinTrust
{
	/// <summary>
	/// A DWORD value that specifies which actions to take.
	/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
	/// </summary>
	[Flags]
	internal enum WinTrustDataProvFlags : uint
	{
		/// <summary>
		/// Flag values are ORed into WINTRUST_DATA's dwProvFlags.
		/// </summary>
		UseIe4TrustFlag = 0x01,

		NoIe4ChainFlag = 0x02,

		NoPolicyUsageFlag = 0x04,

		/// <summary>
		/// The RevocationCheck flags choose how much of the chain is checked for revocation. Pick
		/// one.
		/// </summary>
		RevocationCheckNone = 0x10,

		RevocationCheckEndCert = 0x20,

		RevocationCheckChain = 0x40,

		RevocationCheckChainExcludeRoot = 0x80,

		SaferFlag = 0x100,

		HashOnlyFlag = 0x200,

		UseDefaultOsverCheck = 0x400,

		LifetimeSigningFlag = 0x800,

		CacheOnlyUrlRetrieval = 0x1000,

		DisableMD2andMD4 = 0x2000
	}

	/// <summary>
	/// The UI choice. This member can be one of the following values.
	/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
	/// </summary>
	internal enum WinTrustDataUIChoice : uint
	{
		/// <summary>
		/// Use this option when the user interface context is set to WTD_UICONTEXT_INSTALL.
		/// </summary>
		All = 1,

		/// <summary>
		/// No user interface.
		/// </summary>
		None = 2,

		/// <summary>
		/// Display only the end certificate errors in the user interface.
		/// Use this option when the user interface context is set to WTD_UICONTEXT_EXECUTE.
		/// </summary>
		NoBad = 3,

		/// <summary>
		/// Display conditional certificate status information in the user interface.
		///Use this option when the user interface context is set to WTD_UICONTEXT_EXECUTE.
		/// </summary>
		NoGood = 4
	}

	/// <summary>
	/// The certificate revocation check options. This member can be one of the following values.
	/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
	/// </summary>
	internal enum WinTrustDataRevocationChecks : uint
	{
		/// <summary>
		/// Verify the end certificate only to determine whether the certificate has been revoked.
		/// </summary>
		None = 0,

		/// <summary>
		/// Verify the entire chain to determine whether any of the certificates have been revoked.
		/// </summary>
		WholeChain = 1
	}

	/// <summary>
	/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
	/// </summary>
	internal enum WinTrustDataChoice : uint
	{
		/// <summary>
		/// The pFile member is used.
		/// </summary>
		File = 1,

		/// <summary>
		/// The pCatalog member is used.
		/// </summary>
		Catalog = 2,

		/// <summary>
		/// The pBlob member is used.
		/// </summary>
		Blob = 3,

		/// <summary>
		/// The pSgnr member is used.
		/// </summary>
		Signer = 4,

		/// <summary>
		/// The pCert member is used.
		/// </summary>
		//This value is only supported in Windows Vista and later.
		Certificate = 5
	}

	/// <summary>
	/// The state action. This member can be one of the following values.
	/// http://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
	/// </summary>
	internal enum WinTrustDataStateAction : uint
	{
		/// <summary>
		/// Ignore the hWVTStateData member.
		/// </summary>
		Ignore = 0,

		/// <summary>
		/// Allocate and initialize the structure referenced by hWVTStateData.
		/// </summary>
		Verify = 1, //	Allocates a state object and stores it in the hWVTStateData member of the WINTRUST_DATA structure.

		/// <summary>
		/// Clean up the structure referenced by hWVTStateData.
		/// </summary>
		Close = 2, // Frees the allocated state object referenced by the hWVTStateData member of the WINTRUST_DATA structure. At the end of the call, set the hWVTSTATEDATA member of your WINTRUST_DATA structure to NULL;

		/// <summary>
		/// AutoCache and AutoCacheFlush require Windows 7 or later, with hWVTStateData left null.
		/// </summary>
		AutoCache = 3, // The trust provider should cache the information using automatic caching. On Windows 7 or higher, set hWVTStateData to NULL.

		/// <summary>
		/// This flushes the cache built up by AutoCache calls.
		/// </summary>
		AutoCacheFlush = 4  // The trust provider should flush the cache using automatic caching. On Windows 7 or higher, set hWVTStateData to NULL.
	}

	/// <summary>
	/// The user interface context. This member can be one of the following values.
	/// http://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
	/// </summary>
	internal enum WinTrustDataUIContext : uint
	{
		/// <summary>
		/// Context is the action performed to execute the file.
		/// </summary>
		Execute = 0,

		/// <summary>
		/// Context is the action performed to install the file.
		/// </summary>
		Install = 1
	}

	/// <summary>
	/// This enum contains all the possible return values from  WinVerifyTrust calls
	/// http://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
	/// </summary>
	internal enum WinVerifyTrustResult : uint   // uint == DWORD
	{
		// ReSharper disable InconsistentNaming

		/// <summary>
		/// Success
		/// </summary>
		Success = 0,

		/// <summary>
		/// Could be TRUST_E_PROVIDER_UNKNOWN or CRYPT_E_FILE_ERROR
		/// </summary>
		ProviderUnknown = 0x800b0001,

		/// <summary>
		/// Trust verification action unkonwn
		/// </summary>
		ActionUnknown = 0x800b0002,

		/// <summary>
		/// Subject form unknown
		/// </summary>
		SubjectFormUnknown = 0x800b0003,

		/// <summary>
		/// Subject not trusted
		/// </summary>
		SubjectNotTrusted = 0x800b0004,

		/// <summary>
		/// File not signed
		/// </summary>
		FileNotSigned = 0x800B0100,

		/// <summary>
		/// Subject explicitly distrusted
		/// </summary>
		SubjectExplicitlyDistrusted = 0x800B0111,

		/// <summary>
		/// Signature present, but not válid
		/// </summary>
		SignatureOrFileCorrupt = 0x800b0108,

		/// <summary>
		/// Subject's certificate has expired
		/// </summary>
		SubjectCertExpired = 0x800B0101,

		/// <summary>
		/// REVOCATION=Check, but unobtainable
		/// </summary>
		SubjectCertificateRevoked = 0x800B010C,

		/// <summary>
		/// Untrusted Root CA
		/// </summary>
		UntrustedRoot = 0x800B0109,

		// ReSharper enable InconsistentNaming
	}
}
