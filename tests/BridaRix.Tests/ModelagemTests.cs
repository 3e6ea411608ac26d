using System;
using System.Collections.Generic;
using System.Linq;
using BridaRix.Domain;
using BridaRix.Domain.Geometria;
using Corel.Interop.VGCore;
using Xunit;

namespace BridaRix.Tests
{
    // Os serviços da aba Modelagem que não passam pelo WPF, sobre o substituto do Corel.
    // As configurações vão para a pasta de dados temporária. A exportação não roda aqui:
    // ExportacaoService pede um INomeacaoService, e nenhuma classe que implemente essa interface
    // carrega no mono (ObterCorPreview devolve System.Windows.Media.Color).
    [Collection(PastaDeDadosTemporaria.Colecao)]
    public class ModelagemTests
    {
        readonly ApplicationClass _corel = new ApplicationClass();
        readonly Document _documento;
        readonly Layer _camada;
        readonly ConfiguracoesDeNomeacaoService _nomeacaoConfig = new ConfiguracoesDeNomeacaoService();

        public ModelagemTests()
        {
            PastaDeDadosTemporaria.NovaPasta("modelagem"); // HOME temporário antes das configurações
            _documento = _corel.CreateDocument();
            _camada = _documento.ActiveLayer;
        }

        [Fact]
        public void Configuracoes_PadraoGravadasERelidas()
        {
            var nomeacao = _nomeacaoConfig.Obter();
            Assert.Contains(nomeacao.TiposPeca, t => t.Nome == "Gaspea");
            Assert.Contains("Sentido", nomeacao.Elementos);
            nomeacao.TiposPeca.Add(new TipoPecaConfig { Nome = "Taloneira", Camada = "Escala" });
            nomeacao.AlturaDaOndaMm = 3.5;
            _nomeacaoConfig.Salvar(nomeacao);
            var relida = new ConfiguracoesDeNomeacaoService().Obter();
            Assert.Contains(relida.TiposPeca, t => t.Nome == "Taloneira");
            Assert.Equal(3.5, relida.AlturaDaOndaMm);

            var elementosService = new ConfiguracoesDeElementosService();
            var elementos = elementosService.Obter();
            Assert.Equal(new List<double> { 2, 2.5, 3, 3.5, 4, 4.5, 5 }, elementos.VazadoresDiametrosMm);
            elementos.PinoMolaDiametroExternoMm = 6;
            elementos.VazadoresDiametrosMm.Add(8);
            elementosService.Salvar(elementos);
            var elementosRelidos = new ConfiguracoesDeElementosService().Obter();
            Assert.Equal(6, elementosRelidos.PinoMolaDiametroExternoMm);
            Assert.Contains(8.0, elementosRelidos.VazadoresDiametrosMm);

            var filtrosService = new FiltrosDeExportacaoService();
            var filtros = filtrosService.Obter();
            Assert.Equal("Gbos", filtros.FiltroAtivo);
            var novo = filtrosService.CriarFiltroVazio("Laser");
            novo.Elementos.Add(new RegraDeElemento { Elemento = "Contorno", Exportar = true });
            novo.ToleranciaMm = -1;
            filtros.Filtros.Add(novo);
            filtros.Filtros.Add(new FiltroDeExportacao { Nome = " " });
            filtrosService.Salvar(filtros);
            var relidos = new FiltrosDeExportacaoService().Obter();
            var laser = relidos.Filtros.Single(x => x.Nome == "Laser");
            Assert.Equal(new[] { "Cor fixa", "0,0,0,100" }, new[] { laser.Elementos[0].ModoCor, laser.Elementos[0].CorCmyk });
            Assert.Equal(0.1, laser.ToleranciaMm);
            Assert.Equal(2, relidos.Filtros.Count);
        }

