// Stand-in for the wodSSHD COM server component's host key store: generates, saves (PEM) and
// loads the server's RSA, DSA and ECDSA keys with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace wodSSHDComLIB
{
	public class SSHKeys
	{
		private readonly Dictionary<SSHKeyTypes, AsymmetricCipherKeyPair> keys = new Dictionary<SSHKeyTypes, AsymmetricCipherKeyPair>();
		private readonly SecureRandom random = new SecureRandom();

		public void Generate(SSHKeyTypes type, int bits)
		{
			IAsymmetricCipherKeyPairGenerator generator;
			switch (type)
			{
				case SSHKeyTypes.SKT_RSA:
					generator = new RsaKeyPairGenerator();
					generator.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(65537), random, bits, 100));
					break;
				case SSHKeyTypes.SKT_DSA:
					var parameters = new DsaParametersGenerator(new Sha256Digest());
					parameters.Init(new DsaParameterGenerationParameters(bits, bits > 1024 ? 256 : 160, 80, random));
					generator = new DsaKeyPairGenerator();
					generator.Init(new DsaKeyGenerationParameters(random, parameters.GenerateParameters()));
					break;
				default:
					var curve = bits <= 256 ? SecObjectIdentifiers.SecP256r1 : bits <= 384 ? SecObjectIdentifiers.SecP384r1 : SecObjectIdentifiers.SecP521r1;
					generator = new ECKeyPairGenerator();
					generator.Init(new ECKeyGenerationParameters(curve, random));
					break;
			}
			keys[type] = generator.GenerateKeyPair();
		}

		public void Save(SSHKeyTypes type, string path)
		{
			if (!keys.TryGetValue(type, out var pair))
			{
				throw new InvalidOperationException("No " + type + " key to save.");
			}
			using (var writer = new StreamWriter(path))
			{
				new PemWriter(writer).WriteObject(pair);
			}
		}

		public void Load(string path)
		{
			using (var reader = new StreamReader(path))
			{
				var pair = new PemReader(reader).ReadObject() as AsymmetricCipherKeyPair
					?? throw new InvalidDataException("No private key in " + path + ".");
				keys[pair.Private is RsaKeyParameters ? SSHKeyTypes.SKT_RSA
					: pair.Private is DsaKeyParameters ? SSHKeyTypes.SKT_DSA : SSHKeyTypes.SKT_EC_DSA] = pair;
			}
		}

		/// <summary>Each key's type and SHA-256 fingerprint, as a client sees the host keys.</summary>
		public override string ToString()
		{
			return string.Join(",", keys.Select(k => k.Key + ":" + Convert.ToBase64String(DigestUtilities.CalculateDigest("SHA-256",
				SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(k.Value.Public).GetDerEncoded())).TrimEnd('=')));
		}
	}
}
