/*
 * Checks the editor's text lookup against fixed key and language pairs, and checks that the
 * skin-editor configuration keeps a separate folder for each simulator value.
 */
using System;
using DashboardSimRacing;
using Xunit;

public class EditorSkinsTests
{
    /// <summary>
    /// The rows expect key and language case not to matter, a null, unknown or regional code such
    /// as "en-US" to give the Spanish text, and an unknown key to come back as itself.
    /// </summary>
    [Theory]
    [InlineData("DESHACER", "IT", "Annulla")]
    [InlineData("deshacer", "en", "Undo")]
    [InlineData("DESHACER", "es", "Deshacer")]
    [InlineData("DESHACER", null, "Deshacer")]
    [InlineData("DESHACER", "pt", "Deshacer")]
    [InlineData("DESHACER", "en-US", "Deshacer")]
    [InlineData("NUEVA_CLAVE", "en", "NUEVA_CLAVE")]
    [InlineData("NUEVA_CLAVE", "pt", "NUEVA_CLAVE")]
    [InlineData(null, "en", "")]
    public void TextFallsBackToSpanishThenToTheKey(string clave, string idioma, string esperado)
    {
        Assert.Equal(esperado, EditorSkinsIdiomas.T(clave, idioma));
    }

    [Fact]
    public void EachSimulatorKeepsItsOwnFolder()
    {
        var config = new ConfigEditorSkins();
        foreach (SimuladorEditor sim in Enum.GetValues(typeof(SimuladorEditor)))
            config.EstablecerRuta(sim, "C:/juegos/" + sim);
        foreach (SimuladorEditor sim in Enum.GetValues(typeof(SimuladorEditor)))
            Assert.Equal("C:/juegos/" + sim, config.ObtenerRuta(sim));
        // 99 lies outside the declared enum values, and the test expects an empty path back after
        // setting it.
        config.EstablecerRuta((SimuladorEditor)99, "x");
        Assert.Equal("", config.ObtenerRuta((SimuladorEditor)99));
    }
}
