/*
 * Integration tests that drive CorelAutomationService against a live VGCore ApplicationClass. They
 * cover palette creation and editing persisted to an XML file, parsing CMYK strings into colours,
 * and selecting shapes by outline colour to sum their area and length in millimetres. A final test
 * covers reuse of a named layer. Each test instance gets its own temporary folder and application
 * object, and the folder is deleted in Dispose. Most tests call CreateDocument first, since the
 * service works on the active document.
 */
using System;
using System.IO;
using System.Linq;
using Corel.Interop.VGCore;
using TelveLin;
using Xunit;

namespace TelveLin.Tests
{
    public class CorelAutomationServiceTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance's folder name is
        /// unique.
        /// </summary>
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "telvelin-" + Guid.NewGuid().ToString("N"));
        private readonly ApplicationClass _app = new ApplicationClass();
        private readonly CorelAutomationService _servico;

        public CorelAutomationServiceTests()
        {
            Directory.CreateDirectory(_pasta);
            _servico = new CorelAutomationService(_app);
        }

        public void Dispose() => Directory.Delete(_pasta, true);

        [Fact]
        public void Paleta_criada_recebe_cores_renomeia_remove_e_fica_no_arquivo()
        {
            _app.CreateDocument();
            string arquivo = Path.Combine(_pasta, "Laser.xml");

            // Creation succeeds only when the file does not exist and a document is open; both
            // conditions are checked further down.
            Assert.True(_servico.CriarNovaPaleta(arquivo, "Laser"));
            Assert.Contains("Laser", _servico.BuscarPaletasDeCores());
            _servico.AdicionarCorNaPaleta("Laser", "0,100,100,0", "Corte");
            _servico.AdicionarCorNaPaleta("Laser", "100,0,0,0", "Gravação");
            // Renaming and removal are keyed by the components string, not by the colour name.
            _servico.RenomearCorNaPaleta("Laser", "0,100,100,0", "Corte fino");
            _servico.RemoverCorDaPaleta("Laser", "100,0,0,0");
            // MapColorToPalette returns the name of a matching palette entry; for "0,90,100,0",
            // which has no entry, it returns the components unchanged.
            Assert.Equal("Corte fino", _servico.MapColorToPalette("0,100,100,0", "Laser"));
            Assert.Equal("0,90,100,0", _servico.MapColorToPalette("0,90,100,0", "Laser"));

            // o arquivo existe: não cria de novo; sem documento aberto também não
            Assert.False(_servico.CriarNovaPaleta(arquivo, "Laser"));
            // This second application never creates a document, so CriarNovaPaleta must return
            // false for it.
            var outraApp = new ApplicationClass();
            var outroServico = new CorelAutomationService(outraApp);
            Assert.False(outroServico.CriarNovaPaleta(Path.Combine(_pasta, "Outra.xml"), "Outra"));

            // A fresh service reading the file must see only the renamed colour, which proves
            // rename and removal were written to disk.
            outroServico.OpenColorPalette(arquivo);
            var cor = Assert.Single(outroServico.BuscarCoresDaPaleta("Laser"));
            Assert.Equal(("0,100,100,0", "Corte fino"), (cor.Componentes, cor.Nome));
            // TornarPaletaPadrao returns an object for a known palette and null for an unknown
            // name.
            Assert.NotNull(outroServico.TornarPaletaPadrao("Laser"));
            Assert.Null(outroServico.TornarPaletaPadrao("Inexistente"));
        }

        [Fact]
        public void StringToCMYKColor_vai_para_o_contorno_da_forma_e_rejeita_texto_invalido()
        {
            var doc = _app.CreateDocument();
            var forma = doc.ActiveLayer.CreateRectangle(0, 1, 1, 0);

            // Spaces around components are accepted when parsing.
            forma.Outline.Color = _servico.StringToCMYKColor(" 0, 100,100 ,0");

            Assert.Equal(new[] { 0, 100, 100, 0 }, new[] { forma.Outline.Color.CMYKCyan, forma.Outline.Color.CMYKMagenta, forma.Outline.Color.CMYKYellow, forma.Outline.Color.CMYKBlack });
            // GetUniqueColors reports the colour as a normalised string without spaces.
            Assert.Equal(new[] { "0,100,100,0" }, _servico.GetUniqueColors(doc.ActivePage.Shapes.All()));
            // Fewer than four components, or a value above 100, throws FormatException.
            Assert.Throws<FormatException>(() => _servico.StringToCMYKColor("0,100,100"));
            Assert.Throws<FormatException>(() => _servico.StringToCMYKColor("0,100,100,150"));
        }

        [Fact]
        public void Selecao_pela_cor_do_contorno_mede_area_e_comprimento_em_mm()
        {
            var doc = _app.CreateDocument();
            // Shapes are drawn in millimetres, then the unit switches to inches, so the sums must
            // come out in mm whatever the document unit.
            doc.Unit = cdrUnit.cdrMillimeter;
            var vermelho = _servico.StringToCMYKColor("0,100,100,0");
            var retangulo = doc.ActiveLayer.CreateRectangle(0, 20, 10, 0);
            retangulo.Outline.Color = vermelho;
            var circulo = doc.ActiveLayer.CreateEllipse2(50, 50, 5);
            circulo.Outline.Color = vermelho;
            doc.ActiveLayer.CreateRectangle(100, 30, 130, 0).Outline.Color = _servico.StringToCMYKColor("100,0,0,0");
            doc.Unit = cdrUnit.cdrInch;

            // Expected area: 10 × 20 rectangle = 200 plus circle of radius 5 = 25π ≈ 78.54, total
            // ≈ 278.54 mm²; the cyan rectangle is excluded.
            double area = _servico.GetShapesAreaByColor(new CorInfo("0,100,100,0", ""));

            // The area query leaves the two red shapes selected.
            Assert.Equal(2, _app.ActiveSelectionRange.Count);
            Assert.InRange(area, 200 + Math.PI * 25 - 0.2, 200 + Math.PI * 25 + 0.2);
            // Expected length: rectangle perimeter 60 plus circumference 10π ≈ 31.42, total ≈
            // 91.42 mm.
            Assert.InRange(_servico.GetShapesLengthByColor(new CorInfo("0,100,100,0", "")), 60 + Math.PI * 10 - 0.1, 60 + Math.PI * 10 + 0.1);
            // A colour no shape uses gives 0 and leaves the selection empty, as the next check
            // shows.
            Assert.Equal(0, _servico.GetShapesAreaByColor(new CorInfo("0,0,100,0", "")));
            Assert.False(_servico.SelectExists());
        }

        [Fact]
        public void CreateLayer_reaproveita_a_camada_de_mesmo_nome_e_a_deixa_ativa()
        {
            // Switching back to the first layer before the second call shows that CreateLayer
            // reactivates the existing "Caixas" layer instead of adding a duplicate.
            var doc = _app.CreateDocument();
            var primeira = doc.ActiveLayer;

            _servico.CreateLayer("Caixas");
            primeira.Activate();
            _servico.CreateLayer("Caixas");

            Assert.Equal("Caixas", doc.ActiveLayer.Name);
            Assert.Single(doc.ActivePage.Layers.Cast<Layer>(), c => c.Name == "Caixas");
        }
    }
}