        [Fact]
        public void MarcaPersonalizada_CapturadaEListada()
        {
            var marcas = new MarcaPersonalizadaService(_corel);
            Assert.Throws<InvalidOperationException>(() => marcas.CapturarSelecaoAtual());

            // Um "V" de 10 mm de base e 6 mm de altura: a base vira 5 mm e a altura é limitada à do pique.
            var curva = _corel.CreateCurve(_documento);
            var traco = curva.CreateSubPath(0, 0);
            traco.AppendLineSegment(5, 6);
            traco.AppendLineSegment(10, 0);
            var desenho = _camada.CreateCurve(curva);
            desenho.CreateSelection();
            var capturada = marcas.CapturarSelecaoAtual();
            Assert.Equal(101, capturada.Pontos.Count);
            Assert.Equal(0, capturada.Pontos[0].U, 6);
            Assert.Equal(5, capturada.Pontos[100].U, 6);
            Assert.Equal(2.3745, capturada.Pontos.Max(p => Math.Abs(p.V)), 4);

            capturada.Nome = "V";
            marcas.Salvar(new List<MarcaPersonalizadaPredefinida> { capturada });
            var lida = Assert.Single(new MarcaPersonalizadaService(_corel).Listar());
            Assert.Equal("V", lida.Nome);
            Assert.Equal(101, lida.Pontos.Count);

            _camada.CreateRectangle(0, 10, 10, 0).AddToSelection();
            Assert.Throws<InvalidOperationException>(() => marcas.CapturarSelecaoAtual());
        }

        [Fact]
        public void Pique_AutomaticoDeixaOContornoFechadoComAOnda()
        {
            _documento.Unit = cdrUnit.cdrMillimeter;
            var retangulo = _camada.CreateRectangle(0, 60, 100, 0);
            retangulo.Name = "Gaspea";
            var piques = new PiquesService(_corel, _nomeacaoConfig, new TelveLin.CorelAutomationService(_corel));

            Assert.Null(piques.AplicarMarcaAutomatica(retangulo, 14));

            var forma = _camada.Shapes.Cast<Shape>().Single(s => s.Name == "Gaspea");
            SubPath contorno = Assert.Single(forma.Curve.SubPaths.Cast<SubPath>());
            Assert.True(contorno.Closed);
            var nos = Enumerable.Range(1, contorno.Nodes.Count).Select(i => (Math.Round(contorno.Nodes[i].PositionX, 6), Math.Round(contorno.Nodes[i].PositionY, 6))).ToList();
            Assert.Subset(new HashSet<(double, double)>(nos), new HashSet<(double, double)> { (0, 0), (100, 0), (100, 60), (0, 60) });
            // A marca 14 (30 mm) no meio do lado de cima: a onda, de 2,3745 mm, dentro da tolerância da suavização (0,8 mm).
            var lado = Enumerable.Range(0, 2000).Select(k => contorno.GetPointAt(k / 2000.0)).Where(p => p.y > 50 && p.x > 1 && p.x < 99).ToList();
            Assert.InRange(lado.Max(p => 60 - p.y), 2.3745 - 0.8, 2.3745 + 0.8);
            Assert.All(lado.Where(p => 60 - p.y > 0.01), p => Assert.InRange(p.x, 35 - 1e-6, 65 + 1e-6));
        }

        [Fact]
        public void Offset_FechadoComLacoNoPrimeiroVerticeMantemOContorno()
        {
            // Quadrado 40x40 de cantos com raio 1, amostrados como ExtrairVertices (15°, ~0,25 mm),
            // começando no meio do canto (0,0): o laço do offset interno de 3 cruza o vértice 0.
            var pts = new List<Ponto>();
            for (int i = 3; i < 31; i++)
            {
                int canto = i / 7 % 4, passo = i % 7;
                double a = Math.PI * (1 + canto / 2.0 + passo / 12.0);
                pts.Add(new Ponto((canto == 1 || canto == 2 ? 39 : 1) + Math.Cos(a), (canto >= 2 ? 39 : 1) + Math.Sin(a)));
            }
            var offset = CalculadoraDeOffset.OffsetMiter(pts, 3, 0, 20, 20, true).Select(p => (Math.Round(p.x, 6), Math.Round(p.y, 6)));
            // Os cantos longe do vértice 0 ficam, com os laços do meio da lista cortados no canto exato.
            Assert.Subset(new HashSet<(double, double)>(offset), new HashSet<(double, double)> { (37, 3), (37, 37), (3, 37) });
        }
    }
}
