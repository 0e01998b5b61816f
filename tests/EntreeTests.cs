using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using LecteurCarte;
using Xunit;

// LECTEURS_CPS and Entree's factory are process-wide: these tests stay in one class, so none run in parallel.
public class EntreeTests : IDisposable {

	/// <summary>
	/// Reader name, serial field and holder code; the tests expect serial 3626123456789 from the
	/// field CPS-3626123456789+ G1.
	/// </summary>
	private const string CARTE = "Lecteur 0;CPS-3626123456789+ G1;1234";
	private readonly string fichier = Path.GetTempFileName();

	// Inserts the given cards in the stand-in readers and drops the cards read before.
	private void Cartes(params string[] lignes) {
		File.WriteAllLines(fichier, lignes);
		Environment.SetEnvironmentVariable("LECTEURS_CPS", fichier);
		// Without this the cards read earlier stay cached and the new file is ignored.
		Entree.CARTE_Terminer();
	}

	private long Generer(string code, ref int longueur, ref string serie) {
		string lecteur = "Lecteur 0";
		Entree.T_Liste_Config attribut = new Entree.T_Liste_Config { name = "profession", value = "medecin" };
		return Entree.CARTE_GenererAssertionSigneeCPS(ref lecteur, ref code, 1, ref attribut, ref longueur, ref serie);
	}

	public void Dispose() {
		Entree.CARTE_Terminer();
		Environment.SetEnvironmentVariable("LECTEURS_CPS", null);
		File.Delete(fichier);
	}

	[Fact]
	public void InitRepondAbsentSansFichier() {
		Cartes(CARTE);
		Assert.Equal(0, Entree.CARTE_Init("test"));
		// With the file gone and the cache cleared, the next Init has to read the file and fail.
		File.Delete(fichier);
		Entree.CARTE_Terminer();
		Assert.Equal(0xA000, Entree.CARTE_Init("test"));
	}

	[Fact]
	public void ListeLecteursDonneChaqueLecteur() {
		Cartes(CARTE, "Lecteur 1;CPS-3626999;0000");
		Entree.InfoLecteur[] lecteurs = null;
		int nombre = 0;
		Assert.Equal(0, Entree.CARTE_ListeLecteurs(ref lecteurs, ref nombre));
		Assert.Equal(2, nombre);
		Assert.Equal(new[] { "Lecteur 0", "Lecteur 1" }, Array.ConvertAll(lecteurs, l => l.NomLecteur));

		// An empty file still returns 0, with an empty array and a count of 0.
		Cartes();
		Assert.Equal(0, Entree.CARTE_ListeLecteurs(ref lecteurs, ref nombre));
		Assert.Empty(lecteurs);
		Assert.Equal(0, nombre);

		File.Delete(fichier);
		Entree.CARTE_Terminer();
		// 0xA132 is 41266, above the short maximum of 32767, so unchecked wraps it to -24270.
		Assert.Equal(unchecked((short)0xA132), Entree.CARTE_ListeLecteurs(ref lecteurs, ref nombre));
	}

	[Fact]
	public void ControlePresenceDonneLeNumeroDeSerie() {
		Cartes(CARTE);
		string serie = null;
		short etat = 0;
		Assert.Equal(0, Entree.CARTE_ControlePresenceCarteCPS("Lecteur 0", ref serie, ref etat));
		Assert.Equal("3626123456789", serie);
		Assert.Equal(1, etat);

		Cartes();
		Assert.Equal(0xA000, Entree.CARTE_ControlePresenceCarteCPS("Lecteur 0", ref serie, ref etat));
	}

	[Fact]
	public void GenererRefuseUnCodeFaux() {
		Cartes(CARTE);
		int longueur = 0;
		string serie = null;
		Assert.Equal(0, Generer("1234", ref longueur, ref serie));
		Assert.True(longueur > 0);
		Assert.Equal("3626123456789", serie);

		Assert.Equal(0xA002, Generer("9999", ref longueur, ref serie));
	}

	[Fact]
	public void RecupererDonneLAssertionSignee() {
		Cartes(CARTE);
		int longueur = 0;
		string serie = null, assertion = null;
		Assert.Equal(0, Generer("1234", ref longueur, ref serie));
		// Kept because the next call overwrites longueur through ref.
		int longueurGeneree = longueur;
		Assert.Equal(0, Entree.CARTE_RecupererAssertionSigneeCPS(ref assertion, ref longueur, ref serie));
		Assert.Equal(longueurGeneree, longueur);
		Assert.Equal(assertion.Length, longueur);
		Assert.Equal("3626123456789", serie);

		XmlDocument doc = new XmlDocument();
		doc.LoadXml(assertion);
		XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
		ns.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
		Assert.Equal("medecin", doc.SelectSingleNode("//saml:Attribute[@Name='profession']/saml:AttributeValue", ns).InnerText);
		SignedXml signe = new SignedXml(doc);
		signe.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
		Assert.True(signe.CheckSignature());
	}

	[Fact]
	public void TerminerRelitLeFichier() {
		Cartes(CARTE);
		Entree.InfoLecteur[] lecteurs = null;
		int nombre = 0;
		Entree.CARTE_ListeLecteurs(ref lecteurs, ref nombre);
		// Empties the file after the cards were cached; the count of 0 below holds only if
		// CARTE_Terminer makes the list be reread.
		File.WriteAllLines(fichier, new string[0]);
		Assert.Equal(0, Entree.CARTE_Terminer());
		Entree.CARTE_ListeLecteurs(ref lecteurs, ref nombre);
		Assert.Equal(0, nombre);
	}
}
