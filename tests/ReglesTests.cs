/*
 * Unit tests for two text helpers. traitement_description strips tags and symbols, falls back to
 * the given title when little text remains, and cuts at 600 characters with "...".
 * netoyer_reference trims and turns separators into dashes.
 */
using Xunit;

namespace ConsoleApp1.Tests
{
    public class ReglesTests
    {
        [Fact]
        public void traitement_description_retire_balises_et_symboles()
        {
            // The encoded &gt; disappears with the symbols, leaving a double space; a literal >
            // survives, as the next line shows.
            Assert.Equal("Sac  cuir", Program.traitement_description("<p>Sac &gt; <b>cuir</b> ✅ ➔</p>", "Titre"));
            Assert.Equal("Taille > 90 cuir", Program.traitement_description("Taille > 90 <b>cuir</b>", "Titre"));
        }

        [Fact]
        public void traitement_description_texte_court_donne_alternative()
        {
            Assert.Equal("SAC CUIR Noir", Program.traitement_description("<p> ✅ Ok</p>", "SAC CUIR Noir"));
        }

        [Fact]
        public void traitement_description_texte_long_coupe_a_600()
        {
            string texte = new string('a', 600) + "bbbb";
            Assert.Equal(new string('a', 600) + "...", Program.traitement_description(texte, "Titre"));
        }

        [Fact]
        public void netoyer_reference_remplace_les_separateurs()
        {
            Assert.Equal("A-B-C-D-E-F-G-H", Program.netoyer_reference(" A#B.C:D;E/F~G H "));
        }
    }
}
