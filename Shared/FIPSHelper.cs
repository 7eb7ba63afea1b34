using System.Security.Cryptography;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// FIPS mode follows the system policy that allows only FIPS-validated algorithms.
	/// </summary>
	public sealed class FIPSHelper : IFipsHelper
	{
		public bool IsFipsEnabled(SftpServerSettings settings)
		{
			return CryptoConfig.AllowOnlyFipsAlgorithms;
		}
	}
}
