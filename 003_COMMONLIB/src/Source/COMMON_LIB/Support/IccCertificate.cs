/*
 * Describes the byte layout of a recovered ICC certificate for Functions.ParseCertificate, which
 * reads the fields in declaration order, so the property order defines the offsets.
 * ParseCertificate reads only each attribute's length and dynamic flag. ValidateField checks the
 * header (0x6A), format (0x04) and trailer (0xBC) by the name "IccCertificate.<property>".
 */
namespace CommonLib.Support
{

    public class IccCertificate
    {
        [Field("Recovered Data Header", 1, "b", false)]
        public byte RecoveredDataHeader { get; set; }

        [Field("Certificate Format", 1, "b", false)]
        public byte CertificateFormat { get; set; } // For Issuer = 0x02, for ICC = 0x04

        [Field("Application PAN", 10, "cn20", false)]
        public byte[] ApplicationPAN { get; set; } // 10 bytes

        [Field("Certificate Expiration Date", 2, "n4", false)]
        public byte[] CertificateExpirationDate { get; set; }

        [Field("Certificate Serial Number", 3, "b", false)]
        public byte[] CertificateSerialNumber { get; set; }

        [Field("Hash Algorithm Indicator", 1, "b", false)]
        public byte HashAlgorithmIndicator { get; set; } // 0x01 = SHA-1 and so on...


        [Field("ICC Public Key Algorithm Indicator", 1, "b", false)]
        public byte ICCPublicKeyAlgorithmIndicator { get; set; }

        [Field("ICC Public Key Length", 1, "b", false)]
        public byte ICCPublicKeyLength { get; set; }

        [Field("ICC Public Key Exponent Length", 1, "b", false)]
        public byte ICCPublicKeyExponentLength { get; set; }

        /// <summary>
        /// The Length of 42 is the sum of the eleven fixed fields (1+1+10+2+3+1+1+1+1+20+1). For a
        /// 128-byte input, this field therefore takes 86 bytes before its trailing 0xBB bytes are
        /// stripped.
        /// </summary>
        [Field("ICC Public Key or Leftmost Digits of the ICC Public Key", 42, "b", true)]
        public byte[] IccPublicKey { get; set; }

        [Field("Hash Result", 20, "b", false)]
        public byte[] HashResult { get; set; }


        [Field("Recovered Data Trailer", 1, "b", false)]
        public byte RecoveredDataTrailer { get; set; }

    }
}
