// Stand-in for the VMS SDK's CryptoHelper (VideoOS.Platform.License): symmetric encryption of
// UTF-8 strings with the key and IV of its configuration XML (AES, or TripleDES with the IV's
// first 8 bytes), CBC with PKCS7 padding.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace VideoOS.Platform.License
{
    public enum EncryptionAlgorithm { Aes, Triplesec }

    public enum CompressionType { Default }

    public class CryptoHelper
    {
        readonly EncryptionAlgorithm _algorithm;
        readonly byte[] _key, _iv;

        public CryptoHelper(string configurationXml)
        {
            var e = XElement.Parse(configurationXml);
            _algorithm = (EncryptionAlgorithm)Enum.Parse(typeof(EncryptionAlgorithm), (string)e.Attribute("Algorithm"));
            _key = Convert.FromBase64String((string)e.Attribute("Key"));
            _iv = Convert.FromBase64String((string)e.Attribute("IV"));
        }

        public static string CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm algorithm, byte[] key, byte[] iv)
        {
            return CreateSymmetricAlgorithmConfigurationXml(algorithm, key, iv, CompressionType.Default);
        }

        /// <summary>Default compression stores the data as it is.</summary>
        public static string CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm algorithm, byte[] key, byte[] iv, CompressionType compression)
        {
            return new XElement("SymmetricAlgorithm", new XAttribute("Algorithm", algorithm), new XAttribute("Key", Convert.ToBase64String(key)),
                new XAttribute("IV", Convert.ToBase64String(iv)), new XAttribute("Compression", compression)).ToString();
        }

        SymmetricAlgorithm Create()
        {
            SymmetricAlgorithm alg = _algorithm == EncryptionAlgorithm.Aes ? (SymmetricAlgorithm)Aes.Create() : TripleDES.Create();
            alg.Key = _key;
            var iv = new byte[alg.BlockSize / 8];
            Array.Copy(_iv, iv, iv.Length);
            alg.IV = iv;
            return alg;
        }

        public byte[] EncryptStringData(string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            using (var alg = Create())
            using (var t = alg.CreateEncryptor())
                return t.TransformFinalBlock(bytes, 0, bytes.Length);
        }

        public string DecryptStringData(byte[] data)
        {
            using (var alg = Create())
            using (var t = alg.CreateDecryptor())
                return Encoding.UTF8.GetString(t.TransformFinalBlock(data, 0, data.Length));
        }
    }
}
