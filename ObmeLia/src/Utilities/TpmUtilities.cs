using System;
using System.Buffers;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using Tpm2Lib;

namespace ObmeLia.Utilities
{
    public class TpmUtilities
    {
        // Turn a Tpm2Lib TpmPublic public key into an ECDsa key object (System.Security.Cryptography.ECDsa)
        public static ECDsa ExportTpmEcdsaPublicKeyAsCng(TpmPublic publicKey)
        {
            // The casts assume an ECC key and throw InvalidCastException for any other key type.
            var eccParms = (EccParms)publicKey.parameters;
            var eccPoint = (EccPoint)publicKey.unique;

            return ECDsa.Create(new ECParameters()
            {
                Curve = GetEccCurve(eccParms.curveID),
                Q = new ECPoint()
                {
                    X = eccPoint.x,
                    Y = eccPoint.y,
                }
            });
        }

        /// <summary>
        /// Builds a SubjectPublicKeyInfo: SEQUENCE { AlgorithmIdentifier, BIT STRING of the
        /// uncompressed point }.
        /// </summary>
        public static byte[] ExportCngPublicKeyAsAsn1Der(ECDsa key)
        {
            var ecParameters = key.ExportParameters(false);
            ecParameters.Validate();

            var writer = new AsnWriter(AsnEncodingRules.DER);
            writer.PushSequence();
            WriteAlgorithmIdentifier(ecParameters, writer);
            WriteUncompressedPublicKey(ecParameters, writer);
            writer.PopSequence();

            return writer.Encode();
        }

        /// <summary>
        /// Base64 with line breaks of 76 characters; the \r is removed so the output uses \n line
        /// endings only.
        /// </summary>
        public static string ExportDerKeyAsPem(byte[] der, string header = "PUBLIC KEY")
        {
            string pemHeader = "-----BEGIN " + header + "-----";
            string pemFooter = "-----END " + header + "-----";
            string pemBase64 = Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks);
            pemBase64 = pemBase64.Replace("\r", "");
            return pemHeader + "\n" + pemBase64 + "\n" + pemFooter;
        }

        // Turn a Tpm2Lib SignatureEcdsa signature into ASN.1 DER format used by OpenSSL (https://tools.ietf.org/html/rfc3279#section-2.2.3).
        // Suitable for OpenSSL validation.
        public static byte[] ExportSignatureAsAsn1Der(SignatureEcdsa signature)
        {
            return ConvertToAsn1Der(signature.signatureR, signature.signatureS);
        }

        public static byte[] ExportByteArraySignatureAsAsn1Der(byte[] signatureR, byte[] signatureS)
        {
            return ConvertToAsn1Der(signatureR, signatureS);
        }

        /// <summary>
        /// Makes an unsigned big-endian value a valid DER INTEGER. A top bit of 1, e.g. 0x80..,
        /// gets a 0x00 prefix so it stays positive; each needless leading 0x00, e.g. 00 7F.., is
        /// dropped. At most one byte is added.
        /// </summary>
        public static byte[] GetSignatureWithCorrectPadding(byte[] originalSignature)
        {
            if (originalSignature == null || originalSignature.Length == 0)
            {
                return originalSignature;
            }

            if (IsBitSet(originalSignature[0], 7))
            {
                var newSignature = new byte[originalSignature.Length + 1];
                Array.Copy(originalSignature, 0, newSignature, 1, originalSignature.Length); // Add 0 to pad
                return newSignature;
            }
            else if (originalSignature.Length > 1 && originalSignature[0] == 0 && !IsBitSet(originalSignature[1], 7))
            {
                var newSignature = new byte[originalSignature.Length - 1]; // Remove leading 0 as it is not needed for unsigned integers
                Array.Copy(originalSignature, 1, newSignature, 0, newSignature.Length);
                return GetSignatureWithCorrectPadding(newSignature);
            }

            return originalSignature;
        }

        private static readonly Dictionary<EccCurve, ECCurve> EccCurves =
            new Dictionary<EccCurve, ECCurve>
            {
                { EccCurve.NistP256, ECCurve.CreateFromFriendlyName("nistP256") },
                { EccCurve.NistP384, ECCurve.CreateFromFriendlyName("nistP384") },
                { EccCurve.NistP521, ECCurve.CreateFromFriendlyName("nistP521") },
            };

        /// <summary>
        /// For an unmapped curve ID this returns a default ECCurve, which fails later when the key
        /// is created.
        /// </summary>
        private static ECCurve GetEccCurve(EccCurve curveID)
        {
            EccCurves.TryGetValue(curveID, out ECCurve curve);
            return curve;
        }

        private static void WriteAlgorithmIdentifier(ECParameters ecParameters, AsnWriter writer)
        {
            writer.PushSequence();

            // algorithm - OID is id-ecPublicKey
            writer.WriteObjectIdentifier("1.2.840.10045.2.1");

            // parameters
            WriteEcParameters(ecParameters, writer);

            writer.PopSequence();
        }

        private static void WriteEcParameters(ECParameters ecParameters, AsnWriter writer)
        {
            // ECC unnamed curves not currently supported
            if (ecParameters.Curve.IsNamed)
            {
                // https://msdn.microsoft.com/en-us/library/dn911475%28v=vs.110%29.aspx
                // [oid.Value] will be null when the key was imported from a CNG key.
                var oid = ecParameters.Curve.Oid;

                if (string.IsNullOrEmpty(oid.Value))
                {
                    oid = Oid.FromFriendlyName(oid.FriendlyName, OidGroup.All);
                }

                writer.WriteObjectIdentifier(oid.Value);
                return;
            }

            throw new Exception("Unsupported ECC curve");
        }

        private static void WriteUncompressedPublicKey(ECParameters ecParameters, AsnWriter writer)
        {
            var unusedBitCount = 0;
            // Uncompressed point layout: 0x04 || X || Y. For P-256 that is 1 + 32 + 32 = 65 bytes.
            var rentLength = ecParameters.Q.X.Length * 2 + 1;
            // Rent may return a larger array, so only the first rentLength bytes are written out.
            byte[] rentArray = ArrayPool<byte>.Shared.Rent(rentLength);

            rentArray[0] = 0x04;
            ecParameters.Q.X.AsSpan().CopyTo(rentArray.AsSpan(1));
            ecParameters.Q.Y.AsSpan().CopyTo(rentArray.AsSpan(1 + ecParameters.Q.X.Length));

            writer.WriteBitString(rentArray.AsSpan(0, rentLength), unusedBitCount);
        }

        private static bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }

        // Code adapted from https://stackoverflow.com/questions/47674402/ecdsa-sign-a-hash-with-tpm-2-0-using-tpm2-lib
        // Based on https://tools.ietf.org/html/rfc3279#section-2.2.3
        // Note that SignatureEcdsa class can't be easily used - its setters are not public.

        // From:
        // SignatureECDSA ::= SEQUENCE {
        //   r INTEGER,
        //   s INTEGER
        // }
        // To:
        // ECDSA-Sig-Value ::= SEQUENCE {
        //   r INTEGER,
        //   s INTEGER
        // }
        private static byte[] ConvertToAsn1Der(byte[] signatureR, byte[] signatureS)
        {
            // WriteInteger reads the bytes as two's complement, hence the padding step applied to
            // R and S.
            var writer = new AsnWriter(AsnEncodingRules.DER); // DER is always used with X509

            writer.PushSequence();
            writer.WriteInteger(GetSignatureWithCorrectPadding(signatureR));
            writer.WriteInteger(GetSignatureWithCorrectPadding(signatureS));
            writer.PopSequence();

            return writer.Encode();
        }
    }
}
