/*
 * Describes the byte layout of a recovered issuer certificate for Functions.ParseCertificate,
 * which reads the fields in declaration order, so the property order defines the offsets.
 * ParseCertificate reads only each attribute's length and dynamic flag. ValidateField checks the
 * header (0x6A), format (0x02) and trailer (0xBC) by the name "IssCertificate.<property>".
 */
namespace CommonLib.Support
{
    public class IssCertificate
    {
        [Field("Recovered Data Header", 1, "b", false)]
        public byte RecoveredDataHeader { get; set; }

        [Field("Certificate Format ", 1, "b", false)]
        public byte CertificateFormat { get; set; } // For Issuer = 0x02, for ICC = 0x04

        [Field("Issuer Identifier", 4, "cn8", false)]
        public byte[] IssuerIdentifier { get; set; } // 4 bytes

        [Field("Certificate Expiration Date", 2, "n4", false)]
        public byte[] CertificateExpirationDate { get; set; }

        [Field("Certificate Serial Number", 3, "b", false)]
        public byte[] CertificateSerialNumber { get; set; }

        [Field("Hash Algorithm Indicator", 1, "b", false)]
        public byte HashAlgorithmIndicator { get; set; } // 0x01 = SHA-1 and so on...


        [Field("Issuer Public Key Algorithm Indicator", 1, "b", false)]
        public byte IssuerPublicKeyAlgorithmIndicator { get; set; }

        [Field("Issuer Public Key Length", 1, "b", false)]
        public byte IssuerPublicKeyLength { get; set; }

        [Field("Issuer Public Key Exponent Length", 1, "b", false)]
        public byte IssuerPublicKeyExponentLength { get; set; }

        /// <summary>
        /// The Length of 36 is the sum of the eleven fixed fields (1+1+4+2+3+1+1+1+1+20+1). For a
        /// 128-byte input, this field therefore takes 92 bytes before its trailing 0xBB bytes are
        /// stripped.
        /// </summary>
        [Field("Issuer Public Key or Leftmost Digits of the Issuer Public Key ", 36, "b", true)]
        public byte[] IssuerPublicKey { get; set; }

        [Field("Hash Result", 20, "b", false)]
        public byte[] HashResult { get; set; }


        [Field("Recovered Data Trailer", 1, "b", false)]
        public byte RecoveredDataTrailer { get; set; }

    }
}
