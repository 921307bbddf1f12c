/*
 * Runs a two-step client handshake through the static state of FPDKCrypt. MakeHello stores the
 * PIN, opens the device and builds the hello string. MakeAuth later turns a server packet into an
 * auth code, and it reopens the device with the PIN that MakeHello stored.
 */
namespace FPDKLib {
	using System;

	class AuthMaker {
		public static readonly string moduleName = "AuthMaker";

		public static Tuple<int, string> MakeHello(string userPin) {
			Logger.Info("Enter MakeHello", moduleName);
			FPDKCrypt.UserPin = userPin;
			Logger.Info("Invoke FPDKCrypt.OpenDevice", moduleName);
			int rv = FPDKCrypt.OpenDevice(userPin);
			if(rv != 0) {
				return new Tuple<int, string>(FPDKCrypt.ErrorCode, FPDKCrypt.ErrorMsg);
			}

			Logger.Info("Invoke FPDKCrypt.MakeClientHello", moduleName);
			rv = FPDKCrypt.MakeClientHello();
			if(rv != 0) {
				return new Tuple<int, string>(FPDKCrypt.ErrorCode, FPDKCrypt.ErrorMsg);
			}

			// Item1 is the error code. Item2 holds the hello string on success, or the error
			// message from the failing step.
			return new Tuple<int, string>(FPDKCrypt.ErrorCode, FPDKCrypt.Result);
		}

		public static string MakeAuth(string serverPacket) {
			Logger.Info("Enter MakeAuth", moduleName);
			FPDKCrypt.ServerPacket = serverPacket;
			Logger.Info("Invoke FPDKCrypt.MakeClientAuthCode", moduleName);
			int rv = FPDKCrypt.MakeClientAuthCode();

			return rv == 0 ? FPDKCrypt.ClientAuthCode : string.Empty;
		}
	}
}
