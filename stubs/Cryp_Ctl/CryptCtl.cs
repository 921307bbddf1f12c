// Stand-in for the USB tax key's COM control (Cryp_Ctl.CryptCtl), which needs the key and its
// Windows driver. One key: PIN 88888888, an RSA key pair (key.pem) and a certificate whose
// subject is the taxpayer's number 91330100MA2STUB01X. Ten wrong PINs in a row lock it.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Cryp_Ctl
{
    public class CryptCtl
    {
        private const string pin = "88888888";
        private const string taxNo = "91330100MA2STUB01X";
        private const int errWrongPin = 0x0A000024;
        private const int errLocked = 0x0A000025;
        private const int errNotOpened = 0x0A000030;

        private static readonly RSA key = LoadKey();
        private static readonly X509Certificate2 certificate = new CertificateRequest("CN=" + taxNo, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2099, 12, 31, 0, 0, 0, TimeSpan.Zero));
        private static int triesLeft = 10;

        private bool opened;

        public int ErrCode { get; private set; }

        public string ErrMsg { get; private set; } = string.Empty;

        public string strResult { get; private set; } = string.Empty;

        private static RSA LoadKey()
        {
            using (var reader = new StreamReader(typeof(CryptCtl).Assembly.GetManifestResourceStream("Cryp_Ctl.key.pem")))
            {
                RSA rsa = RSA.Create();
                rsa.ImportFromPem(reader.ReadToEnd());
                return rsa;
            }
        }

        private void Answer(int code, string message, string result = "")
        {
            ErrCode = code;
            ErrMsg = message;
            strResult = result;
        }

        private bool RequireOpened()
        {
            if (!opened)
            {
                Answer(errNotOpened, "加密设备未打开");
            }
            return opened;
        }

        public int IsDeviceOpened()
        {
            return opened ? 1 : 0;
        }

        public void OpenDeviceEx(string userPin)
        {
            if (triesLeft == 0)
            {
                Answer(errLocked, "打开加密设备时验证用户口令失败，设备已锁定");
            }
            else if (userPin != pin)
            {
                triesLeft--;
                Answer(errWrongPin, "打开加密设备时验证用户口令失败，剩余重试次数：" + triesLeft);
            }
            else
            {
                triesLeft = 10;
                opened = true;
                Answer(0, string.Empty);
            }
        }

        public void CloseDevice()
        {
            opened = false;
            Answer(0, string.Empty);
        }

        /// <summary>
        /// The hello names the key: its certificate (DER) in hex. Reading the certificate needs no PIN.
        /// </summary>
        public void ClientHello(int flag)
        {
            Answer(0, string.Empty, Convert.ToHexString(certificate.RawData));
        }

        /// <summary>
        /// Answers the server's packet with the key's SHA1withRSA signature of it, in hex.
        /// </summary>
        public void ClientAuth(string serverPacket)
        {
            if (RequireOpened())
            {
                Answer(0, string.Empty, Convert.ToHexString(key.SignData(Encoding.UTF8.GetBytes(serverPacket), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)));
            }
        }

        /// <summary>
        /// The real control shows its own PIN dialog; this key has none, so an opened key keeps its PIN.
        /// </summary>
        public void ChangePinEx()
        {
            if (RequireOpened())
            {
                Answer(0, string.Empty);
            }
        }

        /// <summary>
        /// The base64 SHA1withRSA signature of the data.
        /// </summary>
        public void SignData(string data, int length, string algorithm, string signTime, int flag)
        {
            if (RequireOpened())
            {
                Answer(0, string.Empty, Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)));
            }
        }
    }
}
