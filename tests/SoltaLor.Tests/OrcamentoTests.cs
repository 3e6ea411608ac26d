/*
 * Runs the add-in's services against real JSON files in a temporary data folder. The tests check
 * that records round-trip and that operational cost, marketplace prices and quote items follow the
 * expected arithmetic. They also check that old cost fields migrate into equipment, that the
 * license gate blocks quotes, that a backup restores with a safety copy, and that the container
 * builds the main view model. Each test writes its input with Gravar and builds fresh services
 * over the shared JsonHelper. It then reads back through a new service instance, while
 * NotificadorQueGuarda keeps every message so tests can count warnings and errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Corel.Interop.VGCore;
using IS.Testes;
using QuanoLia;
using SoltaLor;
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services;
using SoltaLor.Services.Interfaces;
using TelveLin;
using Xunit;

namespace SoltaLor.Tests
{
    /// <summary>
    /// The services are built as DependencyInjectionConfig builds them, with a notifier that keeps
    /// what it was told (the add-in's own notifier opens WPF message boxes). The data folder lives
    /// under a temporary HOME.
    /// </summary>
    public class OrcamentoTests : IDisposable
    {
        /// <summary>
        /// Owns the temporary home that holds the data and license folders; it is disposed with the
        /// test class.
        /// </summary>
        private readonly CasaTemporaria _casa = new CasaTemporaria("soltalor");
        private readonly NotificadorQueGuarda _notificador = new NotificadorQueGuarda();
        private readonly JsonHelper _json;

        public OrcamentoTests()
        {
            // Set before any license check so license files are looked for under the temporary
            // home.
            ConfiguracaoLicenciamento.PastaDados = Path.Combine(_casa.Caminho, "licenca");
            // Every service in a test shares this JsonHelper and notifier, so warnings raised
            // while reading files land in the same lists the assertions inspect.
            _json = new JsonHelper(_notificador);
        }

        public void Dispose() => _casa.Dispose();

        private string Pasta => Constants.ResolvedAssetsPath;

        /// <summary>
        /// Overwrites the whole file, so a later Gravar of the same name replaces earlier data.
        /// </summary>
        private void Gravar(string arquivo, string json) => File.WriteAllText(Path.Combine(Pasta, arquivo), json);

        [Fact]
        public void Cadastros_gravados_voltam_ao_ler_de_novo()
        {
            // Two records share Id 3 and one has Id 0; reading keeps the first 3 and gives the
            // others 1 and 2, so ids come back unique.
            Gravar("materiasPrimas.json", "[{\"Id\":3,\"Nome\":\"A\"},{\"Id\":3,\"Nome\":\"B\"},{\"Id\":0,\"Nome\":\"C\"}]");
            Assert.Equal(new[] { 3, 1, 2 }, new MaterialService(_json, _notificador).BuscarTodasMateriasPrimas().Select(m => m.Id));

            // The first supplier added to an empty file gets Id 1.
            new FornecedorService(_json, _notificador).AdicionarFornecedor(new FornecedorModel { Nome = "Acrílicos SP", CNPJ = "12" });
            var clientes = new ClienteService(_json, _notificador);
            clientes.AdicionarCliente(new ClienteModel { Nome = "Ana" });
            clientes.AdicionarCliente(new ClienteModel { Nome = "Bia", Cidade = "Santos" });
            var despesas = new DespesaFixaService(_json, _notificador);
            despesas.AdicionarDespesaFixa(new DespesaFixaModel { Nome = "Aluguel", ValorMensal = 1000 });
            despesas.AdicionarDespesaFixa(new DespesaFixaModel { Nome = "Internet", ValorMensal = 450.5 });

            var fornecedor = Assert.Single(new FornecedorService(_json, _notificador).BuscarTodosFornecedores());
            Assert.Equal((1, "Acrílicos SP", "12"), (fornecedor.Id, fornecedor.Nome, fornecedor.CNPJ));
            // Clients are numbered in the order they are added, so Bia is 2.
            Assert.Equal("Santos", new ClienteService(_json, _notificador).BuscarClientePorId(2).Cidade);
            // 1000 + 450.5 = 1450.5.
            Assert.Equal(1450.5, new DespesaFixaService(_json, _notificador).CalcularTotalDespesasFixas());
        }

        [Fact]
        public void Custo_operacional_soma_salario_despesas_desgaste_e_energia_do_processo()
        {
            var despesas = new DespesaFixaService(_json, _notificador);
            despesas.AdicionarDespesaFixa(new DespesaFixaModel { Nome = "Aluguel", ValorMensal = 1000 });
            var laser = new EquipamentoModel { Nome = "Laser", Processo = "Laser", ConsumoWatts = 1500 };
            laser.Pecas.Add(new PecaDeDesgasteModel { Nome = "Canhão", Valor = 2000, VidaUtilHoras = 1000 });
            laser.Pecas.Add(new PecaDeDesgasteModel { Nome = "Sem vida útil", Valor = 500 });
            var equipamentos = new EquipamentoService(_json, _notificador);
            equipamentos.AdicionarEquipamento(laser);

            var custos = new ConfiguracoesDeCustoService(_json, _notificador, despesas, equipamentos);
            // The process is passed in lower case while the equipment says Laser, and the 440 and
            // 330 below show that the match ignores case.
            var composicao = custos.CalcularComposicaoDeCustoOperacional(custos.BuscarConfiguracoes(), "laser");

            // padrão: 220 h por mês, salário 1450, 1,00 por kWh
            Assert.Equal(2450, custos.BuscarConfiguracoes().ValorCustoOperacionalMensal);
            // Wear: the cannon costs 2000 over 1000 h, so 2 per hour × 220 h = 440, and the part
            // with no useful life adds nothing. Energy: 1.5 kW × 220 h × 1.00 = 330. The total is
            // 2450 + 440 + 330 = 3220.
            Assert.Equal((2450.0, 440.0, 330.0, 3220.0), (composicao.TotalCompartilhado, composicao.DepreciacaoEquipamentosMensal, composicao.EnergiaMensal, composicao.Total));
            // Router has no equipment, so its monthly cost is only the shared 2450.
            Assert.Equal(2450, custos.ObterCustoOperacionalMensalPorProcesso("Router"));
            Assert.Equal(150, custos.ObterValorHoraPorProcesso("Router"));
        }

        [Fact]
        public void Equipamentos_vazios_vem_dos_campos_antigos_do_custo_operacional()
        {
            // Only the old cost fields exist and there is no equipment file, so reading Laser
            // equipment builds one from those fields.
            Gravar("configuracoesDeCusto.json", "{\"ValorCanhao\":2000,\"VidaUtilCanhaoHoras\":1000,\"ConsumoMaquinaWatts\":1000,\"ConsumoChillerWatts\":300}");

            var migrado = Assert.Single(new EquipamentoService(_json, _notificador).BuscarEquipamentosPorProcesso("Laser"));

            // Machine 1000 W plus chiller 300 W.
            Assert.Equal(1300, migrado.ConsumoWatts);
            var peca = Assert.Single(migrado.Pecas);
            Assert.Equal(("Canhão", 2000.0, 1000.0), (peca.Nome, peca.Valor, peca.VidaUtilHoras));
            // The migration is announced once through Mensagem, and the new record is written back
            // to equipamentos.json under a marked name.
            Assert.Single(_notificador.Mensagens);
            Assert.Equal("Laser (migrado automaticamente)", Assert.Single(_json.LoadEquipamentosFromJson("equipamentos.json")).Nome);
        }

        [Fact]
        public void Preco_no_marketplace_soma_a_taxa_e_a_tarifa_da_Shopee()
        {
            // There is no marketplaces.json yet: the list is empty and one warning names the
            // missing file.
            var semCatalogo = new MarketplaceService(null, null, _json, _notificador);
            Assert.Empty(semCatalogo.BuscarMarketplacesDisponiveis());
            Assert.Contains("marketplaces.json", Assert.Single(_notificador.Avisos));

            // Id 1 appears twice, so the second record becomes 2; one fee is written with %, the
            // other without.
            Gravar("marketplaces.json", "[{\"Id\":1,\"Nome\":\"Shopee\",\"Taxa\":\"20%\"},{\"Id\":1,\"Nome\":\"Amazon\",\"Taxa\":\"15\"}]");
            var servico = new MarketplaceService(null, null, _json, _notificador);
            var lista = servico.BuscarMarketplacesDisponiveis();

            Assert.Equal(new[] { 1, 2 }, lista.Select(m => m.Id));
            // Shopee on 100: the 20% fee gives 120 and the Shopee tariff adds 4, for 124; Amazon's
            // 15 is read as a percentage, giving 115.
            Assert.Equal(124, servico.CalculaValorDeVenda(lista[0], 100), 6);
            Assert.Equal(115, servico.CalculaValorDeVenda(lista[1], 100), 6);
        }

        [Fact]
        public void Itens_do_orcamento_de_um_desenho_com_duas_cores_de_contorno()
        {
            // Drives a live drawing application through COM interop, with one red 100×50
            // rectangle, two 10×4 yellow ones and a cyan one that no material matches.
            var app = new ApplicationClass();
            var automacao = new CorelAutomationService(app);
            var doc = app.CreateDocument();
            doc.Unit = cdrUnit.cdrMillimeter;
            doc.ActiveLayer.CreateRectangle(0, 50, 100, 0).Outline.Color = automacao.StringToCMYKColor("0,100,100,0");
            // amarelo puro: o percurso vem do tamanho (altura / 0,25 × largura) de cada forma
            doc.ActiveLayer.CreateRectangle(200, 4, 210, 0).Outline.Color = automacao.StringToCMYKColor("0,0,100,0");
            doc.ActiveLayer.CreateRectangle(300, 4, 310, 0).Outline.Color = automacao.StringToCMYKColor("0,0,100,0");
            doc.ActiveLayer.CreateRectangle(400, 4, 410, 0).Outline.Color = automacao.StringToCMYKColor("100,0,0,0");
            Gravar("materiasPrimas.json", "[{\"Id\":1,\"Nome\":\"Acrílico\",\"Cor\":\"0,100,100,0\",\"MedidaX\":1000,\"MedidaY\":500,\"Peso\":1000,\"ValorMateriaPrima\":50,\"VelocidaDeCorte\":10}," +
                                          "{\"Id\":2,\"Nome\":\"MDF\",\"Cor\":\"0,0,100,0\",\"MedidaX\":100,\"MedidaY\":100,\"Peso\":100,\"ValorMateriaPrima\":10,\"VelocidaDeCorte\":20}]");
            var custos = new ConfiguracoesDeCustoService(_json, _notificador, new DespesaFixaService(_json, _notificador), new EquipamentoService(_json, _notificador));
            var corel = new CorelService(app, _notificador, automacao);
            var orcamento = new OrcamentoService(new MaterialService(_json, _notificador), corel, custos);

            // Sem seleção nada é preparado e o desenho continua visível.
            corel.PrepararDocumento();
            Assert.True(doc.ActiveLayer.Visible);

            // o que Analisar faz depois de conferir a licença
            corel.SelectAllShapes();
            corel.PrepararDocumento();
            // 100 is passed along with the color list, and each item below comes out at twice the
            // sum of its costs.
            var itens = orcamento.BuscarItensDeOrcamento(corel.GetUniqueColorListOfSelection(), 100);

            Assert.Equal(new[] { "Acrílico", "MDF" }, itens.Select(i => i.MateriaPrima.Nome));
            Assert.Contains(_notificador.Avisos, a => a.Contains("100,0,0,0") || a.Contains("matéria-prima"));
            var acrilico = itens[0];
            // Red rectangle: 100×50 = 5000 mm², and a 300 mm perimeter at speed 10 gives 30 s.
            Assert.Equal((5000.0, 300.0, 30.0), (acrilico.AreaSelecao, acrilico.PercursoSelecao, acrilico.TempoSelecao));
            // The weight of 1000 over the 1000×500 sheet, scaled to 5000 mm², is 10; the value of
            // 50, scaled the same way, is 0.5.
            Assert.Equal((10.0, 0.5), (acrilico.PesoSelecao, acrilico.ValorMateriaPrimaSelecao));
            Assert.Equal(30 * 110 / 3600.0, acrilico.ValorPercursoSelecao, 9);
            Assert.Equal(30 * 1450 / 2592000.0, acrilico.ValorCustoOperacional, 9);
            Assert.Equal(2 * (0.5 + 30 * 110 / 3600.0 + 30 * 1450 / 2592000.0), acrilico.ValorDoItemDoOrcamento, 9);
            // Yellow: 40 mm² each, and a path of 4 / 0.25 × 10 = 160 each, so 80 and 320 in total;
            // at speed 20 that is 16 s.
            Assert.Equal((80.0, 320.0, 16.0), (itens[1].AreaSelecao, itens[1].PercursoSelecao, itens[1].TempoSelecao));
            // The quote total is the sum of the item values.
            Assert.Equal(acrilico.ValorDoItemDoOrcamento + itens[1].ValorDoItemDoOrcamento, orcamento.CalcularValorTotalOrcamento(itens), 9);

            // Um material sem cor antes do que casa não interrompe a busca pela cor.
            Gravar("materiasPrimas.json", "[{\"Id\":3,\"Nome\":\"Sem cor\"},{\"Id\":2,\"Nome\":\"MDF\",\"Cor\":\"0,0,100,0\"}]");
            Assert.Equal("MDF", new MaterialService(_json, _notificador).BuscarMateriaPrimaNoBancoPorCor(new CorModel("0,0,100,0", "Amarelo"))?.Nome);
        }

        /// <summary>
        /// PdfOrcamentoService and Analisar ask GerenciadorDeLicenca.Conferir, which (like the PDF
        /// method's DialogManager) names WPF types that mono cannot load; Liberado and Exigir make
        /// the same evaluation.
        /// </summary>
        [Fact]
        public void Sem_licenca_o_Orcamento_fica_bloqueado()
        {
            // No license exists under the temporary home, so Liberado is false and Exigir throws.
            Assert.False(GerenciadorDeLicenca.Liberado("Orcamento"));
            Assert.Throws<LicencaNecessariaException>(() => GerenciadorDeLicenca.Exigir("Orcamento"));
        }

        [Fact]
        public void Backup_e_restauracao_da_pasta_de_dados_com_copia_de_seguranca()
        {
            var backup = new BackupService(_notificador);
            string destino = Directory.CreateDirectory(Path.Combine(_casa.Caminho, "backups")).FullName;
            Gravar("clientes.json", "[{\"Id\":1,\"Nome\":\"Ana\"}]");
            // The backup captures clients.json holding Ana; the file is then emptied so the
            // restore has something to undo.
            string zip = backup.CriarBackup(destino);
            Gravar("clientes.json", "[]");
            var antes = new HashSet<string>(Directory.GetDirectories(Path.GetTempPath(), "SoltaLor_AntesDeRestaurar_*"));

            // Passing a plain JSON file instead of the zip fails and returns false.
            Assert.False(backup.RestaurarBackup(Path.Combine(Pasta, "clientes.json")));
            Assert.True(backup.RestaurarBackup(zip));

            Assert.Equal("Ana", Assert.Single(new ClienteService(_json, _notificador).BuscarTodosClientes()).Nome);
            // The restore leaves one new folder in the temp directory, found by comparing with the
            // folders present before; it holds estado_anterior.zip with the emptied file.
            string seguranca = Assert.Single(Directory.GetDirectories(Path.GetTempPath(), "SoltaLor_AntesDeRestaurar_*"), d => !antes.Contains(d));
            using (var anterior = ZipFile.OpenRead(Path.Combine(seguranca, "estado_anterior.zip")))
            using (var leitor = new StreamReader(anterior.GetEntry("clientes.json").Open()))
                Assert.Equal("[]", leitor.ReadToEnd());
            // The safety folder sits outside the temporary home, so the test deletes it itself.
            Directory.Delete(seguranca, true);
            // Only one error is recorded across both restore attempts.
            Assert.Single(_notificador.Erros);
        }

        [Fact]
        public void O_container_monta_a_tela_principal_com_os_servicos()
        {
            Gravar("marketplaces.json", "[{\"Id\":1,\"Nome\":\"Shopee\",\"Taxa\":\"20%\"}]");

            // Builds the container with a new application instance; the margin starts at 100 and
            // the single marketplace in the file is preselected.
            using (var servicos = DependencyInjectionConfig.ConfigureServices(new ApplicationClass()))
            {
                var principal = (SoltaLor.ViewModels.PrincipalViewModel)servicos.GetService(typeof(SoltaLor.ViewModels.PrincipalViewModel));

                Assert.Equal(100, principal.Workflow.MargemDeLucroOrcamento);
                Assert.Equal("Shopee", principal.Marketplace.MarketplaceSelecionado.Nome);

                // Uma cor sem matéria-prima depois de outra que tinha: a grade não mostra a anterior.
                principal.Workflow.ApresentarMateriaPrima(new MateriaPrimaModel { Id = 1, Nome = "Acrílico", MedidaZ = 3 });
                principal.Workflow.ApresentarMateriaPrima(null);
                // Showing null after a material clears both the selected material and its id,
                // which drops to 0.
                Assert.Equal((null, 0), (principal.Workflow.MateriaPrimaSelecionadaNaGrid, principal.Workflow.IdMateriaPrimaSelecionadaNaGrid));
            }
        }

        /// <summary>
        /// Collects messages instead of showing them; the titled Mensagem drops the title, so tests
        /// compare only the text.
        /// </summary>
        private sealed class NotificadorQueGuarda : INotificador
        {
            public readonly List<string> Mensagens = new List<string>();
            public readonly List<string> Avisos = new List<string>();
            public readonly List<string> Erros = new List<string>();
            public void Mensagem(string mensagem) => Mensagens.Add(mensagem);
            public void Mensagem(string mensagem, string titulo) => Mensagens.Add(mensagem);
            public void Aviso(string mensagem) => Avisos.Add(mensagem);
            public void Erro(string mensagem) => Erros.Add(mensagem);
        }
    }
}
