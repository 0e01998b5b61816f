// Stand-in for the assertion library of the card's maker, which cannot be had here: only the
// members that Entree calls. The card reader is a text file named by the environment variable
// LECTEURS_CPS, one inserted card a line: "reader name;serial number;holder code".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace TLSi_AssertionLibrary {
	public class AssertionFactory {

		private const string SAML = "urn:oasis:names:tc:SAML:2.0:assertion";

		private static List<Cps> cpsList;

		private readonly Cps cps;
		private readonly string codePorteur;
		private string assertion;

		/// <summary>
		/// The cards in the readers, read from the LECTEURS_CPS file on first use and kept until
		/// terminate(). An unset variable or a missing file throws: no reader.
		/// </summary>
		public static List<Cps> CpsList {
			get {
				if (cpsList == null)
					cpsList = File.ReadAllLines(Environment.GetEnvironmentVariable("LECTEURS_CPS"))
						.Where(ligne => ligne.Trim() != "")
						.Select(ligne => new Cps(ligne.Split(';')))
						.ToList();
				return cpsList;
			}
		}

		/// <summary>The stand-in reader holds no Vitale card.</summary>
		public static List<CarteVitale> VitaleList {
			get { return new List<CarteVitale>(); }
		}

		public static void terminate() {
			if (cpsList != null)
				foreach (Cps cps in cpsList)
					cps.Cle.Dispose();
			cpsList = null;
		}

		public AssertionFactory(Cps cps, CarteVitale vitale, string codePorteur) {
			this.cps = cps;
			this.codePorteur = codePorteur;
		}

		public string SerialNumber {
			get { return cps.NumeroSerie; }
		}

		public SamlAttributeStatement AttributeStatementPS { get; set; }

		/// <summary>
		/// The assertion signed by the card's key, built on the first read and kept, so that each
		/// read gives the same text. A wrong holder code throws MICA_ERR_CODE_FAUX.
		/// </summary>
		public string AssertionPS {
			get {
				if (assertion == null)
					assertion = Signer();
				return assertion;
			}
		}

		private string Signer() {
			if (codePorteur != cps.CodePorteur)
				throw new AssertionException("MICA_ERR_CODE_FAUX");

			XmlDocument doc = new XmlDocument();
			XmlElement racine = doc.CreateElement("saml", "Assertion", SAML);
			string id = "_" + Guid.NewGuid().ToString("N");
			racine.SetAttribute("ID", id);
			racine.SetAttribute("Version", "2.0");
			racine.SetAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
			doc.AppendChild(racine);

			XmlElement issuer = doc.CreateElement("saml", "Issuer", SAML);
			issuer.InnerText = cps.NumeroSerie;
			racine.AppendChild(issuer);

			XmlElement statement = doc.CreateElement("saml", "AttributeStatement", SAML);
			foreach (SamlAttribute attribut in AttributeStatementPS.Attributes) {
				XmlElement element = doc.CreateElement("saml", "Attribute", SAML);
				element.SetAttribute("Name", attribut.Name);
				XmlElement valeur = doc.CreateElement("saml", "AttributeValue", SAML);
				valeur.InnerText = attribut.Value;
				element.AppendChild(valeur);
				statement.AppendChild(element);
			}
			racine.AppendChild(statement);

			// Enveloped signature by the card's key, placed after the Issuer as SAML 2.0 orders it.
			SignedXml signe = new SignedXml(doc) { SigningKey = cps.Cle };
			signe.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			Reference reference = new Reference("#" + id);
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signe.AddReference(reference);
			signe.KeyInfo = new KeyInfo();
			signe.KeyInfo.AddClause(new RSAKeyValue(cps.Cle));
			signe.ComputeSignature();
			racine.InsertAfter(doc.ImportNode(signe.GetXml(), true), issuer);
			return doc.OuterXml;
		}
	}

	/// <summary>A card in a reader, with its own signing key made when it is read.</summary>
	public class Cps {
		public string Lecteur { get; }
		internal string NumeroSerie { get; }
		internal string CodePorteur { get; }
		internal RSA Cle { get; } = RSA.Create(2048);

		internal Cps(string[] champs) {
			Lecteur = champs[0];
			NumeroSerie = champs[1];
			CodePorteur = champs[2];
		}
	}

	public class CarteVitale {
	}

	public class SamlAttribute {
		public string Name { get; }
		public string Value { get; }

		public SamlAttribute(string name, string value) {
			Name = name;
			Value = value;
		}
	}

	public class SamlAttributeStatement {
		public List<SamlAttribute> Attributes { get; }

		public SamlAttributeStatement(List<SamlAttribute> attributes) {
			Attributes = attributes;
		}
	}

	public class AssertionException : Exception {
		public readonly string erreur;

		public AssertionException(string erreur) : base(erreur) {
			this.erreur = erreur;
		}
	}
}
