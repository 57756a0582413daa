using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using X509Parser = Org.BouncyCastle.X509.X509CertificateParser;
using X509Generator = Org.BouncyCastle.X509.X509V3CertificateGenerator;

/// <summary>
/// The server's self-signed certificate, kept as remote.pfx in the data folder. It names this PC's
/// addresses, and is made anew when one of them is missing from it or it is about to run out.
/// </summary>
static class Tls
{
	public static X509Certificate2 LoadOrCreate(string dataDir, List<IPAddress> candidates)
	{
		string path = Path.Combine(dataDir, "remote.pfx");
		if (File.Exists(path))
		{
			try
			{
				var c = new X509Certificate2(File.ReadAllBytes(path), "", X509KeyStorageFlags.Exportable);
				if (c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(30) && NamesAll(c, candidates)) return c;
			}
			catch (Exception e) { Util.Log("the kept certificate could not be read (" + e.GetType().Name + ")"); }
		}
		byte[] pfx = Create(candidates);
		Directory.CreateDirectory(dataDir);
		File.WriteAllBytes(path, pfx);
		Util.Log("made a certificate for " + candidates.Count + " address(es)");
		return new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
	}

	static bool NamesAll(X509Certificate2 c, List<IPAddress> candidates)
	{
		var named = new List<string>();
		var alt = new X509Parser().ReadCertificate(c.RawData).GetSubjectAlternativeNames();
		if (alt != null) foreach (var n in alt) if ((int)n[0] == GeneralName.IPAddress) named.Add(n[1].ToString());
		return candidates.TrueForAll(a => named.Contains(a.ToString()));
	}

	static byte[] Create(List<IPAddress> candidates)
	{
		var random = new SecureRandom();
		var keys = new RsaKeyPairGenerator();
		keys.Init(new KeyGenerationParameters(random, 2048));
		AsymmetricCipherKeyPair kp = keys.GenerateKeyPair();
		var name = new X509Name("CN=SlyPilot phone remote");
		var g = new X509Generator();
		g.SetSerialNumber(new BigInteger(1, Util.Random(16)));
		g.SetIssuerDN(name);
		g.SetSubjectDN(name);
		// 397 days: phones refuse server certificates that last longer.
		g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
		g.SetNotAfter(DateTime.UtcNow.AddDays(397));
		g.SetPublicKey(kp.Public);
		g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
		g.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
		if (candidates.Count > 0)
		{
			var names = new GeneralName[candidates.Count];
			for (int i = 0; i < names.Length; i++) names[i] = new GeneralName(GeneralName.IPAddress, candidates[i].ToString());
			g.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(names));
		}
		var cert = g.Generate(new Asn1SignatureFactory("SHA256WITHRSA", kp.Private, random));
		var store = new Pkcs12StoreBuilder().Build();
		store.SetKeyEntry("remote", new AsymmetricKeyEntry(kp.Private), new[] { new X509CertificateEntry(cert) });
		using (var ms = new MemoryStream()) { store.Save(ms, new char[0], random); return ms.ToArray(); }
	}
}
