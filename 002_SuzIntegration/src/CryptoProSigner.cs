/*
 * Finds certificates in the Windows personal store and signs UTF-8 text with them through the
 * native CryptSignMessage call, returning the signed message as Base64. Lookup searches the
 * current-user store first and the local-machine store second. Signing first checks for a private
 * key and picks a digest OID from the certificate's public key OID. It then builds the native
 * parameter block in pinned and unmanaged memory and calls CryptSignMessage twice, once for the
 * output size and once to fill the buffer.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SuzIntegration;

/// <summary>
/// Подпись данных через CryptoAPI/КриптоПро.
/// </summary>
public static class CryptoProSigner
{
    /// <summary>
    /// SetLastError lets ThrowCryptoApiError read the native error code, and Ansi matches the
    /// single-byte OID string in CryptAlgorithmIdentifier. Passing null for pbSignedBlob asks only
    /// for the required size in pcbSignedBlob.
    /// </summary>
    [DllImport("Crypt32.dll", EntryPoint = "CryptSignMessage", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool CryptSignMessage(
        ref CryptSignMessagePara pSignPara,
        bool fDetachedSignature,
        int cToBeSigned,
        nint[] rgpbToBeSigned,
        int[] rgcbToBeSigned,
        byte[]? pbSignedBlob,
        ref int pcbSignedBlob);

    private const uint X509_ASN_ENCODING = 0x00000001;
    private const uint PKCS_7_ASN_ENCODING = 0x00010000;

    /// <summary>Ищет сертификат в хранилище "Личное" по отпечатку.</summary>
    public static X509Certificate2 FindCertificate(string thumbprint)
    {
        // A null thumbprint is treated as empty, and spaces are stripped so a value copied with
        // spaced byte groups still matches; the comparison below ignores case anyway.
        thumbprint = (thumbprint ?? "").Replace(" ", "").ToUpperInvariant();
        // The first match wins, so a certificate present in both stores is returned from
        // CurrentUser. The returned certificate belongs to the caller to dispose.
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            foreach (var cert in store.Certificates)
            {
                if (cert.Thumbprint != null &&
                    cert.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                    return cert;
            }
        }
        throw new SuzException($"Сертификат с отпечатком {thumbprint} не найден в хранилище Личное (ни в CurrentUser, ни в LocalMachine).");
    }

    /// <summary>
    /// ГОСТ-сертификаты из хранилища "Личное":
    /// ГОСТ Р 34.10-2001 (1.2.643.2.2.19), 2012-256 (1.2.643.7.1.1.1.1) и -512
    /// (1.2.643.7.1.1.1.2).
    /// </summary>
    public static List<X509Certificate2> ListGostCertificates()
    {
        var result = new List<X509Certificate2>();
        // Holds thumbprints already added, so a certificate installed in both stores appears once,
        // as its CurrentUser copy.
        var seen = new HashSet<string>();

        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            foreach (var cert in store.Certificates)
            {
                // Only the public key algorithm OID decides; a certificate without one gets an
                // empty string and is left out.
                string keyOid = cert.PublicKey?.Oid?.Value ?? "";
                bool isGost = keyOid == "1.2.643.2.2.19"
                    || keyOid == "1.2.643.7.1.1.1.1"
                    || keyOid == "1.2.643.7.1.1.1.2";
                if (isGost
                    && cert.Thumbprint != null && seen.Add(cert.Thumbprint))
                    result.Add(cert);
            }
        }
        return result;
    }

    /// <summary>Подписывает строку УТФ-8 и возвращает Base64 подписи в формате Крипто-Про.</summary>
    public static string SignDataBase64(string data, string thumbprint)
    {
        // This overload looks the certificate up itself, so it owns it and disposes it after
        // signing.
        using var cert = FindCertificate(thumbprint);
        return SignDataBase64(data, cert);
    }

    /// <summary>Подписывает строку УТФ-8 выбранным пользователем сертификатом и
    /// возвращает Base64 подписи в формате Крипто-Про.</summary>
    public static string SignDataBase64(string data, X509Certificate2 cert)
    {
        if (cert == null)
            throw new SuzException("Сертификат для подписи не выбран.");
        if (!cert.HasPrivateKey)
            throw new SuzException("У выбранного сертификата нет доступного закрытого ключа. Проверьте токен и установку сертификата в хранилище Windows.");

        return SignDataBase64WithCryptoApi(data, cert);
    }

    private static string SignDataBase64WithCryptoApi(string data, X509Certificate2 cert)
    {
        byte[] content = Encoding.UTF8.GetBytes(data ?? "");
        GCHandle contentHandle = default;
        nint certArray = IntPtr.Zero;
        try
        {
            // Pinning keeps the garbage collector from moving the content while native code reads
            // it through the raw address.
            contentHandle = GCHandle.Alloc(content, GCHandleType.Pinned);
            // Native memory for a one-element array of certificate context pointers, so the
            // signing certificate is embedded in the message (cMsgCert = 1).
            certArray = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(certArray, cert.Handle);

            var signPara = new CryptSignMessagePara
            {
                cbSize = Marshal.SizeOf<CryptSignMessagePara>(),
                dwMsgEncodingType = X509_ASN_ENCODING | PKCS_7_ASN_ENCODING,
                pSigningCert = cert.Handle,
                HashAlgorithm = new CryptAlgorithmIdentifier
                {
                    pszObjId = GetDigestOid(cert),
                    Parameters = default
                },
                cMsgCert = 1,
                rgpMsgCert = certArray
            };

            var toBeSigned = new nint[] { contentHandle.AddrOfPinnedObject() };
            var toBeSignedSizes = new[] { content.Length };
            int signedSize = 0;

            // The first call passes no buffer and only sets signedSize; false for
            // fDetachedSignature makes the content part of the signed message.
            if (!CryptSignMessage(ref signPara, false, 1, toBeSigned, toBeSignedSizes, null, ref signedSize))
                ThrowCryptoApiError();

            var signed = new byte[signedSize];
            // The second call may report a smaller final size, so only signedSize bytes are
            // encoded below.
            if (!CryptSignMessage(ref signPara, false, 1, toBeSigned, toBeSignedSizes, signed, ref signedSize))
                ThrowCryptoApiError();

            return Convert.ToBase64String(signed, 0, signedSize);
        }
        finally
        {
            if (contentHandle.IsAllocated)
                contentHandle.Free();
            if (certArray != IntPtr.Zero)
                Marshal.FreeHGlobal(certArray);
        }
    }

    private static string GetDigestOid(X509Certificate2 cert)
    {
        string keyOid = cert.PublicKey?.Oid?.Value ?? "";
        // Each of the three key OIDs accepted by ListGostCertificates maps to one fixed digest
        // OID; any other key stops signing before native code is called.
        return keyOid switch
        {
            "1.2.643.2.2.19" => "1.2.643.2.2.9",
            "1.2.643.7.1.1.1.1" => "1.2.643.7.1.1.2.2",
            "1.2.643.7.1.1.1.2" => "1.2.643.7.1.1.2.3",
            _ => throw new SuzException("Выбранный сертификат не похож на ГОСТ-сертификат КЭП. OID ключа: " + keyOid)
        };
    }

    private static void ThrowCryptoApiError()
    {
        // Must run right after the failed call, before other interop could overwrite the last
        // error.
        int error = Marshal.GetLastWin32Error();
        throw new SuzException("Ошибка КриптоПро/CryptoAPI при создании подписи: " + new Win32Exception(error).Message);
    }

    private struct CryptAlgorithmIdentifier
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszObjId;
        public CryptoApiBlob Parameters;
    }

    /// <summary>
    /// Field order and pointer-sized fields follow the native parameter block that CryptSignMessage
    /// reads; fields left at zero mean no hash auxiliary info, CRLs, attributes or flags.
    /// </summary>
    private struct CryptSignMessagePara
    {
        public int cbSize;
        public uint dwMsgEncodingType;
        public nint pSigningCert;
        public CryptAlgorithmIdentifier HashAlgorithm;
        public nint pvHashAuxInfo;
        public uint cMsgCert;
        public nint rgpMsgCert;
        public uint cMsgCrl;
        public nint rgpMsgCrl;
        public uint cAuthAttr;
        public nint rgAuthAttr;
        public uint cUnauthAttr;
        public nint rgUnauthAttr;
        public uint dwFlags;
        public uint dwInnerContentType;
    }

    private struct CryptoApiBlob
    {
        public int cbData;
        public nint pbData;
    }
}
