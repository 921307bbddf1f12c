/*
 * Wraps one shared CryptCtl instance behind static methods. Most operations open the device with
 * the stored PIN, make one control call and copy its strResult into a static field. Errors are
 * read back from ctl.ErrCode and ctl.ErrMsg, so ErrorCode and ErrorMsg reflect only the latest
 * control call. Callers set UserPin, and ServerPacket for MakeClientAuthCode, before calling.
 */
namespace FPDKLib {
	class FPDKCrypt {
		/// <summary>
		/// Shared by every method. Each control call overwrites its ErrCode and ErrMsg, so they
		/// must be read before the next call.
		/// </summary>
		static Cryp_Ctl.CryptCtl ctl = new Cryp_Ctl.CryptCtl();
		static string userPassword = string.Empty;
		static string _userPin = string.Empty;
		static string serverPacket = string.Empty;
		static string clientAuthCode = string.Empty;
		static string signCode = string.Empty;
		static string result = string.Empty;
		static string serverRandom = string.Empty;

		public static string UserPin {
			get { return _userPin; }
			set { _userPin = value; }
		}

		public static string ServerPacket {
			get { return serverPacket; }
			set { serverPacket = value; }
		}

		public static string ClientAuthCode {
			get { return clientAuthCode; }
		}

		public static string SignCode {
			get { return signCode; }
		}

		public static string Result {
			get { return result; }
		}

		public static string ErrorMsg {
			get { return ctl.ErrMsg; }
		}

		public static int ErrorCode {
			get { return ctl.ErrCode; }
		}

		static readonly string moduleName = "FPDKCrypt";

		/// <summary>
		/// Flags accepted where SignData takes its flag.
		/// </summary>
		public static class SignDataType {
			public const int SignDataType_Detached = 0x400000;
		}

		static void SetDeviceParam(string userPin) {
			Logger.Info("Enter SetDeviceParam", moduleName);
			// Closes any open session so that the next OpenDeviceEx starts with the new password.
			if(ctl.IsDeviceOpened() != 0) {
				Logger.Info("Invoke ctl.CloseDevice", moduleName);
				ctl.CloseDevice();
			}

			userPassword = userPin;
		}

		public static int OpenDevice(string userPin) {
			Logger.Info("Enter OpenDevice", moduleName);
			SetDeviceParam(userPin);
			if(ctl.IsDeviceOpened() != 0) {
				Logger.Info("Invoke ctl.CloseDevice", moduleName);
				ctl.CloseDevice();
			}

			Logger.Info("Invoke ctl.OpenDeviceEx", moduleName);
			ctl.OpenDeviceEx(userPassword);
			Logger.Info(string.Format("ErrorCode: {0} ErrorMessage: {1}", ctl.ErrCode, ctl.ErrMsg), moduleName);
			// An error code of 87 from the first attempt triggers one retry. The value returned is
			// whatever code the second attempt leaves.
			if(ctl.ErrCode == 87) {
				Logger.Info("Invoke ctl.OpenDeviceEx", moduleName);
				ctl.OpenDeviceEx(userPassword);
			}
			return ctl.ErrCode;
		}

		public static int MakeClientHello() {
			Logger.Info("Enter MakeClientHello", moduleName);
			Logger.Info("Invoke ctl.ClientHello", moduleName);
			// This does not open the device itself, so OpenDevice must have succeeded first, as it
			// does in MakeHello.
			ctl.ClientHello(0);
			Logger.Info(string.Format("ErrorCode: {0} ErrorMessage{1}", ctl.ErrCode, ctl.ErrMsg), moduleName);

			if(ctl.ErrCode != 0) {
				return ctl.ErrCode;
			}

			result = ctl.strResult;
			return ctl.ErrCode;
		}

		public static int MakeClientAuthCode() {
			Logger.Info("Enter MakeClientAuthCode", moduleName);
			// Reopens the device with the PIN set through UserPin, closing any session left open
			// by MakeClientHello.
			int rv = OpenDevice(_userPin);
			Logger.Info(string.Format("ErrorCode: {0} ErrorMessage: {1}", ctl.ErrCode, ctl.ErrMsg), moduleName);
			if(rv != 0) return rv;

			Logger.Info("Invoke ctl.ClientAuth", moduleName);
			ctl.ClientAuth(serverPacket);
			Logger.Info(string.Format("ErrorCode: {0} ErrorMessage: {1}", ctl.ErrCode, ctl.ErrMsg), moduleName);
			if(ctl.ErrCode != 0) return ctl.ErrCode;

			clientAuthCode = ctl.strResult;
			ctl.CloseDevice();
			return ctl.ErrCode;
		}

		public static int? ChangePin() {
			Logger.Info("Enter ChangePin", moduleName);
			int rv = OpenDevice(_userPin);
			// Null separates a failure to open the device from a ChangePinEx error code, which is
			// returned after the device is closed.
			if(rv != 0) return null;

			ctl.ChangePinEx();
			rv = ctl.ErrCode;
			ctl.CloseDevice();
			return rv;
		}

		public static int SignData(string data, string signTime, int flag = 0) {
			Logger.Info("Enter SignData", moduleName);
			int rv = OpenDevice(_userPin);
			if(rv != 0) return rv;

			// The length passed is the character count of data. The algorithm is fixed, and flag
			// is passed through unchanged, for example 0 or SignDataType_Detached.
			ctl.SignData(data, data.Length, "SHA1withRSA", signTime, flag);
			if(ctl.ErrCode != 0) {
				return ctl.ErrCode;
			}
			else {
				signCode = ctl.strResult;
				Logger.Info("signCode=" + signCode, moduleName);
				ctl.CloseDevice();
				return ctl.ErrCode;
			}
		}
	}
}
