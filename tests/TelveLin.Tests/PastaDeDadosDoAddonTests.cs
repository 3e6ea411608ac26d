/*
 * Tests that PastaDeDadosDoAddon.Caminho points inside the home folder without creating anything,
 * and that Preparar copies legacy assets into it. Only files the folder lacks are copied,
 * including ones in subfolders, and files already there are kept.
 */
using System;
using System.IO;
using IS.Testes;
using TelveLin;
using Xunit;

namespace TelveLin.Tests
{
    public class PastaDeDadosDoAddonTests
    {
        [Fact]
        public void Preparar_copia_da_pasta_antiga_so_o_que_falta()
        {
            using (var temporaria = new CasaTemporaria("telvelin-casa"))
            {
                string casa = temporaria.Caminho;
                string assets = Path.Combine(casa, "addin", "Assets");
                Directory.CreateDirectory(Path.Combine(assets, "Modelos"));
                File.WriteAllText(Path.Combine(assets, "config.json"), "antigo");
                File.WriteAllText(Path.Combine(assets, "Modelos", "caixa.json"), "modelo");
                string pasta = PastaDeDadosDoAddon.Caminho("Caixas");
                Assert.StartsWith(casa, pasta);
                // Caminho only computes the path; the folder does not exist yet.
                Assert.False(Directory.Exists(pasta));
                Directory.CreateDirectory(pasta);
                // The user's config already exists, so Preparar must not overwrite it with the old
                // copy.
                File.WriteAllText(Path.Combine(pasta, "config.json"), "do usuário");

                Assert.Equal(pasta, PastaDeDadosDoAddon.Preparar("Caixas", assets));

                Assert.Equal("do usuário", File.ReadAllText(Path.Combine(pasta, "config.json")));
                // The nested model file was missing, so it is copied along with its subfolder.
                Assert.Equal("modelo", File.ReadAllText(Path.Combine(pasta, "Modelos", "caixa.json")));
            }
        }
    }
}
