// Does the native host's part: calls the CARTE_* exports in turn on the cards of LECTEURS_CPS.
// Arguments: holder code, attribute name, attribute value. Return codes print in hex.
using System;
using LecteurCarte;

/// <summary>
/// Uses the first listed reader, or an empty string when none is listed; serie starts null and is
/// filled by the presence check.
/// </summary>
class Program {
	static void Main(string[] args) {
		long code = Entree.CARTE_Init("exemple");
		Console.WriteLine("CARTE_Init: {0:X}", code);
		if (code != 0)
			return;

		Entree.InfoLecteur[] lecteurs = null;
		int nombre = 0;
		code = Entree.CARTE_ListeLecteurs(ref lecteurs, ref nombre);
		Console.WriteLine("CARTE_ListeLecteurs: {0:X}, {1} lecteur(s)", code, nombre);
		foreach (Entree.InfoLecteur lecteur in lecteurs)
			Console.WriteLine("  " + lecteur.NomLecteur);

		string ressource = nombre > 0 ? lecteurs[0].NomLecteur : "", serie = null;
		short etat = 0;
		code = Entree.CARTE_ControlePresenceCarteCPS(ressource, ref serie, ref etat);
		Console.WriteLine("CARTE_ControlePresenceCarteCPS: {0:X}, série {1}, état {2}", code, serie, etat);

		// All three command-line arguments are required: the holder code, then the name and value
		// of the single attribute put into the assertion.
		string codePorteur = args[0];
		Entree.T_Liste_Config attribut = new Entree.T_Liste_Config { name = args[1], value = args[2] };
		int longueur = 0;
		// The count 1 matches the single attribute passed; longueur comes back as the signed
		// assertion's length, used by the next call.
		code = Entree.CARTE_GenererAssertionSigneeCPS(ref ressource, ref codePorteur, 1, ref attribut, ref longueur, ref serie);
		Console.WriteLine("CARTE_GenererAssertionSigneeCPS: {0:X}, longueur {1}, série {2}", code, longueur, serie);

		string assertion = null;
		// Retrieves the assertion made by the previous call; the tests expect longueur to equal
		// its text length.
		code = Entree.CARTE_RecupererAssertionSigneeCPS(ref assertion, ref longueur, ref serie);
		Console.WriteLine("CARTE_RecupererAssertionSigneeCPS: {0:X}, longueur {1}", code, longueur);
		Console.WriteLine(assertion);

		Console.WriteLine("CARTE_Terminer: {0:X}", Entree.CARTE_Terminer());
	}
}
