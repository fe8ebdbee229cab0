/*
 * Checks that a license carries a valid RSA signature and has not expired. The constructor loads a
 * PEM public key through BouncyCastle into a .NET RSA instance. Verify serializes the License
 * object to JSON, checks the Base64 Key against its UTF-8 bytes using SHA-256 with PKCS#1 v1.5
 * padding, then compares ExpiredAt with local time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using DigitalWM.Login_1;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

public class LicenseVerifier
{
    private readonly RSA _rsa;

    public LicenseVerifier(string publicKeyPath)
    {
        if (!File.Exists(publicKeyPath))
        {
            throw new FileNotFoundException("公钥文件不存在", publicKeyPath);
        }

        string publicKeyPem = File.ReadAllText(publicKeyPath);
        _rsa = RSA.Create();

        // 读取PEM格式的公钥
        using (var stringReader = new StringReader(publicKeyPem))
        {
            var pemReader = new PemReader(stringReader);
            // The cast throws if the PEM holds anything other than RSA public key parameters.
            var rsaParams = (RsaKeyParameters)pemReader.ReadObject();

            var rsaKeyInfo = new RSAParameters
            {
                Modulus = rsaParams.Modulus.ToByteArrayUnsigned(),
                Exponent = rsaParams.Exponent.ToByteArrayUnsigned()
            };

            _rsa.ImportParameters(rsaKeyInfo);
        }
    }


    public bool Verify(LicenseData licenseData, bool showError = true)
    {
        try
        {
            // 验证授权文件的签名
            if (licenseData == null || licenseData.License == null)
            {
                throw new ArgumentException("授权文件内容无效");
            }

            if (string.IsNullOrEmpty(licenseData.Key))
            {
                throw new ArgumentException("签名数据为空");
            }

            // 序列化许可证数据用于验证
            string jsonLicense = JsonConvert.SerializeObject(licenseData.License);
            byte[] dataBytes = Encoding.UTF8.GetBytes(jsonLicense);

            // 解码签名
            byte[] signatureBytes = Convert.FromBase64String(licenseData.Key);

            // 验证签名
            bool isValid = _rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // 检查许可证是否过期
            return isValid && IsNotExpired(licenseData.License);
        }
        catch (Exception ex)
        {
            // Passing false suppresses the dialog, but the result is still false.
            if (showError) {
                MessageBox.Show($"验证许可证失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }
    }

    private bool IsNotExpired(License license)
    {
        // Parsing follows the current culture. An unparseable date throws, which Verify catches. A
        // license whose ExpiredAt equals the current time already counts as expired.
        DateTime expiredAt = DateTime.Parse(license.ExpiredAt);
        return DateTime.Now < expiredAt;
    }


}
