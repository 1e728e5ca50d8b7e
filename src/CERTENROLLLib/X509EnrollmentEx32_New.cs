/*
 * Declares the Windows certificate enrollment COM interfaces the program calls, as embedded
 * interop types matched to the system's CertEnroll classes by their GUIDs. The usual path runs
 * through them in order: create a private key, initialize a PKCS #10 request from it, set its
 * subject and add key-usage extensions, let the enrollment object produce the encoded request, and
 * later install the issued response. Each member carries its DispId so calls reach the matching
 * COM method, and strings cross the boundary as BSTRs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	[ComImport, Guid("728ab346-217d-11da-b2a4-000e7bbb2b09"), TypeIdentifier]
	public interface IX509Enrollment
	{
		/// <summary>
		/// Must run before CreateRequest, since the enrollment object encodes the request it
		/// receives here.
		/// </summary>
		[DispId(1610743810)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void InitializeFromRequest([In][MarshalAs(UnmanagedType.Interface)] IX509CertificateRequest pRequest);

		/// <summary>
		/// Returns the encoded request, Base64 by default, ready to send to a certification
		/// authority.
		/// </summary>
		[DispId(1610743811)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string CreateRequest([In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64);

		/// <summary>
		/// Installs the issued certificate from strResponse and pairs it with the pending request's
		/// private key; Restrictions relaxes the checks made before installing.
		/// </summary>
		[DispId(1610743813)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void InstallResponse([In] InstallResponseRestrictionFlags Restrictions, [In][MarshalAs(UnmanagedType.BStr)] string strResponse, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strPassword);
	}
	[ComImport, Guid("728AB342-217D-11DA-B2A4-000E7BBB2B09"), TypeIdentifier]
	public interface IX509CertificateRequestPkcs10 : IX509CertificateRequest
	{
		/// <summary>
		/// Binds the request to a private key that has already been created; strTemplateName may
		/// name a certificate template.
		/// </summary>
		[DispId(1610809345)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void InitializeFromPrivateKey([In] X509CertificateEnrollmentContext Context, [In][MarshalAs(UnmanagedType.Interface)] IX509PrivateKey pPrivateKey, [In][MarshalAs(UnmanagedType.BStr)] string strTemplateName);

		/// <summary>
		/// Assign a distinguished name prepared with IX500DistinguishedName.Encode before the
		/// request is created.
		/// </summary>
		[DispId(1610809357)]
		CX500DistinguishedName Subject
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		//
		// Summary:
		//     Provides the extensions associated with the certificate request. These extensions
		//     are intended to appear on the certificate. Corresponds to the pX509Extensions
		//     parameter. Value type: CERTENROLLLib.CX509Extensions. Client: Read-only.
		[DispId(1610809366)]
		CX509Extensions X509Extensions
		{
			// Read-only, so extensions are added to the returned collection rather than assigned.
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809366)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
	[ComImport, Guid("728AB30F-217D-11DA-B2A4-000E7BBB2B09"), TypeIdentifier]
	public interface IX509ExtensionKeyUsage : IX509Extension
	{
		/// <summary>
		/// UsageFlags combines key-usage bits, such as digital signature and key encipherment, into
		/// one extension.
		/// </summary>
		[DispId(1610809344)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void InitializeEncode([In] X509KeyUsageFlags UsageFlags);
	}
	[ComImport, Guid("728AB310-217D-11DA-B2A4-000E7BBB2B09"), TypeIdentifier]
	public interface IX509ExtensionEnhancedKeyUsage : IX509Extension
	{
		/// <summary>
		/// Takes the collection of object identifiers listing the enhanced key usages, such as
		/// client authentication.
		/// </summary>
		[DispId(1610809344)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void InitializeEncode([In][MarshalAs(UnmanagedType.Interface)] CObjectIds pValue);
	}
	[ComImport, Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09"), TypeIdentifier]
	public interface IX500DistinguishedName
	{
		/// <summary>
		/// strName is a string distinguished name such as "CN=Name, O=Org"; NameFlags selects how
		/// it is parsed.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743809)]
		void Encode([In][MarshalAs(UnmanagedType.BStr)] string strName, [In] X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE);
	}
	[ComImport, Guid("728AB30C-217D-11DA-B2A4-000E7BBB2B09"), TypeIdentifier]
	public interface IX509PrivateKey
	{
		/// <summary>
		/// Creates the key from the properties set beforehand, so Length, ProviderName,
		/// ExportPolicy and the others must be set first.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743809)]
		void Create();

		/// <summary>
		/// Removes the key and its container from the provider.
		/// </summary>
		[DispId(1610743811)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Delete();

		/// <summary>
		/// Returns the public half, whose encoded form is read through IX509PublicKey.
		/// </summary>
		[DispId(1610743815)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		CX509PublicKey ExportPublicKey();

		[DispId(1610743816)]
		string ContainerName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743816)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743816)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(1610743822)]
		CCspInformations CspInformations
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743822)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743822)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		[DispId(1610743826)]
		string ProviderName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743826)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743826)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(1610743828)]
		X509ProviderType ProviderType
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743828)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743828)]
			[param: In]
			set;
		}

		[DispId(1610743834)]
		X509KeySpec KeySpec
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743834)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743834)]
			[param: In]
			set;
		}

		/// <summary>
		/// Key size in bits; it takes effect only if set before Create.
		/// </summary>
		[DispId(1610743836)]
		int Length
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743836)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743836)]
			[param: In]
			set;
		}

		/// <summary>
		/// Whether and how the private key may be exported after it is created.
		/// </summary>
		[DispId(1610743838)]
		X509PrivateKeyExportFlags ExportPolicy
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743838)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743838)]
			[param: In]
			set;
		}

		[DispId(1610743840)]
		X509PrivateKeyUsageFlags KeyUsage
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743840)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743840)]
			[param: In]
			set;
		}

		/// <summary>
		/// True places the key in the machine store, false in the current user's store.
		/// </summary>
		[DispId(1610743844)]
		bool MachineContext
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743844)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743844)]
			[param: In]
			set;
		}
	}
	[ComImport, Guid("728AB30B-217D-11DA-B2A4-000E7BBB2B09"), TypeIdentifier]
	public interface IX509PublicKey
	{
		/// <summary>
		/// Named EncodedKey in COM but exposed in C# as an indexer, so
		/// key[EncodingType.XCN_CRYPT_STRING_BASE64] returns the Base64 key.
		/// </summary>
		[IndexerName("EncodedKey")]
		[DispId(1610743812)]
		string this[[In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64]
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743812)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}
	/// <summary>
	/// The values are powers of two and can be OR-ed together, e.g. AllowNoOutstandingRequest |
	/// AllowUntrustedRoot gives 5.
	/// </summary>
	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.InstallResponseRestrictionFlags")]
	public enum InstallResponseRestrictionFlags
	{
			/// <summary>
			/// Zero applies every check, including that a matching request is still outstanding.
			/// </summary>
			AllowNone = 0,
			AllowNoOutstandingRequest = 1,
			AllowUntrustedCertificate = 2,
			AllowUntrustedRoot = 4
	}
}
