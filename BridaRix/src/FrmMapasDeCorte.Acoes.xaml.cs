/*
 * Implements the actions of the cut-map list window: importing PCP spreadsheets, creating and
 * opening maps, building conference maps and custom grades, showing a details popup, and offering
 * to reuse nestings that were already computed. Most actions read the current row through
 * Selecionado and work with the shared _mapas, _diretorio, _saidas and _projetos fields. Several
 * results are written to the txtRodape footer. Before the editor or the import window opens, the
 * set of existing map files is captured with ArquivosDeMapaAtuais. After Carregar runs,
 * OferecerReaproveitamento compares against that set and offers reuse only for files that were not
 * in it.
 */
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO;

namespace BridaRix
{
    public partial class FrmMapasDeCorte : Window
    {
        /// <summary>
        /// Registers in the materials registry any material that appears in the given maps but is
        /// not yet registered. If entries are added, it reports them in the footer and a dialog and
        /// offers to open the registry. Entries whose Mapa is null are dropped before the call.
        /// </summary>
        private async Task IncorporarMateriais(IList<MapaEncontrado> lista)
        {
            // With no materials service, or with a null or empty list, nothing is registered and
            // the footer is left unchanged.
            IMateriaisService materiais = Materiais();
            if (materiais == null || lista == null || lista.Count == 0)
                return;
            List<MaterialDeCorte> adicionados;
            try
            {
                // grava o cadastro fora do thread da tela
                List<MapaDeCorte> mapas = lista.Where(m => m.Mapa != null)
                    .Select(m => m.Mapa).ToList();
                // Task.Run keeps the registry write off the UI thread. After the await, execution
                // returns to the window's context, so the footer and dialog can be updated below.
                adicionados = await Task.Run(() => materiais.IncorporarDosMapas(mapas));
            }
            catch (Exception ex)
            {
                // The text is appended to the footer, not replacing it, and Split keeps only the
                // first line of the exception message.
                txtRodape.Text += "  ·  materiais não importados: "
                    + ex.Message.Split('\n')[0];
                return;
            }
            // When nothing new was added, no footer text or dialog is produced.
            if (adicionados.Count == 0)
                return;
            txtRodape.Text += string.Format("  ·  {0} material(is) novo(s) no cadastro",
                adicionados.Count);
            // At most ten code and description lines are listed; with 13 new materials, for
            // example, ten lines are shown followed by "... e mais 3".
            string nomes = string.Join("\n", adicionados.Take(10)
                .Select(m => "  " + m.Codigo + "  " + m.Descricao));
            if (adicionados.Count > 10)
                nomes += string.Format("\n  ... e mais {0}", adicionados.Count - 10);
            // Count is at least one here, so adicionados[0] exists; the width and spacing in the
            // message are taken from that first entry only. Answering Yes opens the materials
            // registry.
            if (Mensagem.Show(this,
                    string.Format("{0} material(is) dos mapas do PCP não estava(m) no cadastro e foi(foram) acrescentado(s) ",
                        adicionados.Count)
                    + string.Format("com os valores padrão (largura {0:0} mm, espaçamento {1:0.##} mm, rotações 0°/180°, sem enfesto):\n\n",
                        adicionados[0].LarguraMm, adicionados[0].EspacamentoMm)
                    + nomes
                    + "\n\nEles ficam marcados \"a configurar\" até alguém conferir. "
                    + "Abrir o cadastro de materiais agora?",
                    "BridaRix - Materiais importados do PCP",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                AbrirMateriais();
        }

        /// <summary>
        /// Returns the injected _materiais when present. Otherwise it builds a new MateriaisService
        /// over _diretorio on every call, or returns null when there is no working directory
        /// either.
        /// </summary>
        private IMateriaisService Materiais()
        {
            return _materiais ?? (_diretorio == null ? null
                : (IMateriaisService)new MateriaisService(_diretorio));
        }

        private void btnMateriais_Click(object sender, RoutedEventArgs e)
        {
            AbrirMateriais();
        }

        /// <summary>
        /// Shared by the button and the import dialog; when no service can be obtained it only
        /// shows a message.
        /// </summary>
        private void AbrirMateriais()
        {
            IMateriaisService materiais = Materiais();
            if (materiais == null)
            {
                Mensagem.Show(this, "Cadastro de materiais indisponível (diretório de trabalho não configurado).",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            NavegadorDeJanelas.Abrir(new FrmMateriais(materiais), this, null);
        }

        /// <summary>
        /// Null when nothing is selected or the item is not a MapaEncontrado; with several rows
        /// selected, WPF returns the first selected item.
        /// </summary>
        private MapaEncontrado Selecionado
        {
            get { return lstMapas.SelectedItem as MapaEncontrado; }
        }

        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            ProjetoEncontrado proj;
            if (!EscolherModelo("Modelo (projeto) do novo mapa de corte:", out proj))
                return;
            // Snapshot of the map files that exist before the editor opens, so the reuse offer
            // after Carregar considers only the files this save created.
            HashSet<string> antes = ArquivosDeMapaAtuais();
            FrmMapaDeCorte.Editar(this, _mapas, proj, null, _diretorio, Materiais(),
                () => Carregar(null, () => OferecerReaproveitamento(antes)),
                ConferirArquivo);
        }

        /// <summary>
        /// Builds a conference map from the selected PCP map, using the numbers the user confirms.
        /// Depending on the user's choice, it either saves one map per number directly or opens a
        /// single combined map in the editor unsaved.
        /// </summary>
        private void btnConferencia_Click(object sender, RoutedEventArgs e)
        {
            MapaEncontrado selecionado = Selecionado;
            if (selecionado == null || selecionado.Mapa == null)
            {
                Mensagem.Show(this, "Selecione na lista o mapa do PCP que servirá de base "
                    + "(materiais, facas e vínculos).",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MapaDeCorte baseDoPcp = selecionado.Mapa;
            // The question is only asked when the base has no cut items; any answer other than Yes
            // stops here.
            if (!baseDoPcp.ItensDeCorte().Any()
                && Mensagem.Show(this, "O mapa " + baseDoPcp.Mapa + " não tem facas de corte - o mapa de "
                    + "conferência não poderá ser encaixado. Continuar mesmo assim?",
                    "Mapa de conferência", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    != MessageBoxResult.Yes)
                return;
            ProjetoEncontrado projeto = ProjetoDo(selecionado);
            Projeto proj = projeto == null ? null : projeto.Projeto;
            // Sugestão a partir da numeração inicial e final do projeto.
            List<int> sugestao = MapaDeConferencia.NumerosPropostos(baseDoPcp,
                proj == null ? null : proj.NumeracaoInicial,
                proj == null ? null : proj.NumeracaoFinal);
            // The initial text is the suggested numbers formatted; a null return means the user
            // cancelled the input box.
            string texto = FrmEntradaDeTexto.Mostrar(this,
                "Mapa de conferência - 1 par por número",
                "Base: mapa " + baseDoPcp.Mapa + ". Números do mapa de conferência (ex.: 34-44 ou 34, 36, 38):",
                BridaRix.Domain.AgrupamentoDaPeca.FormatarNumeros(sugestao));
            if (texto == null)
                return;
            List<int> numeros;
            string erro;
            // On a parse failure, the parser's own error text is shown as a warning.
            if (!BridaRix.Domain.AgrupamentoDaPeca.TentarLerNumeros(texto, out numeros, out erro))
            {
                Mensagem.Show(this, erro, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // números fora da escala (14 a 47) são recusados
            List<int> foraDaGrade = numeros.Where(n => n < 14 || n > 47).ToList();
            if (foraDaGrade.Count > 0)
            {
                Mensagem.Show(this, string.Format("Número fora da escala ({0} a ", 14)
                    + string.Format("{0}): ", 47) + string.Join(", ", foraDaGrade),
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Com mais de um número: um mapa por número ou tudo num mapa só
            // (1 par de cada).
            bool umPorNumero = false;
            // A single number skips the question and goes to the combined path with one map.
            if (numeros.Count > 1)
            {
                MessageBoxResult formato = Mensagem.Show(this,
                    string.Format("Como gerar a conferência dos {0} números ({1})?\n\n",
                        numeros.Count,
                        BridaRix.Domain.AgrupamentoDaPeca.FormatarNumeros(numeros))
                    + string.Format("Sim - UM MAPA POR NÚMERO ({0} mapas, ex.: ", numeros.Count)
                    + string.Format("{0}-{1}): ", MapaDeConferencia.NumeroDeConferencia(baseDoPcp.Mapa), numeros[0])
                    + "cada encaixe gera o arquivo de conferência daquele número. "
                    + "Os mapas são gravados direto no projeto.\n\n"
                    + "Não - um mapa só, com 1 par de cada número (abre no editor para conferir antes de salvar).",
                    "Mapa de conferência", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (formato == MessageBoxResult.Cancel)
                    return;
                // Yes means one saved map per number, No means one combined map; Cancel already
                // returned above.
                umPorNumero = formato == MessageBoxResult.Yes;
            }
            if (umPorNumero)
            {
                GravarUmMapaPorNumero(baseDoPcp, numeros, projeto);
                return;
            }
            // The combined map is not saved here; its number is made unique against the list and
            // its model is copied from the selected row before the editor opens.
            MapaDeCorte conferencia = MapaDeConferencia.Gerar(baseDoPcp, numeros);
            // número já em uso na lista ganha sufixo
            conferencia.Mapa = NumeroLivre(conferencia.Mapa);
            conferencia.Modelo = selecionado.Modelo;
            // novo mapa: fica para a gente conferir, salvar e encaixar
            FrmMapaDeCorte.EditarNovo(this, _mapas, projeto, conferencia, _diretorio,
                Materiais(), () => Carregar(null), ConferirArquivo);
        }

        // Grade personalizada a partir do mapa escolhido.
        private void btnGradePersonalizada_Click(object sender, RoutedEventArgs e)
        {
            // Opens the custom-grade window for the selected PCP map, using the project's
            // numbering range as the size list, and reloads selecting the result file if one was
            // produced.
            MapaEncontrado selecionado = Selecionado;
            if (selecionado == null || selecionado.Mapa == null)
            {
                Mensagem.Show(this, "Selecione na lista o mapa do PCP que servirá de base "
                    + "(facas, materiais e grade).",
                    "Grade personalizada", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            GradePersonalizadaService service;
            try
            {
                BridaRix.Application.PastasDaProducao producao = null;
                // A failure to locate the production folders is only logged; the service is then
                // created with a null producao.
                try { producao = Producao(); }
                catch (Exception exPastas) { Registrar("grade personalizada: pasta da Produção", exPastas); }
                service = GradePersonalizadaService.Criar(_mapas, producao);
            }
            catch (Exception ex)
            {
                Registrar("grade personalizada: abrir o serviço", ex);
                Mensagem.Erro(this, "Não foi possível abrir a grade personalizada.", ex,
                    null, "Grade personalizada");
                return;
            }
            // A non-null text means the map cannot serve as a base; it is shown as information,
            // not as an error.
            string recusa = service.MotivoParaNaoSerBase(selecionado.Mapa);
            if (recusa != null)
            {
                Mensagem.Show(this, recusa, "Grade personalizada", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            ProjetoEncontrado projeto = ProjetoDo(selecionado);
            Projeto proj = projeto == null ? null : projeto.Projeto;
            // The range is inclusive: initial 34 and final 44 give 11 numbers, 34 to 44. The list
            // stays empty when either bound is missing or the final bound is below the initial
            // one.
            List<int> numeracao = new List<int>();
            if (proj != null && proj.NumeracaoInicial.HasValue && proj.NumeracaoFinal.HasValue
                && proj.NumeracaoFinal.Value >= proj.NumeracaoInicial.Value)
                numeracao.AddRange(Enumerable.Range(proj.NumeracaoInicial.Value,
                    proj.NumeracaoFinal.Value - proj.NumeracaoInicial.Value + 1));
            FrmGradePersonalizada janela;
            try
            {
                janela = new FrmGradePersonalizada(selecionado.Mapa, service, numeracao,
                    projeto == null ? null : projeto.Pasta);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException from the constructor carries a message meant for the
                // user and is shown as information without logging; any other exception is logged
                // and shown as an error.
                Mensagem.Show(this, ex.Message, "Grade personalizada", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            catch (Exception ex)
            {
                Registrar("grade personalizada: abrir a tela", ex);
                Mensagem.Erro(this, "Não foi possível abrir a grade personalizada.", ex,
                    null, "Grade personalizada");
                return;
            }
            NavegadorDeJanelas.Abrir(janela, this, () =>
            {
                // Reloads only when the window produced a result with a file.
                if (janela.Resultado != null && janela.Resultado.Arquivo != null)
                    Carregar(janela.Resultado.Arquivo);
            });
        }

        /// <summary>Registro de falha numa sessão de diagnóstico. Não
        /// bloqueia: sem sessão, segue sem registro.</summary>
        private static void Registrar(string contexto, Exception ex)
        {
            using (var sessao = RegistroDeDiagnostico.Iniciar("CentralDeProducao", contexto))
            {
                // Iniciar may return null; a using block accepts null, and the return skips the
                // error record.
                if (sessao == null)
                    return;
                sessao.Erro(contexto, ex);
            }
        }

        /// <summary>
        /// Saves one conference map per number into the project's folder, or passes a null folder
        /// when there is no project. A failed save is collected and the loop continues with the
        /// next map. Afterwards a summary is shown and Carregar receives the last file saved, or
        /// null if none was saved.
        /// </summary>
        private void GravarUmMapaPorNumero(MapaDeCorte baseDoPcp, List<int> numeros,
            ProjetoEncontrado projeto)
        {
            List<string> gravados = new List<string>();
            List<string> falhas = new List<string>();
            // Holds the file names produced in this batch, because the list does not contain them
            // yet; without it two generated maps could get the same name.
            HashSet<string> usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string ultimoArquivo = null;
            // The wait cursor is always cleared in the finally block, even if generation throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                foreach (MapaDeCorte conferencia in MapaDeConferencia.GerarUmPorNumero(baseDoPcp, numeros))
                {
                    // The name is reserved before saving, so a number whose save fails still does
                    // not have its name reused later in the batch.
                    conferencia.Mapa = NumeroLivre(conferencia.Mapa, usados);
                    // The model comes from the base map, or from the project when the base has
                    // none.
                    conferencia.Modelo = baseDoPcp.Modelo
                        ?? (projeto == null ? null : projeto.Modelo);
                    usados.Add(MapaDeCorte.NomeDoArquivo(conferencia.Mapa));
                    try
                    {
                        ultimoArquivo = _mapas.SalvarMapa(projeto == null ? null : projeto.Pasta,
                            conferencia, null, DateTime.MinValue, false);
                        gravados.Add(conferencia.Mapa);
                    }
                    catch (Exception gravacao)
                    {
                        // Only the first line of each save error is kept for the summary.
                        falhas.Add(conferencia.Mapa + ": " + gravacao.Message.Split('\n')[0]);
                    }
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // The summary lists every saved map; the failures are appended after it, and the icon
            // becomes a warning when any map failed.
            string resumo = gravados.Count > 0
                ? string.Format("{0} mapa(s) de conferência gravado(s) na Produção:\n  ", gravados.Count)
                    + string.Join("\n  ", gravados) + "\n\n"
                    + "Para cada um: Conferir Consumo → Encaixe (1 camada) → Gerar arquivos. "
                    + "Os vínculos faca → peça já vieram do mapa " + baseDoPcp.Mapa + "."
                : "Nenhum mapa foi gravado.";
            if (falhas.Count > 0)
                resumo += "\n\nNão gravados:\n  " + string.Join("\n  ", falhas);
            Mensagem.Show(this, resumo, "Mapa de conferência", MessageBoxButton.OK,
                falhas.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            Carregar(ultimoArquivo);
        }

        /// <summary>
        /// Returns numero when its file name is free; otherwise it appends suffixes 2 to 99
        /// directly to the number. For example, if "1234" is taken and "12342" is free, the result
        /// is "12342". Names are compared case-insensitively against the list's files plus
        /// tambemUsados.
        /// </summary>
        private string NumeroLivre(string numero, ISet<string> tambemUsados = null)
        {
            // When ItemsSource is not a MapaEncontrado sequence, the set starts empty; a null
            // Arquivo contributes an empty name.
            HashSet<string> usados = new HashSet<string>(
                (lstMapas.ItemsSource as IEnumerable<MapaEncontrado>
                    ?? Enumerable.Empty<MapaEncontrado>())
                .Select(m => Path.GetFileName(m.Arquivo ?? "")),
                StringComparer.OrdinalIgnoreCase);
            if (tambemUsados != null)
                usados.UnionWith(tambemUsados);
            string atual = numero;
            for (int sufixo = 2; usados.Contains(MapaDeCorte.NomeDoArquivo(atual)) && sufixo < 100; sufixo++)
                atual = numero + sufixo;
            return atual;
        }

        private void btnDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            MapaEncontrado selecionado = Selecionado;
            // Runs diagnostic collection on the selected map, or with null when nothing is
            // selected.
            ColetaDeDiagnostico.Coletar(this, selecionado == null ? null : selecionado.Mapa);
        }

        /// <summary>
        /// Lets the user pick an .xlsx file and opens the import window for the chosen project. If
        /// at least one map was imported, it reloads on the last one and offers reuse against the
        /// files that existed before.
        /// </summary>
        private void btnImportar_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Mapas de corte do PCP (Excel)";
            dialog.Filter = "Planilha do Excel (*.xlsx)|*.xlsx";
            dialog.CheckFileExists = true;
            dialog.RestoreDirectory = true;
            // The dialog starts in the PCP input folder only when that folder exists; otherwise it
            // keeps its default folder.
            string pasta = PastaDeEntradaDoPcp();
            if (pasta != null)
                dialog.InitialDirectory = pasta;
            if (dialog.ShowDialog(this) != true)
                return;
            // sem projeto pré-selecionado: importa no modelo escolhido no filtro
            ProjetoEncontrado projeto = _projeto;
            string filtro = cmbModeloFiltro.SelectedItem as string;
            // The "all models" and "no model" filter entries do not name a model, so in those
            // cases the import has no project unless _projeto is set.
            if (projeto == null && filtro != null && filtro != TodosOsModelos && filtro != SemModelo)
                projeto = _projetos.FirstOrDefault(p => MapasDeCorteService.MesmoModelo(p.Modelo, filtro));
            HashSet<string> antes = ArquivosDeMapaAtuais();
            FrmImportarMapas janela = new FrmImportarMapas(_mapas, projeto, dialog.FileName, _projetos);
            NavegadorDeJanelas.Abrir(janela, this, () =>
            {
                if (janela.Importados > 0)
                    Carregar(janela.UltimoImportado, () => OferecerReaproveitamento(antes));
            });
        }

        /// <summary>
        /// Produces a comparison key for a file path: the full path in upper case, so that two
        /// spellings of the same file compare equal. If GetFullPath throws, as it does for an empty
        /// string from a null path, the raw text in upper case is used instead.
        /// </summary>
        private static string ChaveDoArquivo(string arquivo)
        {
            try
            {
                return Path.GetFullPath(arquivo ?? "").ToUpperInvariant();
            }
            catch (Exception)
            {
                return (arquivo ?? "").ToUpperInvariant();
            }
        }

        /// <summary>
        /// A listing failure returns null rather than an empty set. OferecerReaproveitamento treats
        /// null as "do nothing", instead of seeing every map as new.
        /// </summary>
        private HashSet<string> ArquivosDeMapaAtuais()
        {
            try
            {
                return new HashSet<string>(_mapas.ListarMapasDaProducao()
                    .Select(m => ChaveDoArquivo(m.Arquivo)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for newly created maps that match maps whose nesting was already computed and, if
        /// the user agrees, applies the saved nesting and consumption to them. Because the method
        /// is async void, every failure is caught inside so nothing escapes to the caller.
        /// </summary>
        private async void OferecerReaproveitamento(HashSet<string> antes)
        {
            if (antes == null)
                return;
            HistoricoDeEncaixesService historico = null;
            List<ReaproveitamentoDeEncaixe.Oferta> ofertas;
            try
            {
                // a pasta do histórico vem do diretório de trabalho
                BridaRix.Application.PastasDaProducao producao
                    = (_saidas == null ? null : _saidas.Producao)
                    ?? BridaRix.Application.PastasDaProducao.Do(_diretorio);
                if (producao != null)
                    historico = new HistoricoDeEncaixesService(producao);
                IMateriaisService materiais = Materiais();
                // ancoragem geral da configuração compartilhada
                double ancoragemGeral = 25d;
                try
                {
                    DateTime desdeCfg;
                    Domain.Projetos.ConfiguracaoCompartilhadaDeProjetosModel cfg
                        = _diretorio == null ? null : _diretorio.ObterConfiguracaoCompartilhada(out desdeCfg);
                    if (cfg != null)
                        ancoragemGeral = cfg.AncoragemMm;
                }
                catch (Exception) { /* sem configuração: 25 mm */ }
                // The footer is overwritten while the search runs and is restored in the finally
                // block, whether the search succeeds or fails.
                txtRodape.Text = "Procurando mapas iguais já calculados...";
                ofertas = await Task.Run(() =>
                {
                    IList<MapaEncontrado> todos = _mapas.ListarMapasDaProducao();
                    // Only maps whose key was not in the snapshot are candidates, while all listed
                    // maps serve as possible sources. Materials are null when there is no service.
                    return ReaproveitamentoDeEncaixe.Procurar(todos.Where(m => !antes.Contains(ChaveDoArquivo(m.Arquivo))),
                        todos, materiais?.Obter(out _), historico, ancoragemGeral);
                });
            }
            catch (Exception)
            {
                // The finally block still runs after this return, so the footer is restored before
                // leaving.
                return; // reaproveitamento é opcional: não atrapalha o salvar
            }
            finally
            {
                IList<MapaEncontrado> lista = lstMapas.ItemsSource as IList<MapaEncontrado>;
                // The footer goes back to the list summary, or to empty text when the list has no
                // items.
                txtRodape.Text = lista != null && lista.Count > 0 ? ResumoDaLista(lista) : "";
            }
            if (ofertas.Count == 0)
                return;
            // Up to 12 offers are described; with 15 offers, for example, twelve lines are shown
            // plus "... e mais 3".
            List<string> resumo = ofertas.Take(12).Select(o => "  • " + o.Descrever()).ToList();
            if (ofertas.Count > 12)
                resumo.Add(string.Format("  ... e mais {0}", ofertas.Count - 12));
            // Os arquivos de tudo que será reaproveitado só são gerados
            // depois de o programador responder Sim.
            string perguntar = (ofertas.Count == 1
                    ? "O mapa novo é igual a um mapa que já tem encaixe calculado:"
                    : string.Format("{0} mapas novos são iguais a mapas que já têm encaixe calculado:", ofertas.Count))
                + "\n\n" + string.Join("\n", resumo)
                + "\n\nIgual = mesmo modelo, grade, facas e peças por par. O material "
                + "pode ser outro, desde que tenha a mesma largura, espaçamento, rotações "
                + "e enfesto no cadastro; o consumo do PCP passa a ser o do mapa novo." +
                "\n\nReaproveitar o encaixe e o consumo? Os arquivos de corte saem "
                + "direto em \"Gerar arquivos\", sem calcular de novo. (Se o desenho "
                + "do modelo mudou desde aquele cálculo, responda Não e calcule.)";
            // Nothing is applied unless the answer is Yes.
            if (Mensagem.Show(this, perguntar,
                    "Encaixe já calculado", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;
            // cada mapa reaproveitado é aplicado um a um, fora do thread da
            // tela, com o cursor de espera
            int feitos = 0;
            List<string> erros = new List<string>();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Each offer is awaited before the next one starts, so the applications run one
                // after another. The project folder is looked up on the UI thread first.
                foreach (ReaproveitamentoDeEncaixe.Oferta oferta in ofertas)
                {
                    try
                    {
                        ProjetoEncontrado projetoOferta = ProjetoDo(oferta.Novo);
                        string pastaOferta = projetoOferta == null ? null : projetoOferta.Pasta;
                        await Task.Run(() => ReaproveitamentoDeEncaixe.Aplicar(
                            oferta, _mapas, pastaOferta, historico));
                        feitos++;
                    }
                    catch (Exception ex)
                    {
                        // Unlike the other error lists, the full exception message is kept here.
                        erros.Add(oferta.Novo.Numero + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // Reloads on the first offer's new file, even when applying that offer failed.
            Carregar(ofertas[0].Novo.Arquivo);
            // With no errors a notification is shown; otherwise a warning lists the applied count
            // and up to ten failures.
            if (erros.Count == 0)
                Mensagem.Notificar(this, feitos == 1
                        ? "Encaixe reaproveitado - mapa pronto para gerar os arquivos de corte."
                        : string.Format("{0} encaixes reaproveitados - mapas prontos para gerar os arquivos de corte.", feitos),
                    3200);
            else
                Mensagem.Show(this,
                    string.Format("{0} encaixe(s) reaproveitado(s). Não deu em {1} (calcule esses normalmente):\n\n", feitos, erros.Count)
                    + string.Join("\n", erros.Take(10)),
                    "Encaixe já calculado", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Tries the "EntradaPcp" path first and then the EntradaDoPcp property, and returns a
        /// folder only if it exists. Any exception, or a missing folder, gives null.
        /// </summary>
        private string PastaDeEntradaDoPcp()
        {
            try
            {
                BridaRix.Application.PastasDaProducao producao
                    = _saidas == null ? null : _saidas.Producao;
                if (producao == null)
                    producao = BridaRix.Application.PastasDaProducao.Do(_diretorio);
                if (producao == null)
                    return null;
                string entrada = producao.Caminho("EntradaPcp");
                if (!Directory.Exists(entrada))
                    entrada = producao.EntradaDoPcp;
                return Directory.Exists(entrada) ? entrada : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void btnAbrir_Click(object sender, RoutedEventArgs e)
        {
            // The details popup is closed before the editor opens.
            popDetalhes.IsOpen = false;
            AbrirSelecionado();
        }

        private void lstMapas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AbrirSelecionado();
        }

        private void btnDetalhes_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a row, so its DataContext is that row's map.
            FrameworkElement botao = sender as FrameworkElement;
            MapaEncontrado item = botao == null ? null : botao.DataContext as MapaEncontrado;
            if (item == null)
                return;
            // The selection is reduced to that single row before the popup opens beside the
            // button.
            lstMapas.SelectedItems.Clear();
            lstMapas.SelectedItem = item;
            MostrarDetalhes(item, botao, PlacementMode.Left);
            // Marks the routed click as handled so handlers further up the tree do not also
            // process it.
            e.Handled = true;
        }

        private void mnuDetalhes_Click(object sender, RoutedEventArgs e)
        {
            DetalhesDoSelecionado();
        }

        private void lstMapas_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the space bar opens the details; other keys pass through unhandled.
            if (e.Key != Key.Space)
                return;
            DetalhesDoSelecionado();
            e.Handled = true;
        }

        private void DetalhesDoSelecionado()
        {
            MapaEncontrado item = Selecionado;
            if (item == null)
                return;
            // The row container is null when the row has not been generated, for example when
            // virtualized; the popup is then centred over the list instead.
            UIElement alvo = lstMapas.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
            MostrarDetalhes(item, alvo ?? (UIElement)lstMapas,
                alvo != null ? PlacementMode.Bottom : PlacementMode.Center);
        }

        private void MostrarDetalhes(MapaEncontrado item, UIElement alvo, PlacementMode posicao)
        {
            // Closing first and then setting data and placement before reopening means an already
            // open popup is shown again at the new target with the new item.
            popDetalhes.IsOpen = false;
            popDetalhes.DataContext = item;
            popDetalhes.PlacementTarget = alvo;
            popDetalhes.Placement = posicao;
            popDetalhes.IsOpen = true;
        }

        private void btnFecharDetalhes_Click(object sender, RoutedEventArgs e)
        {
            popDetalhes.IsOpen = false;
        }

        private void lstMapas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GridView view = lstMapas.View as GridView;
            if (view == null || colModelo == null)
                return;
            // The model column takes whatever width is left. Auto-sized columns, whose Width is
            // NaN, count with their actual width. For example, a 1000-wide list with 600 used by
            // the other columns and a 17-wide scroll bar gives 1000 - 600 - 29 = 371, and never
            // less than 160.
            double outras = view.Columns.Where(c => !ReferenceEquals(c, colModelo))
                .Sum(c => double.IsNaN(c.Width) ? c.ActualWidth : c.Width);
            double barra = SystemParameters.VerticalScrollBarWidth + 12;
            colModelo.Width = Math.Max(160, lstMapas.ActualWidth - outras - barra);
        }

        /// <summary>
        /// Opens the selected map in its editor, and reloads selecting the same file when the
        /// editor calls back.
        /// </summary>
        private void AbrirSelecionado()
        {
            MapaEncontrado mapa = Selecionado;
            if (mapa == null)
                return;
            // mapa de encaixe agrupado abre pela tela do encaixe agrupado
            if (MapaAgrupado.Eh(mapa.Mapa))
            {
                AbrirEncaixeAgrupado(mapa);
                return;
            }
            FrmMapaDeCorte.Editar(this, _mapas, ProjetoDo(mapa), mapa.Arquivo, _diretorio,
                Materiais(), () => Carregar(mapa.Arquivo), ConferirArquivo);
        }

        private void btnConferir_Click(object sender, RoutedEventArgs e)
        {
            // Asks the user to select a row when nothing is selected; otherwise the selected map
            // is checked.
            MapaEncontrado mapa = Selecionado;
            if (mapa == null)
            {
                Mensagem.Show(this, "Selecione um mapa na lista.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ConferirMapa(mapa);
        }
    }
}
