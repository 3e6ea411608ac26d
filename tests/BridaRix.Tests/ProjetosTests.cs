/*
 * Exercises, against real folders, the working-directory, project, production-folder,
 * in-use-marker and backup services. xUnit builds a new ProjetosTests for each test, so each one
 * gets its own empty folder. The constructor points the machine-wide working-directory setting at
 * that folder and builds ProjetosService over the same DiretorioDeTrabalhoService instance. Tests
 * then call InicializarEstrutura, directly or through CriarPronto, before working with projects.
 * Dispose deletes the folder. PastaDeDadosTemporaria supplies the per-run root and the collection
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using BridaRix.Application;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Dados;
using BridaRix.Domain.Projetos;
using IS.Testes;
using Xunit;

namespace BridaRix.Tests
{
    // Diretório de trabalho, projetos, Produção, arquivos em uso e backup. O caminho do
    // diretório de trabalho é um arquivo só por máquina: quem usa DiretorioDeTrabalhoService entra
    // nesta coleção, para os testes não trocarem o caminho uns dos outros.
    [Collection(PastaDeDadosTemporaria.Colecao)]
    public class ProjetosTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this folder already exists when
        /// DefinirCaminho receives it. The GUID suffix keeps folders from different tests apart.
        /// </summary>
        readonly string _trabalho = PastaDeDadosTemporaria.NovaPasta("trabalho");
        readonly DiretorioDeTrabalhoService _diretorio = new DiretorioDeTrabalhoService();
        readonly ProjetosService _projetos;

        public ProjetosTests()
        {
            // Overwrites the shared path the previous test left behind, so every test starts from
            // a folder that exists but is not initialized.
            _diretorio.DefinirCaminho(_trabalho);
            _projetos = new ProjetosService(_diretorio);
        }

        /// <summary>
        /// Only the folder is removed; the path setting still names it until the next constructor
        /// replaces it.
        /// </summary>
        public void Dispose() => PastaDeDadosTemporaria.Apagar(_trabalho);

        /// <summary>
        /// The model code is padded with spaces, so every caller also relies on CriarProjeto
        /// trimming it to "AJ1".
        /// </summary>
        ProjetoEncontrado CriarPronto(string modelo = "AJ1")
        {
            _diretorio.InicializarEstrutura();
            return _projetos.CriarProjeto(new Projeto { Modelo = " " + modelo + " ", Cliente = "Cliente X" });
        }

        [Fact]
        public void DiretorioDeTrabalho_DeNaoInicializadoAPronto()
        {
            // An existing but empty folder is NaoInicializado. Listing projects there throws
            // instead of returning an empty list.
            Assert.Equal(SituacaoDoDiretorioDeTrabalho.NaoInicializado, _diretorio.VerificarSituacao());
            Assert.Throws<InvalidOperationException>(() => _projetos.ListarProjetos());

            _diretorio.InicializarEstrutura();

            Assert.Equal(SituacaoDoDiretorioDeTrabalho.Pronto, _diretorio.VerificarSituacao());
            // The timestamp is discarded because only the defaults written by InicializarEstrutura
            // are checked here.
            var config = _diretorio.ObterConfiguracaoCompartilhada(out _);
            Assert.Equal("{Modelo}_EscalaPreparada", config.RegraDoDesenhoPrincipal);
            Assert.Equal(Environment.UserName, config.AlteradoPor);
            Assert.True(Directory.Exists(Path.Combine(_trabalho, "Producao", "Mapas")));
            Assert.True(Directory.Exists(new PastasDaProducao(_trabalho).CaminhoCortesLaser));

            // A missing folder reports Inacessivel, while a blank or whitespace path reports
            // NaoConfigurado.
            _diretorio.DefinirCaminho(Path.Combine(_trabalho, "nao-existe"));
            Assert.Equal(SituacaoDoDiretorioDeTrabalho.Inacessivel, _diretorio.VerificarSituacao());
            _diretorio.DefinirCaminho(" ");
            Assert.Equal(SituacaoDoDiretorioDeTrabalho.NaoConfigurado, _diretorio.VerificarSituacao());
        }

        [Fact]
        public void ConfigJson_ConflitoENormalizacao()
        {
            _diretorio.InicializarEstrutura();
            // The out timestamp is the concurrency token that must be handed back to
            // SalvarConfiguracaoCompartilhada.
            var minha = _diretorio.ObterConfiguracaoCompartilhada(out var meuCarimbo);
            // Outra pessoa grava depois da minha leitura.
            var outra = _diretorio.ObterConfiguracaoCompartilhada(out var carimboDaOutra);
            _diretorio.SalvarConfiguracaoCompartilhada(outra, carimboDaOutra, false);
            // Moving config.json's write time 5 seconds past meuCarimbo makes the file differ from
            // the token, so the unforced save below has to fail.
            File.SetLastWriteTimeUtc(Path.Combine(_trabalho, "_IS", "config.json"), meuCarimbo.AddSeconds(5));

            // Each of these four values is invalid. The forced save maps them back: empty status
            // to StatusPadrao, unknown map subfolder to null, "{Tamanho}" to the default rule, and
            // "Semana" to "Mes".
            minha.Status.Clear();
            minha.SubpastaDeMapas = "Nao existe";
            minha.RegraDoDesenhoPrincipal = "{Tamanho}";
            minha.Producao.CortadosPor = "Semana";
            var conflito = Assert.Throws<ConflitoDeGravacaoException>(
                () => _diretorio.SalvarConfiguracaoCompartilhada(minha, meuCarimbo, false));
            // Both reads came from this process, so the recorded author is the current user; the
            // time is only checked for being present.
            Assert.Equal(Environment.UserName, conflito.AlteradoPor);
            Assert.False(string.IsNullOrEmpty(conflito.AlteradoEm));

            // Forçando, grava; o que é inválido volta ao padrão.
            var novoCarimbo = _diretorio.SalvarConfiguracaoCompartilhada(minha, meuCarimbo, true);
            var lida = _diretorio.ObterConfiguracaoCompartilhada(out var carimboLido);
            // The token returned by a save equals what a fresh read reports, so it can be used for
            // the next save without rereading.
            Assert.Equal(novoCarimbo, carimboLido);
            Assert.Equal(ConfiguracaoCompartilhadaDeProjetosModel.StatusPadrao(), lida.Status);
            Assert.Null(lida.SubpastaDeMapas);
            Assert.Equal("{Modelo}_EscalaPreparada", lida.RegraDoDesenhoPrincipal);
            Assert.Equal("Mes", lida.Producao.CortadosPor);
        }

        [Fact]
        public void Projeto_CriadoEditadoVersionadoLixeiraERestaurado()
        {
            var criado = CriarPronto();
            // Besides trimming, creation sets the initial status "Em desenvolvimento" and creates
            // the Modelagem subfolder.
            Assert.Equal("AJ1", criado.Projeto.Modelo);
            Assert.Equal("Em desenvolvimento", criado.Projeto.Status);
            Assert.True(Directory.Exists(Path.Combine(criado.Pasta, "Modelagem")));
            // A second project with an existing model code is refused.
            Assert.Throws<InvalidOperationException>(() => _projetos.CriarProjeto(new Projeto { Modelo = "AJ1" }));

            var lido = _projetos.LerProjeto(criado.Pasta, out var carimbo);
            lido.Projeto.Status = "Aprovado";
            // SalvarFicha returns the new token. The next line ages that token by pushing
            // projeto.json's write time ahead, so reusing it conflicts.
            var novoCarimbo = _projetos.SalvarFicha(criado.Pasta, lido.Projeto, carimbo, false);
            File.SetLastWriteTimeUtc(Path.Combine(criado.Pasta, "projeto.json"), novoCarimbo.AddSeconds(5));
            Assert.Throws<ConflitoDeGravacaoException>(() => _projetos.SalvarFicha(criado.Pasta, lido.Projeto, novoCarimbo, false));
            // The status change is appended as a line to the project's JSONL history.
            Assert.Contains("StatusAlterado", File.ReadAllText(Path.Combine(criado.Pasta, "historico.jsonl")));

            var desenho = Path.Combine(_projetos.ObterPastaDeModelagem(criado.Pasta), "AJ1.cdr");
            File.WriteAllText(desenho, "desenho");
            // Version labels count up as "v" plus three digits from v001. The note may be null.
            // Copies go to Modelagem/_Versoes.
            var v1 = _projetos.CriarVersao(criado.Pasta, desenho, null);
            var v2 = _projetos.CriarVersao(criado.Pasta, desenho, "depois do ajuste");
            Assert.Equal(new[] { "v001", "v002" }, new[] { v1.Rotulo, v2.Rotulo });
            Assert.Equal(Path.Combine(criado.Pasta, "Modelagem", "_Versoes"), Path.GetDirectoryName(v2.Caminho));
            // A file inside a project's folder resolves to that project; a file loose in the
            // working folder resolves to null.
            Assert.Equal(criado.Pasta, _projetos.ResolverProjetoDoArquivo(desenho).Pasta);
            Assert.Null(_projetos.ResolverProjetoDoArquivo(Path.Combine(_trabalho, "solto.cdr")));

            // The folder leaves its place and disappears from ListarProjetos. The returned item
            // keeps the original name.
            var item = _projetos.MoverParaLixeira(criado.Pasta);
            Assert.False(Directory.Exists(criado.Pasta));
            Assert.Equal("AJ1", item.NomeOriginal);
            Assert.Empty(_projetos.ListarProjetos());
            // The working folder itself cannot be sent to the trash.
            Assert.Throws<InvalidOperationException>(() => _projetos.MoverParaLixeira(_trabalho));

            // Restoring brings back the ficha with its edited status and the version files. It
            // empties the trash and leaves no .lixeira.json marker in the project folder.
            var restaurado = _projetos.RestaurarDaLixeira(Assert.Single(_projetos.ListarLixeira()).Pasta);
            Assert.Equal("Aprovado", restaurado.Projeto.Status);
            Assert.True(File.Exists(v2.Caminho));
            Assert.Empty(_projetos.ListarLixeira());
            Assert.False(File.Exists(Path.Combine(criado.Pasta, ".lixeira.json")));
        }

        [Fact]
        public void NomeDoModelo_Recusado()
        {
            _diretorio.InicializarEstrutura();
            // The error message quotes the offending character.
            var erro = Assert.Throws<InvalidOperationException>(() => _projetos.CriarProjeto(new Projeto { Modelo = "AJ/1" }));
            Assert.Contains("\"/\"", erro.Message);
            // Rejected codes: empty, leading underscore or dot, trailing dot, the reserved name
            // CON, a colon, and 41 characters. The value doubles as the assertion message.
            foreach (var invalido in new[] { "", "_AJ1", ".AJ1", "AJ1.", "CON", "a:b", new string('x', 41) })
                Assert.False(ValidacaoDeNomes.ValidarCodigoDoModelo(invalido, out _), invalido);
            // Spaces, hyphens and accented letters are accepted.
            Assert.True(ValidacaoDeNomes.ValidarCodigoDoModelo("AJ-1 verão", out _));
            // A refused name creates no folder at all.
            Assert.False(Directory.EnumerateDirectories(_diretorio.ObterPastaDeProjetos()).Any());

            // Null free text passes. Six characters against a limit of 5 fails, with the message
            // prefixed by the field label.
            Assert.True(ValidacaoDeNomes.ValidarTextoLivre(null, 5, "Cliente", out _));
            Assert.False(ValidacaoDeNomes.ValidarTextoLivre("123456", 5, "Cliente", out var longo));
            Assert.StartsWith("Cliente:", longo);
            // Line breaks are not allowed in a status.
            Assert.False(ValidacaoDeNomes.ValidarStatus("Em\nprodução", out _));
            // Name comparison ignores surrounding spaces and letter case, and never matches null.
            Assert.True(ValidacaoDeNomes.MesmoNome(" Cortes", "cortes"));
            Assert.False(ValidacaoDeNomes.MesmoNome("Cortes", null));
        }

        [Fact]
        public void DesenhoPrincipal_RegraValidadaELocalizada()
        {
            // Rules are rejected when they use {Tamanho}, contain a path separator or leave a
            // brace unclosed. Errors carry the "Desenho principal: " prefix.
            Assert.False(DesenhoPrincipal.ValidarRegra("{Modelo}_{Tamanho}", out var erro));
            Assert.StartsWith("Desenho principal: ", erro);
            Assert.False(DesenhoPrincipal.ValidarRegra("{Modelo}/Principal", out _));
            Assert.False(DesenhoPrincipal.ValidarRegra("{Modelo", out _));

            var criado = CriarPronto();
            var projeto = criado.Projeto;
            var pastaModelagem = _projetos.ObterPastaDeModelagem(criado.Pasta);
            const string regra = "{Cliente}-{Modelo}";
            // Placeholders are filled from the project and ".cdr" is appended. A null rule falls
            // back to "{Modelo}_EscalaPreparada".
            Assert.Equal("Cliente X-AJ1.cdr", DesenhoPrincipal.NomeEsperado(regra, "AJ1", projeto));
            Assert.Equal("AJ1_EscalaPreparada.cdr", DesenhoPrincipal.NomeEsperado(null, "AJ1", projeto));
            // Localizar returns null while the expected file does not exist.
            Assert.Null(DesenhoPrincipal.Localizar(criado.Pasta, pastaModelagem, projeto, "AJ1", regra));

            var pelaRegra = Path.Combine(pastaModelagem, "Cliente X-AJ1.cdr");
            File.WriteAllText(pelaRegra, "x");
            Assert.Equal(pelaRegra, DesenhoPrincipal.Localizar(criado.Pasta, pastaModelagem, projeto, "AJ1", regra));

            // O marcado na ficha vale mais que a regra, e é gravado relativo à pasta do projeto.
            var marcado = Path.Combine(pastaModelagem, "Outro.cdr");
            File.WriteAllText(marcado, "x");
            // ParaFicha stores the path relative to the project folder, so the ficha survives
            // moving the project.
            projeto.DesenhoPrincipal = DesenhoPrincipal.ParaFicha(criado.Pasta, marcado);
            Assert.Equal(Path.Combine("Modelagem", "Outro.cdr"), projeto.DesenhoPrincipal);
            Assert.Equal(marcado, DesenhoPrincipal.Localizar(criado.Pasta, pastaModelagem, projeto, "AJ1", regra));
            File.Delete(marcado);
            // Once the marked file is deleted, Localizar falls back to the name given by the rule.
            Assert.Equal(pelaRegra, DesenhoPrincipal.Localizar(criado.Pasta, pastaModelagem, projeto, "AJ1", regra));
        }

        [Fact]
        public void Producao_MudancaDePastaListadaEAplicada()
        {
            _diretorio.InicializarEstrutura();
            var antes = new ConfiguracaoDaProducao();
            // PastasDaProducao resolves the configured folders against the working folder. Writing
            // the dxf relies on InicializarEstrutura having created them.
            var pastas = new PastasDaProducao(_trabalho, antes);
            var dxf = Path.Combine(pastas.CortesPendentesLaser, "810-A.dxf");
            File.WriteAllText(dxf, "corte");
            var arquivoDoMapa = Path.Combine(pastas.MapasPendentes, "Mapa-810.json");
            // The map records the cut file's absolute path, which Aplicar must rewrite when the
            // file moves.
            var mapa = new MapaDeCorte
            {
                Mapa = "810",
                Resultado = new ResultadoGravadoDoMapa { ArquivosDeCorte = new List<ArquivoDeCorteGerado> { new ArquivoDeCorteGerado { Caminho = dxf } } }
            };
            File.WriteAllText(arquivoDoMapa, new JavaScriptSerializer().Serialize(mapa));

            var depois = antes.Copia();
            depois.CortesLaser = Path.Combine("Maquinas", "Laser");
            // Comparar reports only the changed key, with the number of files that would move,
            // here 1.
            var mudanca = Assert.Single(ReorganizacaoDaProducao.Comparar(_trabalho, antes, depois));
            Assert.Equal("CortesLaser", mudanca.Chave);
            Assert.Equal(1, mudanca.Arquivos);

            // Aplicar moves the files, removes the old folder and rewrites the paths inside map
            // JSON files. It returns report lines for display.
            var linhas = ReorganizacaoDaProducao.Aplicar(_trabalho, antes, depois, new List<ReorganizacaoDaProducao.MudancaDePasta> { mudanca });
            var novo = Path.Combine(new PastasDaProducao(_trabalho, depois).CaminhoCortesLaser, "810-A.dxf");
            Assert.True(File.Exists(novo));
            Assert.False(Directory.Exists(pastas.CaminhoCortesLaser));
            var relido = new JavaScriptSerializer().Deserialize<MapaDeCorte>(File.ReadAllText(arquivoDoMapa));
            Assert.Equal(novo, relido.Resultado.ArquivosDeCorte[0].Caminho);
            Assert.Contains("✔ 1 mapa(s) com caminhos atualizados.", linhas);

            // Pasta nova dentro da antiga: o arquivo desce um nível só.
            var dentro = depois.Copia();
            // The new folder sits inside the old one. Moving must not follow the file into its own
            // destination and nest it repeatedly.
            dentro.CortesLaser = Path.Combine(depois.CortesLaser, "Novo");
            ReorganizacaoDaProducao.Aplicar(_trabalho, depois, dentro, ReorganizacaoDaProducao.Comparar(_trabalho, depois, dentro));
            var velho = new PastasDaProducao(_trabalho, depois).CaminhoCortesLaser;
            // Exactly one file remains under the old tree, one level down in Novo.
            Assert.Equal(Path.Combine(velho, "Novo", "810-A.dxf"), Assert.Single(Directory.GetFiles(velho, "*", SearchOption.AllDirectories)));
        }

        [Fact]
        public void Producao_RegrasDasPastasEDoMapaInicial()
        {
            var config = new ConfiguracaoDaProducao();
            // Funcoes describes each production folder by key; the two rules differ for laser cuts
            // and finished cuts.
            var laser = ConfiguracaoDaProducao.Funcoes().First(f => f.Chave == "CortesLaser");
            var cortados = ConfiguracaoDaProducao.Funcoes().First(f => f.Chave == "CortesCortados");
            var fora = Path.Combine(_trabalho, "Maquina");
            // The laser folder may sit outside the working folder, but the finished-cuts folder
            // may not, either directly or by escaping with "..".
            Assert.True(ConfiguracaoDaProducao.ValidarCaminho(laser, fora, out _));
            Assert.False(ConfiguracaoDaProducao.ValidarCaminho(cortados, fora, out _));
            Assert.False(ConfiguracaoDaProducao.ValidarCaminho(cortados, Path.Combine("..", "Cortados"), out _));
            // The same outside folder is also refused as a production root.
            Assert.False(ConfiguracaoDaProducao.ValidarRaiz(fora, out _));
            Assert.True(ConfiguracaoDaProducao.ValidarConjunto(new PastasDaProducao(_trabalho, config).Caminhos(), out _));
            // Nesting the finished-cuts folder inside the laser folder invalidates the set. The
            // error names "Cortes do laser".
            config.CortesCortados = Path.Combine(config.CortesLaser, "Feitos");
            Assert.False(ConfiguracaoDaProducao.ValidarConjunto(new PastasDaProducao(_trabalho, config).Caminhos(), out var erro));
            Assert.Contains("Cortes do laser", erro);

            // The map number is the first run of digits, so "Mapa 810-A" gives 810 and text
            // without digits gives null.
            Assert.Equal(810, ConfiguracaoDaProducao.NumeroDoMapa("Mapa 810-A"));
            Assert.Null(ConfiguracaoDaProducao.NumeroDoMapa("sem número"));
            config.MapaInicial = 810;
            // With MapaInicial 810, map 809 is skipped, 810 counts, and a name without a number
            // still counts.
            Assert.Equal(new[] { false, true, true }, new[] { "809", "810", "reposição" }.Select(config.Conta));
            // With no initial map set, map "1" counts.
            Assert.True(ConfiguracaoDaProducao.Conta("1", null));
        }

        [Fact]
        public void ArquivoEmUso_MarcadoVistoPorOutroEVencido()
        {
            var arquivo = Path.Combine(_trabalho, "Modelo.cdr");
            File.WriteAllText(arquivo, "x");
            var emUso = new ArquivosEmUsoService();
            emUso.MarcarEmUso(arquivo);
            // The marker sits beside the file as a hidden ".Modelo.cdr.*.emuso" file. The owner's
            // own marker is never reported as another user.
            var meuSinal = Assert.Single(Directory.GetFiles(_trabalho, ".Modelo.cdr.*.emuso"));
            Assert.Empty(emUso.ObterOutrosUsuarios(arquivo));
            Assert.Empty(_projetos.ArquivosEmUsoPorOutros(_trabalho));

            // O mesmo sinal, como se fosse de outro computador.
            var sinalDoOutro = Path.Combine(_trabalho, ".Modelo.cdr.PC02.ana.emuso");
            File.Copy(meuSinal, sinalDoOutro);
            var outro = Assert.Single(emUso.ObterOutrosUsuarios(arquivo));
            Assert.Equal(Environment.UserName, outro.Usuario);
            // ArquivosEmUsoPorOutros lists entries as "file name - description".
            Assert.Equal("Modelo.cdr - " + outro.Descricao(), Assert.Single(_projetos.ArquivosEmUsoPorOutros(_trabalho)));

            // A marker six minutes old is stale. Both queries ignore it, and it gets deleted.
            File.SetLastWriteTimeUtc(sinalDoOutro, DateTime.UtcNow.AddMinutes(-6));
            Assert.Empty(_projetos.ArquivosEmUsoPorOutros(_trabalho));
            Assert.Empty(emUso.ObterOutrosUsuarios(arquivo));
            Assert.False(File.Exists(sinalDoOutro));

            emUso.DesmarcarEmUso(arquivo);
            Assert.False(File.Exists(meuSinal));
        }

        [Fact]
        public void Backup_GravadoLidoRestauradoELimpeza()
        {
            var criado = CriarPronto();
            var servico = new GerenciaDeDadosService(_diretorio, _projetos);
            // The zip lives beside the working folder rather than inside it. Dispose only deletes
            // the working folder, so the finally block removes this one.
            var zip = Path.Combine(_trabalho + "-backup", "backup.zip");
            try
            {
                var resultado = servico.CriarBackup(new OpcoesDeBackup { Cadastros = true, DadosDosProjetos = true }, zip, null, CancellationToken.None);
                Assert.True(File.Exists(zip));

                var conteudo = servico.LerBackup(zip);
                Assert.Equal(new[] { "AJ1" }, conteudo.Projetos);
                // Registry data is counted by file, projects by name.
                Assert.True(conteudo.ArquivosDeCadastro > 0);

                var ficha = Path.Combine(criado.Pasta, "projeto.json");
                File.Delete(ficha);
                // Only projects are restored and the working-directory path is left alone, so the
                // setting keeps pointing at this test's folder.
                var restaurado = servico.Restaurar(zip, new OpcoesDeRestauracao { Projetos = true, IncluirCaminhoDaPastaDeTrabalho = false },
                    Path.GetDirectoryName(zip), null, CancellationToken.None);
                Assert.Empty(restaurado.Falhas);
                // The deleted ficha is written back with its original model code.
                Assert.Equal("AJ1", new JavaScriptSerializer().Deserialize<Projeto>(File.ReadAllText(ficha)).Modelo);

                // Limpeza: o que foi para a lixeira sai dela de vez.
                _projetos.MoverParaLixeira(criado.Pasta);
                // With these arguments the project just moved to the trash qualifies for cleanup.
                // LimparLixeira returns how many items it removed and collects failures in the
                // list instead of throwing.
                Assert.Equal(1, servico.AnalisarLimpeza(0, 30).ItensDaLixeira);
                var falhas = new List<string>();
                Assert.Equal(1, servico.LimparLixeira(0, falhas));
                Assert.Empty(falhas);
                Assert.Empty(_projetos.ListarLixeira());
            }
            finally
            {
                PastaDeDadosTemporaria.Apagar(Path.GetDirectoryName(zip));
            }
        }
    }

    /// <summary>
    /// HOME (e as pastas XDG que o mono relê a cada chamada) numa pasta temporária, uma vez por
    /// execução: a pasta de dados do add-in (ApplicationData) fica fora da pasta do usuário.
    /// </summary>
    public static class PastaDeDadosTemporaria
    {
        /// <summary>
        /// Must match the [Collection] attribute of every test class that changes the
        /// working-directory path, so xUnit runs them one at a time.
        /// </summary>
        public const string Colecao = "Diretório de trabalho";

        /// <summary>
        /// Static initialization runs once, on first use, before any test reads data folders.
        /// </summary>
        static readonly string Raiz = CriarRaiz();

        static string CriarRaiz()
        {
            // Uma casa só para a execução inteira: não é devolvida.
            var raiz = new CasaTemporaria("BridaRix.Tests").Caminho;
            // A pasta das licenças também (e não em CommonApplicationData).
            QuanoLia.ConfiguracaoLicenciamento.PastaDados = Path.Combine(raiz, "licenca");
            return raiz;
        }

        public static string NovaPasta(string nome)
        {
            // A GUID suffix lets repeated or concurrent calls with the same name get separate
            // folders.
            var pasta = Path.Combine(Raiz, nome + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        public static void Apagar(string pasta)
        {
            // Only IOException is swallowed, so a file still held open does not fail the test;
            // other exceptions propagate.
            try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); } catch (IOException) { }
        }
    }
}
